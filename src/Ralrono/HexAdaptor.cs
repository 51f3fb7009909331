/*
 * Parses an Intel HEX file into a flat list of address and value byte pairs. ReadMaskFromHex opens
 * the file through FileOpen and reads it line by line. It carries the upper 16 address bits from
 * extended linear address records and emits one MaskByte per data byte. The list is returned only
 * if an end-of-file record was seen; otherwise it comes back empty. MaskOffset keeps the last
 * extended address read, and MaskMaxAddr keeps the address of the final byte of a non-empty
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ralrono
{
    class HexAdaptor
    {
        private string _pathToHex;
        private FileStream _hexFile;
        /// <summary>
        /// Updated only when a read yields bytes, so an empty result leaves the value from an
        /// earlier call in place.
        /// </summary>
        private uint _maskMaxAddr; // максимальный адрес в файле Intel HEX
        //хранит смещение часть, которое было прочитано из файла Intel HEX

        public uint MaskMaxAddr
        {
            get { return _maskMaxAddr; }
        }

        /// <summary>
        /// Upper address bits from the latest type-4 record, already shifted left by 16; it is zero
        /// until such a record is read and is not reset between calls.
        /// </summary>
        public uint MaskOffset { get; private set; }

        public HexAdaptor(string filename)
        {
            _pathToHex = filename;
        }
        //открывает файл Intel HEX
        private bool FileOpen()
        {
            // An IOException, including a missing file, surfaces as FileNotFoundException carrying
            // the path; otherwise the method returns true, so callers never see false.
            try
            {
                _hexFile = new FileStream(_pathToHex, FileMode.Open, FileAccess.Read);
               
            }
            catch (IOException)
            {
                throw new FileNotFoundException(_pathToHex);
            }
            return true;
        }

        //считывает маску из файла Intel HEX
        public List<MaskByte> ReadMaskFromHex()
        {
            bool flagNomore = false;
            List<MaskByte> maskBytes = new List<MaskByte>();
            if (FileOpen())
            {
                // Closing this reader also closes _hexFile.
                StreamReader strm = new StreamReader(_hexFile); //открываем на чтение
                string str;
                // Carried across lines so that each later data record is placed in the segment set
                // by the most recent type-4 record.
                UInt32 offsetHigh = 0;

                try
                {
                    while ((str = strm.ReadLine()) != null)
                    {
                        if (str[0] != ':')
                        {
                            maskBytes.Clear();
                            strm.Close();
                        }

                        // Fields sit at fixed columns of a record ':LLAAAATT...': byte count LL at
                        // 1, offset AAAA at 3, type TT at 7, and data from 9.
                        string tempStr = str.Substring(7, 2);
                        byte tempRecordType = byte.Parse(tempStr, System.Globalization.NumberStyles.HexNumber);
                        tempStr = str.Substring(1, 2);
                        byte tempDataSize = byte.Parse(tempStr, System.Globalization.NumberStyles.HexNumber);
                        tempStr = str.Substring(3, 4);
                        UInt16 tempOffset = UInt16.Parse(tempStr, System.Globalization.NumberStyles.HexNumber);

                        switch (tempRecordType)
                        {
                            case 4:
                                tempStr = str.Substring(9, tempDataSize * 2);
                                // Example: data 0800 gives 0x08000000, the base added to each
                                // later data record's 16-bit offset.
                                offsetHigh = UInt32.Parse(tempStr, System.Globalization.NumberStyles.HexNumber) << 16;
                                MaskOffset = offsetHigh;
                                break;

                            case 0://data string
                                tempStr = str.Substring(9, tempDataSize * 2);
                                byte[] tempDataArr = new byte[tempDataSize];

                                for (int i = 0; i < tempDataSize; i++)
                                {
                                    string tmpStr2 = tempStr.Substring(i * 2, 2);
                                    tempDataArr[i] = byte.Parse(tmpStr2, System.Globalization.NumberStyles.HexNumber);
                                    // Example: with that base, a record at offset 0x0010 holding
                                    // three bytes yields addresses 0x08000010, 0x08000011 and
                                    // 0x08000012.
                                    maskBytes.Add(new MaskByte((UInt32)(tempOffset + offsetHigh + i), tempDataArr[i]));
                                    
                                }
                                break;

                            case 1://end of file
                                // Only marks completion; the loop keeps reading until the stream
                                // ends.
                                flagNomore = true;
                                break;

                            default:
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    //считать не получилось
                }
                strm.Close();
            }

            // Without an end-of-file record the whole result is discarded, including when an
            // exception ended the loop early.
            if (!flagNomore)
            {
                maskBytes.Clear();
            }

            if (maskBytes.Count > 0)
            {
                // Address of the last byte appended; it is the highest address only when the
                // records appear in ascending address order.
                _maskMaxAddr = maskBytes[maskBytes.Count - 1].GetAddr();

            }
            return maskBytes;
        }
    }
}
