/*
 * Finds a physical disk by a marker string stored at the start of sector 7, then reads and writes
 * that disk through raw kernel32 file calls. DetectDeivceHandle probes PHYSICALDRIVE0 through
 * PHYSICALDRIVE5, keeps the handle of the first match and raises DeviceDetected. ReadSector,
 * ReadBytes and WriteSector all use that stored handle, so a successful detection must come first.
 * WriteSector stamps the marker into the sector it writes, so the disk can still be detected
 * afterwards.
 */
using System;
using System.Runtime.InteropServices;
using WinFormConsole;

namespace Ralrono
{
    class Sector
    {
        /// <summary>
        /// Sector 7 at 512 bytes per sector starts at byte offset 3584, the position that
        /// detection, ReadSector and WriteSector seek to.
        /// </summary>
        private const int SECTOR_SIZE = 512;
        private const int SECTOR_NUMBER = 7;
        private string _usbDeviceID;
        private IntPtr _hDevice;
        private bool _isConnected;
        private byte[] _rdBuff;
        private byte[] _wrBuff;
        /// <summary>
        /// Invoked without a null check, so it needs a subscriber before DetectDeivceHandle runs.
        /// </summary>
        public event Action<bool> DeviceDetected;

        /// <summary>
        /// Win32 attribute, access, share, creation and seek constants passed to the calls declared
        /// below.
        /// </summary>
        private const UInt32 FILE_ATTRIBUTE_NORMAL = 0x80;
        private const UInt32 GENERIC_WRITE = 0x40000000;
        private const UInt32 GENERIC_READ = 0x80000000;
        private const UInt32 FILE_SHARE_READ = 0x00000001;
        private const UInt32 FILE_SHARE_WRITE = 0x00000002;
        private const UInt32 OPEN_EXISTING = 3;
        private const UInt32 FILE_BEGIN = 0;


        public string usbDeviceID
        {
            get { return _usbDeviceID; }
            set { _usbDeviceID = value; }
        }

        public Sector(string _usbDeviceID)
        {
            this._usbDeviceID = _usbDeviceID;
            _rdBuff = new byte[SECTOR_SIZE];
            _wrBuff = new byte[SECTOR_SIZE];
            // Each character is cast to a byte, keeping only its low 8 bits; the ID must not be
            // longer than the 512-byte buffer.
            for (int i = 0; i < _usbDeviceID.Length; i++)
            {
                _wrBuff[i] = (byte)_usbDeviceID[i];
            }
            _isConnected = false;
            ConsoleAPI.WriteLine(">>Sector:Sector created id = " + this._usbDeviceID);
        }

        /// <summary>
        /// Returns the internal buffer itself rather than a copy.
        /// </summary>
        public byte[] GetRdBuff()
        {
            return _rdBuff;
        }
        //kernel32 interop definition
        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr CreateFile(string FileName, uint DesiredAccess, uint ShareMode, uint SecurityAttributes, uint CreationDisposition, uint FlagsAndAttributes, int hTemplateFile);

        [DllImport("kernel32", SetLastError = true)]
        unsafe public static extern Boolean ReadFile(
          IntPtr hFile,      // handle to file
          void* lpBuffer,   // data buffer
          int nNumberOfBytesToRead,  // number of bytes to read
          int* lpNumberOfBytesRead, // number of bytes read
          int lpOverlapped   // overlapped buffer
          );

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetFilePointer(IntPtr hFile, uint lDistanceToMove, uint lpDistanceToMoveHigh, uint dwMoveMethod);

        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        unsafe static extern bool WriteFile(
              IntPtr handle,                    // file handle.
            void* buffer,                    // pointer to a buffer for writing data from.
            int numBytesToWrite,            // number of bytes to write.
            int* numBytesWritten,           // number of bytes actually written.
            int lpOverlapped           // overlapped buffer
        );




        public bool DetectDeivceHandle()
        {
            string devname = @"\\.\PHYSICALDRIVE"; //док говорит обнаружить все PHYSICALDRIVE 
            // Six candidates are tried in order, and the first one whose sector matches is kept.
            for (int i = 0; i <= 5; i++) //нужно перебрать от 0 до 5 
            {
                bool flag;
                flag = true;
                string usbdrivename = devname + i.ToString();
                // Opened for both read and write with both share modes, so the kept handle can
                // also serve WriteSector.
                IntPtr handl = CreateFile(
                            usbdrivename,
                            GENERIC_READ | GENERIC_WRITE,
                            FILE_SHARE_READ | FILE_SHARE_WRITE,
                            0,
                            OPEN_EXISTING,
                            FILE_ATTRIBUTE_NORMAL,
                            0
                        );
                // If the drive could not be opened, the seek and read below fail and the
                // comparison runs against the zeroed buffer.
                SetFilePointer(handl, SECTOR_NUMBER * SECTOR_SIZE, 0, FILE_BEGIN);
                byte[] bytearr = new byte[SECTOR_SIZE];
                unsafe
                {
                    int retval = 0;
                    fixed (byte* p = bytearr)
                    {
                        ReadFile(handl,  //handle
                            p,          //byte array
                            SECTOR_SIZE,            //nNumberOfBytesToRead
                            &retval,    //number of bytes read
                            0           //overlapped
                            );
                    }
                }
                // Each ID character is compared with the byte at the same position; for example,
                // ID AB matches when the sector begins 0x41 0x42.
                for (int j = 0; j < usbDeviceID.Length; j++)
                {
                    if (usbDeviceID[j] != bytearr[j])
                    {
                        flag = false;
                        break;
                    }
                }
                if (flag)
                {
                    // The handle of an earlier scan is closed before it is replaced.
                    if (_hDevice != IntPtr.Zero) CloseHandle(_hDevice);
                    _hDevice = handl;
                    // True is raised only on the change from disconnected to connected, while
                    // every scan that finds no match raises false.
                    if (!_isConnected)
                    {
                        DeviceDetected(true);
                    }
                    _isConnected = true;
                    ConsoleAPI.WriteLine(">>Sector:Device " + usbdrivename + " found.");
                    return true;
                }
                // Non-matching handles are closed before the next drive is tried.
                CloseHandle(handl);
            }

            _isConnected = false;
            DeviceDetected(false);
            return false;
        }

        /// <summary>
        /// Reflects the last DetectDeivceHandle result; reads and writes do not change it.
        /// </summary>
        public bool IsConnected()
        {
            if (_isConnected)
            {
                return true;
            }
            return false;
        }
        
        //читает сектор с флешки
        public Boolean ReadSector(ref byte[] bytearr)
        {
            // bytearr must hold at least 512 bytes, because ReadFile writes a full sector into it;
            // it is cleared before reading.
            Array.Clear(bytearr, 0, bytearr.Length);
            SetFilePointer(_hDevice, SECTOR_NUMBER * SECTOR_SIZE, 0, FILE_BEGIN);
            unsafe
            {
                int retval = 0;
                fixed (byte* p = bytearr)
                {
                    if (!ReadFile(_hDevice,  //handle
                        p,          //byte array
                        SECTOR_SIZE,            //nNumberOfBytesToRead
                        &retval,    //number of bytes read
                        0           //overlapped
                    ))
                    {
                        ConsoleAPI.WriteLine(">>Sector:Reading sector ERROR!", 2);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads length bytes from an absolute byte offset on the detected disk; a null array is
        /// allocated at that length, otherwise the array is cleared and must hold at least length
        /// bytes.
        /// </summary>
        public bool ReadBytes(ref byte[] bytearr, uint startbyte, int length)
        {
            if (bytearr == null)
            {
                bytearr = new byte[length];
            }
            else
            {
                Array.Clear(bytearr, 0, bytearr.Length);
            }
            SetFilePointer(_hDevice, startbyte, 0, FILE_BEGIN);
            unsafe
            {
                int retval = 0;
                fixed (byte* p = bytearr)
                {
                    if (!ReadFile(_hDevice,  //handle
                        p,          //byte array
                        length,            //nNumberOfBytesToRead
                        &retval,    //number of bytes read
                        0           //overlapped
                    ))
                    {
                        ConsoleAPI.WriteLine(">>Sector:Reading Bytes ERROR!", 2);
                        return false;
                    }
                }
            }
            return true;
        }

        //пишет сектор на флешку
        public Boolean WriteSector(byte[] bytearr)
        {
            // Overwrites the caller's array in place so that its first bytes hold the ID and
            // DetectDeivceHandle still finds the disk after the write; bytearr must hold at least
            // 512 bytes.
            for (int i = 0; i < _usbDeviceID.Length; i++)
            {
                bytearr[i] = (byte)_usbDeviceID[i];
            }
            SetFilePointer(_hDevice, SECTOR_NUMBER * SECTOR_SIZE, 0, FILE_BEGIN);
            unsafe
            {
                int retval = 0;
                fixed (byte* p = bytearr)
                {
                    if (!WriteFile(_hDevice,  //handle
                        p,          //byte array
                        SECTOR_SIZE,            //nNumberOfBytesToWrite
                        &retval,    //number of bytes written
                        0           //overlapped
                    ))
                    {
                        ConsoleAPI.WriteLine(">>Sector:Write ERROR!", 2);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Gives callers the size to use for ReadSector and WriteSector buffers.
        /// </summary>
        public int GetSectorSize()
        {
            return SECTOR_SIZE;
        }
    }
}
