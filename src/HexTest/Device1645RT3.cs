/*
 * Drives a programmer that reads, verifies and writes one 262144-byte chip by exchanging
 * sector-sized buffers through _sector. Each command goes out in _txBuf with a running counter, a
 * command byte and parameter bytes, and each reply comes back into _rxBuf with status bytes and up
 * to 256 data bytes at offset 256. Input is loaded with SetInArray and SetInterChangeParam, and
 * DoInterChange must then build _itArray, the single-chip image that verification and writing
 * compare against. Reading, verification and writing each run on a background thread guarded by
 * _isRunningFlag, which StopAll clears to end their frame loops, and report only through events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using WinFormConsole;

namespace HexTest
{
    /// <summary>
    /// Public calls and the worker thread share the buffers and image arrays in these fields. The
    /// Start methods start nothing while _isRunningFlag is set, and that is what keeps a second
    /// operation from overlapping the first.
    /// </summary>
    class Device1645RT3
    {
        /// <summary>
        /// Every exchange goes through _sector: WriteSector sends _txBuf and ReadSector fills
        /// _rxBuf. The sector size also fixes both buffer lengths in the constructor.
        /// </summary>
        Ralrono.Sector _sector;
        /// <summary>
        /// 262144 bytes. The read and write loops rely on 1024 frames of 256 bytes covering it
        /// exactly.
        /// </summary>
        private const int MEM_SIZE = 0x40000;      // размер памяти ИС в байтах
        /// <summary>
        /// Half of MEM_SIZE. Besides being the interleave mode value for _intaddr, it is the split
        /// point in that mode: chip addresses below it hold even input bytes and addresses from it
        /// upward hold odd ones.
        /// </summary>
        public const int INT_ADDR = 0x20000;       // число ИС во внутренней памяти (131072 со смещением дает 262144 - глубину ОЗУ)

        /// <summary>
        /// _icnum, _shift and _intaddr are read by DoInterChange, UnDoInterChanging and
        /// DecodeUITAddr alike. Changing them between DoInterChange and a later read makes the
        /// read-back layout differ from the written one.
        /// </summary>
        int _icnum;                                // число ИС
        int _shift;                                // смещение ИС
        /// <summary>
        /// Only 0 and INT_ADDR are accepted. Any other value makes DoInterChange and
        /// UnDoInterChanging return false and makes DecodeUITAddr return 0.
        /// </summary>
        int _intaddr;                              // формат задания адреса И/ИЛИ чередования

        /// <summary>
        /// The whole multi-chip input. Only DoInterChange reads it.
        /// </summary>
        byte[] _inArray;                           // входной массив для записи в ОЗУ
        /// <summary>
        /// Always MEM_SIZE bytes and zero until DoInterChange fills it. Verification,
        /// pre-verification and every write pass compare chip contents against this array.
        /// </summary>
        byte[] _itArray;                           // сформированный массив для записи в ОЗУ
        /// <summary>
        /// Receives the chip contents frame by frame during reading and verification, and is
        /// reallocated at the start of each.
        /// </summary>
        byte[] _outArray;                          // массив, считанный из ОЗУ
        /// <summary>
        /// UnDoInterChanging spreads a chip read back into the multi-chip layout here. Null means
        /// the next read allocates MEM_SIZE * _icnum zero bytes. Otherwise the array given to
        /// SetUITArray is filled in place, keeping the bytes that belong to other chips.
        /// </summary>
        byte[] _uitArray;                          // архив
        /// <summary>
        /// Reply status is taken from byte 35 and the bits of byte 36, chip identifiers from bytes
        /// 42 and 43, and data from offset 256.
        /// </summary>
        byte[] _rxBuf;                             // буфер приема
        /// <summary>
        /// Requests carry the counter in bytes 32-33, the command in byte 34, a start position or
        /// block number in bytes 37-38, power bits in byte 39, a programming time in byte 40 or 41,
        /// and the payload from offset 256.
        /// </summary>
        byte[] _txBuf;                             // буфер передачи
        /// <summary>
        /// Set by the Start methods before the thread starts and again by each worker. It is
        /// cleared on the worker exit paths and by StopAll, and the loops poll it once per frame or
        /// once per compared byte.
        /// </summary>
        bool _isRunningFlag;                       // флаг выполнения операции
        bool _stopAllFlag;                         // флаг выключения устройства
        /// <summary>
        /// Each Start method stores its new thread here, replacing the previous one. DisableDevice
        /// joins it.
        /// </summary>
        Thread _worker;                            // поток последней операции


        /// <summary>
        /// Only the values 0, 1 and 2 are handled by the verification switches, which select power
        /// bytes 0x10, 0x12 and 0x13. Any other value skips those power-on calls.
        /// </summary>
        public byte VerifyCase;                 // целый байт, под вариации верификации A - rt, B - vcc, C - VccLow
        /// <summary>
        /// When true, writing uses power byte 0xB0 before the loop, 0xB1 at the start of each pass
        /// and 0xB3 after it, with an extra reply check. When false, 0xB2 stays in force for every
        /// pass.
        /// </summary>
        public bool OnlyIntRef;                 // флаг обновления справочной области ИС данными о числе записей
        /// <summary>
        /// When true, writeICMem reads the chip before the first pass and stops on any byte with a
        /// 1 bit where the image has 0. It then sends only the bits still missing. When false, the
        /// first pass sends the whole image.
        /// </summary>
        public bool IsPreVerification;          // флаг предварительной проверки ИС перед записью

        // управляющие байты //
        const byte NO_COMMAND = 0x00;           // команда ничего не делать
        /// <summary>
        /// Command values are written to byte 34 by setCommand.
        /// </summary>
        const byte SELF_TEST = 0x01;            // команда тестирования схемы
        const byte POWER_ON = 0x02;             // команда включить питание
        const byte POWER_OFF = 0x03;            // команда выключить питание
        const byte READ_IC_MANUAL = 0x04;       // команда читать ИС по одному адресу
        const byte READ_IC_AUTO = 0x05;         // команда читать всю ИС
        const byte WRITE_IC = 0x06;             // команда записывать ИС
        const byte READ_IC_ID = 0x07;           // команда читать идентификатор ИС
        const byte TUNE_PROG_TIME = 0x08;       // команда настроить время внутреннего программирования RT ИС

        // коды ошибок коммуникации //
        public const int SECT_WRITE_ERR = 1;        // ошибка записи сектора
        /// <summary>
        /// These codes are the argument of ErrorEvent. A failed reply check raises its own specific
        /// code, and callers such as powerOn then raise COMMAND_NOT_DONE for the same failure.
        /// </summary>
        public const int SECT_READ_ERR = 2;         // ошибка чтения сектора
        public const int USB_FAIL_ERR = 3;          // устройство не ответило
        public const int LAST_CMD_PRM_ERR = 4;      // ошибочные параметры последней команды
        public const int DATA_TRANSMIT_ERR = 5;     // ошибка передачи данных
        public const int NO_UCC_ERR = 6;            // нет источника питания
        public const int COMMAND_NOT_DONE = 7;      // команда не выполнена

        // управляющий байт байт параметров команды //
        const byte UprON = 0x80;                // включение питания ИС
        /// <summary>
        /// powerOn OR-s these bits into byte 39. UprOFF, Udd_Int and Udd_ExtL are zero, so passing
        /// them sets no bit.
        /// </summary>
        const byte UprOFF = 0x00;               // выключение питания ИС
        const byte Udd_Int = 0x00;              // напряжение ИС внутреннее
        const byte Udd_Ext = 0x02;              // напряжение ИС внешнее
        const byte Udd_ExtL = 0x00;             // напряжение ИС внешнее TSOP
        const byte Udd_ExtH = 0x01;             // напряжение ИС внешнее CDIP
        const byte ProgT_1 = 0x20;              // время внутреннего программирования RT ИС 3 мсек ВНЕШН
        const byte ProgT_0 = 0x00;              // время внутреннего программирования RT ИС 9 мсек ВНТРН
        const byte Storage = 0x10;              // режим записи в служебную часть ОЗУ


        // коды ошибок устройства //
        const byte CODE_PARAM_ERROR = 0x80;     // 0x80 бит = 1 - последняя команда имела управляющие байты с ошибочным блоком ИЛИ ИС, не участвует в формировании слова состояния
        /// <summary>
        /// CODE_PARAM_ERROR, DATA_TRANSMIT_ERROR and IS_UCC are the bits of reply byte 36 that
        /// checkDeviceReplyIsOK tests. A set error bit or a cleared IS_UCC fails the reply.
        /// </summary>
        const byte DATA_TRANSMIT_ERROR = 0x40;  // 0x40 бит = 1 - ответ на последнюю команду передачи данных принят верно 
        const byte IS_UPR = 0x04;               // признак наличия Unit Ручной Регулировки
        const byte IS_UDD = 0x02;               // признак наличия Unit Драйвера ИС    
        const byte IS_UCC = 0x01;               // признак наличия Unit Источника Питания

        // коды идентификации //
        const byte MANUFACTURER_ID = 0x1E;      // код производителя
        /// <summary>
        /// Compared with reply bytes 42 and 43 after READ_IC_ID; both bytes must match.
        /// </summary>
        const byte IC_DEVICE_ID = 0xF7;         // код самой ИС
        /// <summary>
        /// IC_* codes are the argument of DeviceIDEvent. The detection codes come from
        /// checkDeviceIdIsOK, and the marking codes come from the service-area checks in
        /// verification and writing.
        /// </summary>
        public const int IC_DETECT_OK = 0;      // ИС обнаружена успешно
        public const int IC_DETECT_FAIL = 1;    // ИС не обнаружена
        public const int IC_MARK_FAIL = 2;      // ИС обнаружена, но требуется  обновление маркировки (повторить считывание ИС)
        public const int IC_MARK_WRITE_ONLY =3; // ИС обновлена, и требует записи маркировки (необходимо внести данные в записи)

        // размеры кадра чтения памяти //
        private const int READ_FRAME_SIZE = 256;    // размер кадра чтения памяти (байт)
        /// <summary>
        /// FRAMES_NUMBER * READ_FRAME_SIZE = 1024 * 256 = 262144 = MEM_SIZE, so a full read fills a
        /// MEM_SIZE array exactly.
        /// </summary>
        private const int FRAMES_NUMBER = 1024;     // число кадров на запись ИС целиком
        /// <summary>
        /// WRITE_FRAME_SIZE also serves as the payload offset 256 in _txBuf in the write loops.
        /// MEM_SIZE / WRITE_FRAME_SIZE gives the same 1024 blocks as FRAMES_NUMBER.
        /// </summary>
        private const int WRITE_FRAME_SIZE = 256;   // размер кадра записи памяти (байт)
        private const int WRITE_SUB_FRAME_SIZE = 64;    // размер подкадра записи памяти (байт)

        // допуски //
        private const int MAX_WRITING_BYTE_TIME = 597;  // время записи байта в мкс => скорость записи

        ////--------- КОНСТРУКТОР КЛАССА ----------///
        public Device1645RT3(Ralrono.Sector sector)
        {
            // Only the sector is stored here. _inArray stays null until SetInArray, and the
            // interleave fields stay 0 until SetInterChangeParam.
            _sector = sector;
            ConsoleAPI.WriteLine(">>Device1645RT3: Device created.", 0);

            //инициализация массивов памяти
            _itArray = new byte[MEM_SIZE];
            // Null makes the first read allocate its own archive array.
            _uitArray = null;

            //инициализация буфера приема-передачи
            _rxBuf = new byte[_sector.GetSectorSize()];
            // Both buffers must hold at least 512 bytes, because reply data and write payload
            // occupy offsets 256 to 511.
            _txBuf = new byte[_sector.GetSectorSize()];
        }

        ////--------- ПАРАМЕРТЫ И СВЯЗАННЫЕ С НИМИ ФУНКЦИИ ----------///
        #region parameters

        // задание входного массива
        public void SetInArray(List<byte> inlist)
        {

            // ToArray makes a copy, so later changes to the list do not reach _inArray. Any
            // exception, such as one from a null list, is logged and leaves _inArray at its
            // previous value.
            try
            {
                _inArray = inlist.ToArray();
                ConsoleAPI.WriteLine(">>Device1645RT3: Set sample InArray: ", 0);
            }
            catch (Exception)
            {
                ConsoleAPI.WriteLine(">>Device1645RT3: Can not set InArray: ", 2);
            }
        }


        // расчет чередования - входные: число ИС, смещение, формат чередования
        public void SetInterChangeParam(int icnum, int shift, int intaddr)
        {
            // Values are stored as given. DoInterChange is where _intaddr, _icnum and the input
            // length are validated.
            _icnum = icnum;
            _shift = shift;
            _intaddr = intaddr;
        }

        // вычисление чередования данных, возвращает false if failure 
        public bool DoInterChange()
        {
            // Every false return in this method happens before any write to _itArray, so a
            // rejected call leaves the previous image in place.
            if (_inArray == null)
            {
                ConsoleAPI.WriteLine(">>Device1645RT3: No _inArray data found ", 2);
                return false;
            }

            ConsoleAPI.WriteLine("<<Device1645RT3: Setting interchanged array with: icnum=" + _icnum + " shift=" + _shift + " inaddr=" + _intaddr, 1);

            switch (_intaddr)
            {

                case (0): //============================= little case =========================//
                    ConsoleAPI.WriteLine(">>Device1645RT3: Entering intaddr=0 branch", 0);

                    // Mode 0 needs exactly one MEM_SIZE block per chip. Example with _icnum = 4
                    // and _shift = 1: the input must hold 1048576 bytes, and chip bytes 0, 1 and 2
                    // take input bytes 1, 5 and 9.
                    if (_inArray.Length != MEM_SIZE * _icnum)
                    {
                        ConsoleAPI.WriteLine(">>Device1645RT3: _inArray size doesn't correspond icnum (ics quantity) ", 2);
                        return false;
                    }

                    for (int addr = 0; addr < MEM_SIZE; addr++)
                    {
                        // _shift picks this chip's position inside each group of _icnum input
                        // bytes. With _icnum = 1 and _shift = 0 the image is a straight copy.
                        _itArray[addr] = _inArray[addr * _icnum + _shift];
                    }

                    break;

                case (INT_ADDR): //============================= INT_ADDR ========================//
                    ConsoleAPI.WriteLine(">>Device1645RT3: Entering intaddr=INT_ADDR branch", 0);
                    // In INT_ADDR mode the input must hold at least icnum whole chip images. An
                    // icnum other than 1 or 2 is rejected below.
                    if (_inArray.Length < MEM_SIZE * _icnum)
                    {
                        ConsoleAPI.WriteLine(">>Device1645RT3: _inArray size doesn't correspond icnum (ics quantity) ", 2);
                        return false;
                    }
                    switch (_icnum)
                    {
                        case 1:
                            ConsoleAPI.WriteLine(">>Device1645RT3: 16-16 mode", 0);

                            // Example: input bytes 0, 1, 2 and 3 go to chip addresses 0, 0x20000,
                            // 1 and 0x20001, so even bytes fill the lower half and odd bytes fill
                            // the upper half.
                            for (int i = 0; i < INT_ADDR; i++)
                            {
                                _itArray[i] = _inArray[i * 2];
                                _itArray[INT_ADDR + i] = _inArray[i * 2 + 1];
                            }

                            break;

                        case 2:
                            ConsoleAPI.WriteLine(">>Device1645RT3: 16-32 mode", 0);
                            for (int i = 0; i < INT_ADDR; i++)
                            {
                                // Two chips share 4-byte groups, and _shift picks the pair. With
                                // _shift = 1, input bytes 2 and 3 go to chip addresses 0 and
                                // 0x20000, and bytes 6 and 7 go to 1 and 0x20001. The highest
                                // index read is then 0x7FFFF, within the 0x80000 bytes checked
                                // above.
                                _itArray[i] = _inArray[_shift * 2 + i * 4];
                                _itArray[INT_ADDR + i] = _inArray[_shift * 2 + 1 + i * 4];

                            }
                            break;

                        default:
                            ConsoleAPI.WriteLine(">>Device1645RT3: Illegal icnum value ", 2);
                            return false;
                    }
                    break;

                default:
                    ConsoleAPI.WriteLine(">>Device1645RT3: Illegal intaddr value ", 2);
                    return false;
            }
            return true;
        }

        // установка UIT array (instead of _outArray)
        public void SetUITArray(byte[] array)
        {
            // The caller's array is copied, so the next read fills a private archive. Its length
            // must cover the indices UnDoInterChanging writes, which reach MEM_SIZE * _icnum - 1
            // in mode 0. The setting lasts for one read, because readICMemAuto drops the reference
            // afterwards.
            _uitArray = new byte[array.Length];
            Array.Copy(array, _uitArray, array.Length);
        }

        // деинтерчейнч считанных данных
        private bool UnDoInterChanging()
        {
            // Reuses an archive set by SetUITArray, or else allocates zeros. readICMemAuto clears
            // _uitArray after handing it to ReadICMemEvent, so each read gets either a fresh array
            // or a newly supplied one.
            if (_uitArray == null) { _uitArray = new byte[MEM_SIZE * _icnum]; }

            ConsoleAPI.WriteLine("<<Device1645RT3: Setting extracted _uitArray array with: icnum=" + _icnum + " shift=" + _shift + " inaddr=" + _intaddr, 1);

            switch (_intaddr)
            {

                case (0): //============================= little case =========================//
                    ConsoleAPI.WriteLine(">>Device1645RT3: Entering intaddr=0 branch", 0);

                    // Exact inverse of the mode-0 gather in DoInterChange: chip byte addr returns
                    // to index addr * _icnum + _shift, and every other chip's slots stay
                    // untouched.
                    for (int addr = 0; addr < MEM_SIZE; addr++)
                    {
                        _uitArray[addr * _icnum + _shift] = _outArray[addr];
                    }

                    break;

                case (INT_ADDR): //============================= INT_ADDR ========================//
                    ConsoleAPI.WriteLine(">>Device1645RT3: Entering intaddr=INT_ADDR branch", 0);
                    // Only _icnum 1 and 2 copy data here. Any other value leaves _uitArray
                    // unchanged, and the method still returns true.
                    switch (_icnum)
                    {
                        case 1:
                            ConsoleAPI.WriteLine(">>Device1645RT3: 16-16 mode", 0);

                            // Reverses the 16-16 split: chip byte i goes to even index 2i, and
                            // chip byte 0x20000 + i goes to odd index 2i + 1.
                            for (int i = 0; i < INT_ADDR; i++)
                            {
                                _uitArray[i * 2] = _outArray[i];
                                _uitArray[i * 2 + 1] = _outArray[INT_ADDR + i];
                            }

                            break;

                        case 2:
                            ConsoleAPI.WriteLine(">>Device1645RT3: 16-32 mode", 0);
                            // Reverses the 16-32 split for the pair chosen by _shift. With _shift
                            // = 0, chip bytes 0 and 0x20000 land at indices 0 and 1, and chip
                            // bytes 1 and 0x20001 land at 4 and 5.
                            for (int i = 0; i < INT_ADDR; i++)
                            {
                                _uitArray[_shift * 2 + i * 4] = _outArray[i];
                                _uitArray[_shift * 2 + 1 + i * 4] = _outArray[INT_ADDR + i];

                            }
                            break;
                    }
                    break;

                default:
                    ConsoleAPI.WriteLine(">>Device1645RT3: Illegal intaddr value ", 2);
                    return false;
            }
            return true;
        }


        // GET param

        public int GetICNum()
        {
            return _icnum;
        }

        public int GetShift()
        {
            return _shift;
        }

        public int GetIntAddr()
        {
            return _intaddr;
        }

        // УНИВЕРСАЛИЗАЦИЯ: КОНВЕРТОР ИНТЕРЧЕЙНДЖ -> НЕ ИНТЕРЧЕЙНДЖ ДЛЯ СИНХРОНИЗАЦИИ С ЭКРАНОМ
        public UInt32 DecodeUITAddr(UInt32 addr)
        {
            // Maps a chip address to its index in the multi-chip layout, using the same formulas
            // as UnDoInterChanging. Unsupported _intaddr or _icnum combinations give 0.
            UInt32 result = 0;
            switch (_intaddr)
            {
                case 0:
                    // Example for mode 0 with _icnum = 2 and _shift = 1: chip address 10 maps to
                    // 21.
                    result = (UInt32)(addr * _icnum + _shift);
                    break;

                case INT_ADDR:
                    switch (_icnum)
                    {
                        case 1:
                            // Example with _icnum = 1: address 5 maps to 10, and address 0x20005
                            // maps to 11, because the remainder 5 is doubled and made odd.
                            if (addr < INT_ADDR) { result = addr * 2; }
                            else result = (addr % INT_ADDR) * 2 + 1;
                            break;

                        case 2:
                            // Example with _shift = 1: address 3 maps to 2 + 12 = 14, and address
                            // 0x20003 maps to 15.
                            if (addr < INT_ADDR) { result = (UInt32)(_shift * 2 + addr * 4); }
                            else result = (UInt32)(_shift * 2 + 1 + (addr % INT_ADDR) * 4);
                            break;
                    }
                    break;
            }
            return result;
        }

        #endregion

        ////---------- УПРАВЛЯЮЩИЕ СЛОВА И ВИЗИТНЫЕ КАРТОЧКИ КОМАНД ----------///
        #region cards

        // СБОРКА УПРАВЛЯЮЩЕГО СЛОВА //
        void setCommand(byte command)
        {
            // Each command starts from a zeroed buffer, so parameter or payload bytes from an
            // earlier command never carry into this one. Callers set their own bytes after this
            // call.
            Array.Clear(_txBuf, 0, _txBuf.Length);

            // The counter goes out little-endian: _cmdCounter = 0x0102 gives byte 32 = 0x02 and
            // byte 33 = 0x01. It is not advanced here; callers advance it after their sector write
            // or reply succeeds.
            _txBuf[32] = (byte)(_cmdCounter & 0xFF);
            _txBuf[33] = (byte)((_cmdCounter & 0xFF00) >> 8);

            _txBuf[34] = command;
        }


        bool sendNoCommand()
        {
            // Sends command byte 0 and requires a good reply. On either failure an event is raised
            // and the counter stays put, so a repeated call carries the same counter value.
            setCommand(NO_COMMAND);

            if (!_sector.WriteSector(_txBuf))
            {
                //ошибка записи данных в устройство
                if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                return false;
            }

            if (!checkDeviceReplyIsOK())
            {
                //ошибка при выполнении команды
                if (ErrorEvent != null) ErrorEvent(COMMAND_NOT_DONE);
                return false;
            }

            _cmdCounter++;

            return true;
        }


        // карточка команды включения питания //
        bool powerOn(byte tune_wr, byte tune_test, byte upr, byte udd, byte uddext)  
        {

            setCommand(POWER_ON);

            // Example: powerOn(0x20, 0x10, UprON, Udd_Ext, 0) puts 0x20 | 0x10 | 0x80 | 0x02 =
            // 0xB2 in byte 39. UprOFF adds no bits.
            byte command = (byte)(UprOFF | tune_wr | tune_test | upr | udd | uddext);

            _txBuf[39] = command;

            if (!_sector.WriteSector(_txBuf))
            {
                //ошибка записи данных в устройство
                if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);

                ConsoleAPI.WriteLine(">>Device1645RT3: powerOn FAIL", 2);       //DEBUG
                return false;
            }

            // A reply failure raises the specific code from checkDeviceReplyIsOK and then
            // COMMAND_NOT_DONE, so handlers see two ErrorEvent calls for one failure.
            if (!checkDeviceReplyIsOK())
            {
                //ошибка при выполнении команды
                if (ErrorEvent != null) ErrorEvent(COMMAND_NOT_DONE);
                return false;
            }

            // The counter advances only after both the sector write and the reply check succeed.
            _cmdCounter++;

            ConsoleAPI.WriteLine(">>Device1645RT3: powerOn OK", 0);     //DEBUG

            return true;
        }


        //карточка команды выключения питания//
        public bool powerOff()
        {
            // Unlike powerOn, this reads no reply after the command. The counter advances as soon
            // as the sector write succeeds.
            setCommand(POWER_OFF);

            if (!_sector.WriteSector(_txBuf))
            {
                //ошибка записи данных в устройство
                if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);

                ConsoleAPI.WriteLine(">>Device1645RT3: powerOFF FAIL", 2);     //DEBUG
                return false;
            }

            _cmdCounter++;
            ConsoleAPI.WriteLine(">>Device1645RT3: powerOFF OK", 0); //DEBUG

            return true;
        }

        // карточка корректного подтверждения//
        bool checkDeviceReplyIsOK()
        {
            // The buffer is zeroed before reading, so a reply that leaves byte 35 untouched reads
            // as 0x00 and is reported as USB_FAIL_ERR.
            Array.Clear(_rxBuf, 0, _rxBuf.Length);

            // ReadSector fills _rxBuf. On success the caller reads data from offset 256 of the
            // same buffer, which every frame loop relies on.
            if (!_sector.ReadSector(ref _rxBuf))
            {
                //ошибка чтения данных из устройства
                if (ErrorEvent != null) ErrorEvent(SECT_READ_ERR);
                ConsoleAPI.WriteLine(">>Device1645RT3: chekDeviceReply FALSE", 2);      //DEBUG
                return false;
            }

            if (_rxBuf[35] == 0x00)
            {
                if (ErrorEvent != null) ErrorEvent(USB_FAIL_ERR);
                ConsoleAPI.WriteLine(">>Device1645RT3: chekDeviceReply FALSE", 2);      //DEBUG
                return false;
            }

            // Bits CODE_PARAM_ERROR and DATA_TRANSMIT_ERROR of status byte 36 are checked in this
            // order. The first set bit decides the event code.
            if ((_rxBuf[36] & CODE_PARAM_ERROR) != 0)
            {
                if (ErrorEvent != null) ErrorEvent(LAST_CMD_PRM_ERR);
                ConsoleAPI.WriteLine(">>Device1645RT3: chekDeviceReply FALSE", 2);      //DEBUG
                return false;
            }

            if ((_rxBuf[36] & DATA_TRANSMIT_ERROR) != 0)
            {
                if (ErrorEvent != null) ErrorEvent(DATA_TRANSMIT_ERR);
                ConsoleAPI.WriteLine(">>Device1645RT3: chekDeviceReply FALSE", 2);      //DEBUG
                return false;
            }

            // IS_UCC is 0x01, so the masked value is either 0 or 1. Any reply without this bit
            // fails with NO_UCC_ERR.
            if ((_rxBuf[36] & IS_UCC) != 1)
            {
                if (ErrorEvent != null) ErrorEvent(NO_UCC_ERR);
                ConsoleAPI.WriteLine(">>Device1645RT3: chekDeviceReply FALSE", 2);      //DEBUG
                return false;
            }

            return true;
        }

        // карточка проверки кода устройства//
        bool checkDeviceIdIsOK()
        {
            // A reply is read and checked before the identifier command is sent. READ_IC_ID's own
            // reply is then read without the status checks, and only bytes 42 and 43 decide the
            // outcome.
            if (!checkDeviceReplyIsOK())
            {
                return false;
            }

            setCommand(READ_IC_ID);

            if (!_sector.WriteSector(_txBuf))
            {
                //ошибка записи данных в устройство
                if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                return false;
            }

            if (!_sector.ReadSector(ref _rxBuf))
            {
                //ошибка чтения данных из устройства
                if (ErrorEvent != null) ErrorEvent(SECT_READ_ERR);
                return false;
            }

            // Any pair other than MANUFACTURER_ID followed by IC_DEVICE_ID raises IC_DETECT_FAIL,
            // even when only one of the two bytes differs.
            if (_rxBuf[42] != MANUFACTURER_ID || _rxBuf[43] != IC_DEVICE_ID)
            {
                if (DeviceIDEvent != null) DeviceIDEvent(IC_DETECT_FAIL);
                ConsoleAPI.WriteLine(">>Device1645RT3: IC NOT DETECTED", 2);      //DEBUG
                return false;
            }

            if (DeviceIDEvent != null) DeviceIDEvent(IC_DETECT_OK);
            ConsoleAPI.WriteLine(">>Device1645RT3: IC DETECTED", 0);      //DEBUG

            return true;
        }

        #endregion
        #region service

        // формирование служебной области
        

        enum Permission
        {
            /// <summary>
            /// Result of checkService. writeICMem stops only on no, while verificateICMem continues
            /// only on all.
            /// </summary>
            all,      // читать/программировать/не писать, пока не изменится служебная область памяти
            write,    // только программировать, и при этом в служебную область писать "ПРОГРАММИРОВАНИЕ НАЧАТО - НЕ ОТКЛЮЧАТЬ ПИТАНИЕ"
            no        // никакие, и потом орать и бегать в истерике
        }

        /// <summary>
        /// Each value is the service-area offset of one flag byte. mark writes 0xFF there, and chk
        /// treats any nonzero byte at that offset as set.
        /// </summary>
        enum State
        {
            wr_init = 8,      // запись в служебную область информации о начале записи
            wr_break = 25,    // запись в служебную область информации о прерванной записи
            wr_fail = 42,     // информация в служебной области о невалидности разрешающего кода И/ИЛИ порча ИС
            wr_ok = 59        // информация о корректном завершении записи ИС
        }


        /// <summary>
        /// Reads the 512-byte service area and derives the permission from four flag bytes. A byte
        /// is considered set when it is nonzero. An area that cannot be read gives no.
        /// </summary>
        Permission checkService()
        {

            // readTestArea powers the chip with power byte 0, so both callers power on again
            // afterwards before continuing.
            Byte[] area;
            if (!readTestArea(out area))
                return Permission.no;

            bool is_init = chk(area, State.wr_init);
            bool isBreak = chk(area, State.wr_break);
            bool isFail = chk(area, State.wr_fail);
            bool isOk = chk(area, State.wr_ok);

            // Later assignments override earlier ones. Worked cases: no flags gives all; wr_init
            // alone gives write; wr_init with wr_ok gives all; wr_fail gives no; wr_init with
            // wr_break gives write even when wr_fail is also set.
            Permission permission = Permission.all;

            //условие невалидности//

            if (isFail)
                permission = Permission.no;

            //условие валидности//

            if (is_init && (!isFail) && (!isOk))
                permission = Permission.write;

            if (is_init && isBreak)
                permission = Permission.write;


            return permission;

        }
        
        #endregion

        ////--------- СОБЫТИЯ ----------///

        public event Action<int> ErrorEvent;        // событие - ошибка коммуникации
        public event Action<int> DeviceIDEvent;     // событие - корректное подключение ИС

        #region reading

        // ЧТЕНИЕ ИС ЗАРАНЕЕ ВСТАВЛЕННОЙ ИС ВО В-ТОР С ЭКРАНА
        public event Action<ReadICMemParam> ReadICMemEvent; // событие - отрисовать результаты чтения
        /// <summary>
        /// Worker for StartAutoICReading. It powers on, checks the reply and chip identifier,
        /// powers on again, and requests READ_IC_AUTO. It then collects 1024 replies of 256 bytes
        /// each into _outArray. Every failure reports MEM_READ_FAIL through ReadICMemEvent.
        /// </summary>
        void readICMemAuto()
        {
            _isRunningFlag = true;

            //включаем питание//
            if (!powerOn(0, 0x10, 0, 0, 0))
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                _isRunningFlag = false;
                return;
            }

            //проверяем, "проснулось" ли устройство//
            if (!checkDeviceReplyIsOK())
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                powerOff();
                _isRunningFlag = false;
                return;
            }

            //считываем идентификатор//
            if (!checkDeviceIdIsOK())
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                powerOff();
                _isRunningFlag = false;
                return;
            }

            //перевключаем питание//
            if (!powerOn(0, 0x10, 0, 0, 0))
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                _isRunningFlag = false;
                return;
            }

            setCommand(READ_IC_AUTO);

            // Bytes 37-38 are both zero, as verifyIsOK also sends. The loop below stores reply i
            // at _outArray[i * 256].
            _txBuf[37] = 0x00;
            _txBuf[38] = 0x00;

            if (!_sector.WriteSector(_txBuf))
            {
                //ошибка записи данных в устройство
                if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                ConsoleAPI.WriteLine(">>Device1645RT3: setCommand(READ_IC_AUTO) FAIL.", 2); //DEBUG

                powerOff();
                _isRunningFlag = false;
                return;
            }

            _cmdCounter++;

            _outArray = new byte[MEM_SIZE];
            int len = 0;

            for (int i = 0; i < FRAMES_NUMBER; i++)
            {
                // The flag is polled once per frame, so StopAll ends the read at the next frame
                // boundary: OperationStopEvent fires and the chip is powered off.
                if (_isRunningFlag)
                {
                    if (!checkDeviceReplyIsOK())
                    {
                        if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                        ConsoleAPI.WriteLine(">>Device1645RT3: THREAD loop out cause of ERROR.", 2);                 //DEBUG 
                        powerOff();
                        _isRunningFlag = false;
                        return;
                    }

                    for (int j = 0; j < READ_FRAME_SIZE; j++)
                    {
                        // Example: frame 3 fills _outArray bytes 768 to 1023 from _rxBuf bytes 256
                        // to 511.
                        _outArray[i * READ_FRAME_SIZE + j] = _rxBuf[256 + j];
                        len++;
                    }

                    // The frame event carries only the frame index. The data reaches handlers
                    // once, after all 1024 frames.
                    if (ReadICMemEvent != null && _isRunningFlag) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FRAME, i));
                }
                else
                {
                    ConsoleAPI.WriteLine(">>Device1645RT3: THREAD loop stopped by user.", 2);                 //DEBUG
                    if (OperationStopEvent != null)
                        OperationStopEvent();
                    powerOff();
                    _isRunningFlag = false;
                    return;
                }
            }

            // Spreads the single-chip read into _uitArray using the current interleave settings.
            // The array itself, not a copy, is then handed to the handler.
            UnDoInterChanging();

            if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_OK, len, ref _uitArray));

            // Dropping the reference after the event leaves the handler holding that array. The
            // next read then starts from a fresh archive unless SetUITArray is called again.
            _uitArray = null;
            powerOff();
            _isRunningFlag = false;
        }

        // запуск чтения
        public void StartAutoICReading()
        {
            // The flag is set before the worker starts, so a second start is ignored at once.
            // Background threads do not keep the process alive.
            if (!_isRunningFlag)
            {
                _isRunningFlag = true;
                Thread readICMem = _worker = new Thread(readICMemAuto);
                readICMem.IsBackground = true;
                readICMem.Start();
            }
        }

        #endregion

        #region accesscontrol

        // карточка записи в провалидации область памяти
        bool mark(State state)
        {
            // Marks a state by writing 0xFF at the byte whose offset is the State value. Since it
            // is a one-time-programmable chip, a mark cannot be cleared again. False when the
            // write fails.
            return writeTestArea((ushort)state, 0xFF);
        }

        // промежуточные действия перед записью в служебную область памяти

        bool chk(Byte[] area, State state)
        {
            // Indexes by the enum value, so area must hold at least 60 bytes. The 512-byte area
            // from readTestArea does.
            return area[(int)state] != 0x00;
        }

        // карточка чтения служебной области памяти
        bool readTestArea(out Byte[] area)
        {
            // One byte per request. For count = 8, adr = 0x0800, so byte 37 = 0x08 and byte 38 =
            // 0x00. That is the same byte 37 value writeTestArea sends for State.wr_init, so
            // area[8] reads back that flag.
            area = new Byte[512];

            // Uses power byte 0. Failures here report MEM_READ_FAIL through ReadICMemEvent and
            // clear _isRunningFlag, even when the caller is a verification or write thread.
            if (!powerOn(0, 0, 0, 0, 0))
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                _isRunningFlag = false;
                return false;
            }

            if (!checkDeviceReplyIsOK())
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                powerOff();
                _isRunningFlag = false;
                return false;
            }

            for (int count = 0; count < 512; count++)
            {
                setCommand(READ_IC_MANUAL);

                UInt16 adr = (UInt16)(count << 8);

                _txBuf[37] = (Byte)(adr >> 8);
                _txBuf[38] = (Byte)adr;

                if (!_sector.WriteSector(_txBuf))
                {
                    if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                    if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                    powerOff();
                    _isRunningFlag = false;
                    return false;
                }

                // The counter advances after the sector write and before the reply is checked.
                _cmdCounter++;

                if (!checkDeviceReplyIsOK())
                {
                    if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                    powerOff();
                    _isRunningFlag = false;
                    return false;
                }

                // Only the first data byte of each reply is kept.
                area[count] = _rxBuf[256];
            }
            return true;

        }

        // карточка записи в служебную область памяти
        bool writeTestArea(UInt16 addr, Byte data)
        {
            // Uses power byte 0x20, written through the tune_wr parameter.
            if (!powerOn(0x20, 0x00, 0, 0, 0))       //запись разрешена
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                _isRunningFlag = false;
                return false;
            }

            if (!checkDeviceReplyIsOK())
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                powerOff();
                _isRunningFlag = false;
                return false;
            }

            setCommand(WRITE_IC);

            // The State offset goes into byte 37 and byte 38 stays 0, matching how readTestArea
            // addresses the same flag.
            _txBuf[37] = (Byte)addr;
            _txBuf[38] = 0x00;

            // The payload is 256 bytes, with data first and zeros after it.
            Byte[] temparea = new Byte[WRITE_FRAME_SIZE];
            temparea[0] = data;
            Array.Copy(temparea, 0, _txBuf, 256, temparea.Length);

            // The same sector is sent ten times, with the counter advancing each time and no reply
            // read in between. A single reply check follows the tenth send.
            for (int count = 0; count < 10; count++)
            {
                if (!_sector.WriteSector(_txBuf)) //подозрительное место записи, возможно надо будет записывать только в сектор, содержащий область
                {
                    //ошибка записи данных в устройство
                    if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                    if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                    powerOff();
                    _isRunningFlag = false;
                    return false;
                }

                _cmdCounter++;

            }

            if (!checkDeviceReplyIsOK())
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                powerOff();
                _isRunningFlag = false;
                return false;
            }
            return true;
        }

        /* 
         * ПРОВЕРКА ЗАПИСАННОЙ ИС
         * в режиме: АВТО
         */
        public event Action<VerifyICMemReturnParam> VerifyICMemEvent;

        /// <summary>
        /// Worker for StartICVerification. It powers on, applies the VerifyCase power setting, and
        /// checks the reply and identifier. It requires checkService to return all, applies the
        /// power setting again, then reads the whole chip and compares it byte by byte with
        /// _itArray. Results go through VerifyICMemEvent, and failures also raise MEM_READ_FAIL on
        /// ReadICMemEvent.
        /// </summary>
        void verificateICMem()
        {

            _isRunningFlag = true;

            //включаем питание//

            if (!powerOn(0, 0x10, 0, 0, 0))
            {

                if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL));
                _isRunningFlag = false;
                return;
            }

            // First application of the VerifyCase power setting, made before the reply and
            // identifier checks.
            switch (VerifyCase)
            {

                case 0://rt test

                    if (!powerOn(0, 0x10, 0, 0, 0))
                    {
                        if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                        if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                    break;

                case 1://vcc test

                    if (!powerOn(0, 0x10, 0, Udd_Ext, 0))
                    {
                        if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                        if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                    break;

                case 2://verylow

                    if (!powerOn(0, 0x10, 0, Udd_Ext, Udd_ExtH))
                    {
                        if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                        if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                    break;
            }

            //проверяем, "проснулось" ли устройство//

            if (!checkDeviceReplyIsOK())
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL));
                powerOff();
                _isRunningFlag = false;
                return;
            }

            //считываем идентификатор//

            if (!checkDeviceIdIsOK())
            {
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL));
                powerOff();
                _isRunningFlag = false;
                return;
            }

            // Проверка служебной области памяти для контроля доступа //

            switch (checkService())
            {
                // write and no both end verification here with an IC_MARK_* code; only all
                // continues.
                case Permission.write:
                    DeviceIDEvent(IC_MARK_WRITE_ONLY);
                    _isRunningFlag = false;
                    return;

                case Permission.no:
                    DeviceIDEvent(IC_MARK_FAIL);
                    _isRunningFlag = false;
                    return;

            }

            // Applied again because checkService left the chip at power byte 0.
            switch (VerifyCase)
            {
                case 0://rt test

                    if (!powerOn(0, 0x10, 0, 0, 0))
                    {
                        if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                        if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                    break;

                case 1://vcc test

                    if (!powerOn(0, 0x10, 0, Udd_Ext, 0))
                    {
                        if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                        if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                    break;

                case 2://verylow

                    if (!powerOn(0, 0x10, 0, Udd_Ext, Udd_ExtH))
                    {
                        if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                        if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                    break;
            }

            setCommand(READ_IC_AUTO);

            _txBuf[37] = 0x00;
            _txBuf[37] = 0x00;

            if (!_sector.WriteSector(_txBuf))
            {
                // ошибка записи данных в устройство
                if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL)); // verification failed
                ConsoleAPI.WriteLine(">>Device1645RT3: setCommand(READ_IC_AUTO) FAIL.", 2); //DEBUG

                powerOff();
                _isRunningFlag = false;
                return;
            }

            _cmdCounter++;

            _outArray = new byte[MEM_SIZE];

            // Announces the start of reading. Per-frame progress then goes through ReadICMemEvent,
            // not VerifyICMemEvent.
            if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_READING_START));

            for (int i = 0; i < FRAMES_NUMBER; i++)
            {
                if (_isRunningFlag)
                {
                    if (!checkDeviceReplyIsOK())
                    {
                        if (ReadICMemEvent != null) ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FAIL));
                        if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_FAIL));
                        ConsoleAPI.WriteLine(">>Device1645RT3: THREAD loop out cause of ERROR.", 2);                 //DEBUG 
                        powerOff();
                        _isRunningFlag = false;
                        return;
                    }

                    for (int j = 0; j < READ_FRAME_SIZE; j++)
                    {
                        _outArray[i * READ_FRAME_SIZE + j] = _rxBuf[256 + j];
                    }

                    if (ReadICMemEvent != null && _isRunningFlag)
                        ReadICMemEvent(new ReadICMemParam(ReadICMemParam.MEM_READ_FRAME, i));
                }
                else
                {
                    ConsoleAPI.WriteLine(">>Device1645RT3: THREAD loop stopped by user.", 2);                 //DEBUG 
                    if (OperationStopEvent != null)
                        OperationStopEvent();
                    powerOff();
                    _isRunningFlag = false;
                    return;
                }
            }

            //verification//

            bool error_flag = false;
            UInt32 error_counter = 0;
            // Sized for the case where every byte differs, so error_counter never runs past its
            // end.
            errMem[] buf = new errMem[MEM_SIZE];

            for (UInt32 count = 0; count < _outArray.Length; count++)
            {
                // The stop flag is also polled for every compared byte, not just per frame.
                if (_isRunningFlag)
                {
                    if (_outArray[count] != _itArray[count])
                    {
                        // The stored address is the chip address count. DecodeUITAddr converts it
                        // to the multi-chip index.
                        buf[error_counter] = new errMem(count, _outArray[count], _itArray[count]);
                        error_counter++;
                        error_flag = true;
                    }
                }
                else
                {
                    ConsoleAPI.WriteLine(">>Device1645RT3: THREAD loop stopped by user.", 2);                 //DEBUG 
                    if (OperationStopEvent != null)
                        OperationStopEvent();
                    powerOff();
                    _isRunningFlag = false;
                    return;
                }

            }

            if (error_flag)
            {
                // Reports the total first, then at most the first ten mismatches. Slots past
                // error_counter are null and skipped, and the 1 ms pause spaces the events out.
                if ((error_counter > 0) && (VerifyICMemEvent != null))
                    VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_ERR_CNTR, error_counter));

                for (int i = 0; i < 10; i++)
                {
                    if ((buf[i] != null) && (VerifyICMemEvent != null))
                        VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_NO_MATCH, buf[i]._addr, buf[i]._fact_byte, buf[i]._exp_byte));
                    Thread.Sleep(1);
                }
                // MEM_VERIFY_OK_ERR closes a run with mismatches; MEM_VERIFY_OK closes a run with
                // none.
                if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_OK_ERR));
            }
            else {
                if (VerifyICMemEvent != null) VerifyICMemEvent(new VerifyICMemReturnParam(VerifyICMemReturnParam.MEM_VERIFY_OK));
            }
            powerOff();
            _isRunningFlag = false;
        }

        // вызов автоматического чтения ИС на проверку в отдельый поток //

        public void StartICVerification()
        {
            if (!_isRunningFlag)
            {
                _isRunningFlag = true;
                Thread verIC = _worker = new Thread(verificateICMem);
                verIC.IsBackground = true;
                verIC.Start();
            }
        }

        /*
         * ЗАПИСЬ В ИС ЗАРАНЕЕ ВСТАВЛЕННОЙ
         * В РЕЖИМЕ: АВТО
         */

        public event Action<WriteICMemReturnParam> WriteICMemEvent; // событие - отчитаться о результатах записи ИС

        /// <summary>
        /// Worker for StartICWriting; param must be a WriteICMemParam. It powers up and checks the
        /// chip, stops on a no from checkService, optionally pre-reads, and marks wr_init. It then
        /// repeats programming passes that send only the missing bits, re-reading after each, until
        /// none remain or attempts run out. Finally it compares the chip with the image three times
        /// and marks wr_ok before reporting MEM_WRITE_OK with the attempt count.
        /// </summary>
        void writeICMem(object param)
        {
            _isRunningFlag = true;
            ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD START", 0);
            int attempts = ((WriteICMemParam)param).Attempts;
            Byte startprogtime = ((WriteICMemParam)param).StartProgTime;
            Byte allprogtime = ((WriteICMemParam)param).AllProgTime;
            ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD attempts, startprogtime, allprogtime = " + attempts + ", 0x" + startprogtime.ToString("X2") + ", 0x" + allprogtime.ToString("X2"), 1);


            // включение питания и проверка подключения
            if (!powerOn(0x20, 0x10, 0, 0x00, 0x00))
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                _isRunningFlag = false;
                return;
            }

            // The second power-up gives byte 0xB2 without OnlyIntRef and 0xB0 with it.
            if (!OnlyIntRef)
            {
                if (!powerOn(0x20, 0x10, UprON, Udd_Ext, 0))
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    _isRunningFlag = false;
                    return;
                }
            }
            else
            {
                if (!powerOn(0x20, 0x10, UprON, 0x00, 0))
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    _isRunningFlag = false;
                    return;
                }
            }

            // The reply and identifier checks run under the second power setting.
            if (!checkDeviceReplyIsOK())
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                powerOff();
                _isRunningFlag = false;
                return;
            }

            if (!checkDeviceIdIsOK())
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                powerOff();
                _isRunningFlag = false;
                return;
            }

            // проверка служебной области памяти
            if (checkService() == Permission.no)
            {
                // Only no stops writing; write and all both continue.
                DeviceIDEvent(IC_MARK_FAIL);
                _isRunningFlag = false;
                return;
            }

            // повторное включение питания
            if (!OnlyIntRef)
            {
                // Power is applied again because checkService left it at byte 0.
                if (!powerOn(0x20, 0x10, UprON, Udd_Ext, 0))
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    _isRunningFlag = false;
                    return;
                }
            }
            else
            {
                if (!powerOn(0x20, 0x10, UprON, 0x00, 0))
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    _isRunningFlag = false;
                    return;
                }
            }

            // обнуление счетчика попыток
            int count_attempts = 0;

            // создание временного массива 
            Byte[] errorarea = new Byte[_itArray.Length];
            // errorarea holds, per byte, the bits still to be programmed. Without pre-verification
            // it starts as the whole image.
            Array.Copy(_itArray, errorarea, _itArray.Length);

            // массив считанных данных
            Byte[] readarea = new Byte[MEM_SIZE];

            // зона выполнения верификации перед записью в случае включения данной функции
            if (IsPreVerification)
            {
                // initiating reading//

                setCommand(READ_IC_AUTO);

                _txBuf[37] = 0x00;
                _txBuf[37] = 0x00;

                if (!_sector.WriteSector(_txBuf))
                {
                    //ошибка записи данных в устройство
                    if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    ConsoleAPI.WriteLine(">>Device1645RT3: setCommand(READ_IC_AUTO) FAIL.", 2); //DEBUG

                    powerOff();
                    _isRunningFlag = false;
                    return;
                }

                _cmdCounter++;

                // VERIFICATION READING //

                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_READING_START));

                // The same 1024-frame read as readICMemAuto, but stored in readarea with progress
                // reported on WriteICMemEvent.
                for (uint block = 0; block < FRAMES_NUMBER; block++)
                {
                    if (_isRunningFlag)
                    {
                        if (!checkDeviceReplyIsOK())
                        {
                            if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                            ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD VERIFY READING ERROR", 2);                 //DEBUG 
                            powerOff();
                            _isRunningFlag = false;
                            return;
                        }

                        for (int byte_count = 0; byte_count < READ_FRAME_SIZE; byte_count++)
                        {
                            readarea[block * READ_FRAME_SIZE + byte_count] = _rxBuf[256 + byte_count];
                        }
                        if (WriteICMemEvent != null)
                            WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FRAME, block));
                    }
                    else
                    {
                        ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD loop stopped by user.", 2);                 //DEBUG 
                        if (OperationStopEvent != null)
                            OperationStopEvent();
                        powerOff();
                        _isRunningFlag = false;
                        return;
                    }

                }

                uint error_counter = 0;
                // Only the first ten mismatches are kept, while error_counter counts all of them.
                errMem[] tempbuf = new errMem[10];

                for (UInt32 count = 0; count < errorarea.Length; count++)
                {

                    //считаем неправильные байты для вывода на экран//

                    if (_itArray[count] != readarea[count])
                    {
                        if (error_counter < 10)
                        {
                            tempbuf[error_counter] = new errMem(count, readarea[count], _itArray[count]);
                        }

                        error_counter++;
                    }

                    //сравнение неправильного эксель и транка с пофигом//

                    Byte _dataeeprom = readarea[count];
                    Byte _dataexcel = _itArray[count];
                    // x & (x ^ want) keeps the bits that read 1 where the image wants 0. Example:
                    // read 0x05 and want 0x0F give 0x05 & 0x0A = 0, so errorarea becomes 0x0A, the
                    // two bits still to set. Read 0x0F and want 0x05 give 0x0F & 0x0A = 0x0A, so
                    // writing stops with MEM_WRITE_OVERWRITE.
                    if ((_dataeeprom & (_dataeeprom ^ _dataexcel)) == 0)
                    {
                        errorarea[count] = (Byte)(_dataeeprom ^ _dataexcel);
                    }
                    else
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_OVERWRITE));
                        powerOff();
                        _isRunningFlag = false;
                        return;
                    }
                }

                // error_counter is a uint, so this overload stores it in _itteration, not
                // _attempts.
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_ERR_CNTR, error_counter));

                for (int i = 0; i < 10; i++)
                {
                    if ((tempbuf[i] != null) && (WriteICMemEvent != null))
                        WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_VERIFY_NO_MATCH, tempbuf[i]._addr, tempbuf[i]._fact_byte, tempbuf[i]._exp_byte));
                }
            }

            // wr_init is marked before the first pass. A chip whose write stops before wr_ok
            // therefore later gives write from checkService.
            if (!mark(State.wr_init))
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                return;
            }

            //включение питания на запись
            if (!OnlyIntRef)
            {
                // writeTestArea changed the power byte to 0x20, so write power is set again here.
                if (!powerOn(0x20, 0x10, UprON, Udd_Ext, 0))
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    _isRunningFlag = false;
                    return;
                }
            }
            else
            {
                if (!powerOn(0x20, 0x10, UprON, 0x00, 0))
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    _isRunningFlag = false;
                    return;
                }
            }

            // main writing loop //

            do // (until attempts)
            {
                // With OnlyIntRef each pass starts at power byte 0xB1.
                if (OnlyIntRef)
                {
                    if (!powerOn(0x20, 0x10, UprON, 0x00, Udd_ExtH))
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                        _isRunningFlag = false;
                        return;
                    }
                }

                // count_attempts is raised before anything is sent, so the first pass reports
                // attempt 1.
                count_attempts++;                                                                   // + 1 attempt

                // card for programming time
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_CUR_ATTEMPT, count_attempts));

                // Pass 1 uses StartProgTime and later passes use AllProgTime. The value goes
                // through TuneProgramTime and again into byte 40 of every frame.
                if (count_attempts == 1)
                {
                    if (!TuneProgramTime(startprogtime))
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                }
                else
                {

                    if (!TuneProgramTime(allprogtime))
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                }

                // 1024 blocks. The block number goes little-endian into bytes 37-38: block 300
                // (0x12C) gives 0x2C and 0x01.
                for (uint block = 0; block < (MEM_SIZE / WRITE_FRAME_SIZE); block++)
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FRAME, block));
                    if (_isRunningFlag)
                    {
                        //Если записится, то записано

                        setCommand(WRITE_IC);

                        _txBuf[37] = (Byte)(block & 0xFF);
                        _txBuf[38] = (Byte)((block & 0xFF00) >> 8);

                        if (count_attempts == 1) _txBuf[40] = startprogtime;
                        else _txBuf[40] = allprogtime;

                        // Clears the payload region before copying. Because WRITE_FRAME_SIZE is
                        // 256, both the offset and the length here are 256.
                        Array.Clear(_txBuf, WRITE_FRAME_SIZE, WRITE_FRAME_SIZE );

                        for (uint byte_count = 0; byte_count < WRITE_FRAME_SIZE; byte_count++)
                        {
                            // Block b sends errorarea bytes b * 256 to b * 256 + 255, the bits
                            // still missing rather than the image. Bytes that already read back
                            // correctly are sent as 0 on later passes.
                            _txBuf[WRITE_FRAME_SIZE + byte_count] = errorarea[block * WRITE_FRAME_SIZE + byte_count];
                        }

                        if (!_sector.WriteSector(_txBuf)) //подозрительное место записи, возможно надо будет записывать только в сектор, содержащий область
                        {
                            //ошибка записи данных в устройство
                            if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                            if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                            ConsoleAPI.WriteLine(">>Device1645RT3: THREAD WRITE SECTOR WriteError", 2);
                            powerOff();
                            _isRunningFlag = false;
                            return;
                        }

                        if (!checkDeviceReplyIsOK())
                        {
                            if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                            ConsoleAPI.WriteLine(">>Device1645RT3: Data Write Reply ERROR", 2);
                            powerOff();
                            _isRunningFlag = false;
                            return;
                        }

                        _cmdCounter++;

                    }
                    else
                    {
                        ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD SOPPED by USER", 2);
                        if (OperationStopEvent != null)
                            OperationStopEvent();
                        powerOff();
                        _isRunningFlag = false;
                        return;
                    }
                }

                // check directive:: shutdown the power supply///

                if (OnlyIntRef)
                {
                    // With OnlyIntRef, power moves to 0xB3 after the pass, and a reply is checked
                    // before the chip is read back.
                    if (!powerOn(0x20, 0x10, UprON, Udd_Ext, Udd_ExtH))
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                    if (!checkDeviceReplyIsOK()) // нужна таже привязка, что и для записи
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                        powerOff();
                        _isRunningFlag = false;
                        return;
                    }
                }

                // обнуляем буфер чтения

                readarea = new byte[MEM_SIZE];

                // initiating reading//

                setCommand(READ_IC_AUTO);
                _txBuf[37] = 0x00;
                _txBuf[37] = 0x00;

                if (!_sector.WriteSector(_txBuf))
                {
                    //ошибка записи данных в устройство
                    if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    ConsoleAPI.WriteLine(">>Device1645RT3: setCommand(READ_IC_AUTO) FAIL.", 2); //DEBUG

                    powerOff();
                    _isRunningFlag = false;
                    return;
                }

                _cmdCounter++;

                // verification reading

                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_READING_START));
                for (uint block = 0; block < FRAMES_NUMBER; block++)
                {
                    if (_isRunningFlag)
                    {
                        if (!checkDeviceReplyIsOK())
                        {
                            if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                            ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD VERIFY READING ERROR", 2);                 //DEBUG 
                            powerOff();
                            _isRunningFlag = false;
                            return;
                        }

                        for (int j = 0; j < READ_FRAME_SIZE; j++)
                        {
                            readarea[block * READ_FRAME_SIZE + j] = _rxBuf[256 + j];
                        }

                        if (WriteICMemEvent != null)
                            WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FRAME, block));
                    }
                    else
                    {
                        ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD loop stopped by user.", 2);                 //DEBUG 
                        if (OperationStopEvent != null)
                            OperationStopEvent();
                        powerOff();
                        _isRunningFlag = false;
                        return;
                    }

                }
                // errors counting //

                uint error_counter2 = 0;
                errMem[] buf2 = new errMem[10];

                // Recomputes errorarea from the fresh read with the same bit test as the pre-read,
                // so the next pass sends only what is still missing. A bit that now reads 1
                // against a 0 in the image stops writing with MEM_WRITE_OVERWRITE.
                for (UInt32 count = 0; count < errorarea.Length; count++)
                {
                    if (_itArray[count] != readarea[count])
                    {
                        // Only the first ten mismatches are kept for the no-match events.
                        if ((error_counter2) < 10) buf2[error_counter2] = new errMem(count, readarea[count], _itArray[count]);
                        error_counter2++;
                    }

                    //сравнение неправильного эксель и транка на пофигизм//

                    Byte _dataeeprom = readarea[count];
                    Byte _dataexcel = _itArray[count];
                    if ((_dataeeprom & (_dataeeprom ^ _dataexcel)) == 0)
                    {
                        errorarea[count] = (Byte)(_dataeeprom ^ _dataexcel);
                    }
                    else
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_OVERWRITE));
                        powerOff();
                        _isRunningFlag = false;
                        return;
                    }

                }
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_ERR_CNTR, error_counter2));

                for (int i = 0; i < 10; i++)
                {

                    if ((buf2[i] != null) && (WriteICMemEvent != null))
                        WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_VERIFY_NO_MATCH, buf2[i]._addr, buf2[i]._fact_byte, buf2[i]._exp_byte));

                }

                // The loop repeats while any errorarea byte is nonzero and count_attempts <
                // attempts. Example with attempts = 3: if the read after pass 2 matches, the loop
                // ends with count_attempts = 2. An attempts value of 0 or less still runs one
                // pass.
                ConsoleAPI.WriteLine("attempts=" + count_attempts + " errs=" + error_counter2, 0);

            } while ((!isNullArray(errorarea, 0x0, errorarea.Length - 1)) && (count_attempts < attempts));

            // Power byte 0x33 = 0x20 | 0x10 | Udd_Ext | Udd_ExtH. Leaving the loop with bits still
            // missing is not caught here; the verifyIsOK calls below report it.
            if (!powerOn(0x20, 0x10, 0, Udd_Ext, Udd_ExtH))
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                _isRunningFlag = false;
                return;
            }
            if (!checkDeviceReplyIsOK())
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                powerOff();
                _isRunningFlag = false;
                return;
            }


            // verifyIsOK must pass on both iterations, and each one runs a full read. Any failure
            // reports MEM_WRITE_FAIL and then MEM_WRITE_FIN_ATTEMPT with the attempt count.
            for (int i = 0; i < 2; i++) //вложенный цикл для проверки состояния ИС в try стиле
            {
                if (!verifyIsOK())
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FIN_ATTEMPT, count_attempts));
                    powerOff();
                    _isRunningFlag = false;
                    return;
                }
            }

            //включаем питание только на чтение
            if (!powerOn(0x20, 0x10, 0, 0x00, 0x00))
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                _isRunningFlag = false;
                return;
            }

            if (!checkDeviceReplyIsOK())
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                powerOff();
                _isRunningFlag = false;
                return;
            }

            // A third full comparison, now at power byte 0x30 set just above.
            if (!verifyIsOK())
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FIN_ATTEMPT, count_attempts));
                powerOff();
                _isRunningFlag = false;
                return;
            }

            // wr_ok is marked only after all three comparisons pass. checkService then returns all
            // for this chip unless wr_fail is also set.
            if (!mark(State.wr_ok))
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                return;
            }

            // count_attempts is an int, so this overload fills _attempts.
            if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_OK, count_attempts));
            powerOff();
            _isRunningFlag = false;
        }

        /// <summary>
        /// A variant of writeICMem with no service-area check, no marks and no read-back. It sends
        /// the whole image on every pass, runs max(attempts, 1) passes and finishes with
        /// MEM_WRITE_FIN_ATTEMPT.
        /// </summary>
        void writeICMemNoVerify(object param)
        { // obsolite

            _isRunningFlag = true;
            ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD START", 0);
            int attempts = ((WriteICMemParam)param).Attempts;
            Byte startprogtime = ((WriteICMemParam)param).StartProgTime;
            Byte allprogtime = ((WriteICMemParam)param).AllProgTime;
            ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD attempts, startprogtime, allprogtime = " + attempts + ", 0x" + startprogtime.ToString("X2") + ", 0x" + allprogtime.ToString("X2"), 1);


            // включение питания и проверка подключения
            if (!powerOn(0x20, 0x10, 0, 0x00, 0x00))
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                _isRunningFlag = false;
                return;
            }


            if (!OnlyIntRef)
            {
                if (!powerOn(0x20, 0x10, UprON, Udd_Ext, 0))
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    _isRunningFlag = false;
                    return;
                }
            }
            else
            {
                if (!powerOn(0x20, 0x10, UprON, 0x00, 0))
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                    _isRunningFlag = false;
                    return;
                }

            }
            if (!checkDeviceReplyIsOK())
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                powerOff();
                _isRunningFlag = false;
                return;
            }
            if (!checkDeviceIdIsOK())
            {
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                powerOff();
                _isRunningFlag = false;
                return;
            }

            // обнуление счетчика попыток
            byte count_attempts = 0;

            // создание временного массива 
            Byte[] data_to_write = new Byte[_itArray.Length];
            // data_to_write stays equal to the image for every pass, unlike errorarea in
            // writeICMem.
            Array.Copy(_itArray, data_to_write, _itArray.Length);

            // main writing loop //

            do
            {
                if (OnlyIntRef)
                {
                    if (!powerOn(0x20, 0x10, UprON, 0x00, Udd_ExtH))
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                        _isRunningFlag = false;
                        return;
                    }
                }
                count_attempts++;                                                                   // + 1 attempt

                // card for programming time
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_CUR_ATTEMPT, (int)count_attempts));

                if (count_attempts == 1)
                {
                    if (!TuneProgramTime(startprogtime))
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                }
                else
                {

                    if (!TuneProgramTime(allprogtime))
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                        _isRunningFlag = false;
                        return;
                    }

                }

                for (uint block = 0; block < (MEM_SIZE / WRITE_FRAME_SIZE); block++) // 1024
                {
                    if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FRAME, block));
                    if (_isRunningFlag)
                    {
                        //Если записится, то записано

                        setCommand(WRITE_IC);

                        _txBuf[37] = (Byte)(block & 0xFF);
                        _txBuf[38] = (Byte)((block & 0xFF00) >> 8);

                        if (count_attempts == 1) _txBuf[40] = startprogtime;
                        else _txBuf[40] = allprogtime;

                        Array.Clear(_txBuf, WRITE_FRAME_SIZE, WRITE_FRAME_SIZE);

                        for (uint byte_count = 0; byte_count < WRITE_FRAME_SIZE; byte_count++)
                        {
                            _txBuf[WRITE_FRAME_SIZE + byte_count] = data_to_write[block * WRITE_FRAME_SIZE + byte_count];
                        }

                        if (!_sector.WriteSector(_txBuf)) //подозрительное место записи, возможно надо будет записывать только в сектор, содержащий область
                        {
                            //ошибка записи данных в устройство
                            if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                            if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                            ConsoleAPI.WriteLine(">>Device1645RT3: THREAD WRITE SECTOR WriteError", 2);
                            powerOff();
                            _isRunningFlag = false;
                            return;
                        }

                        if (!checkDeviceReplyIsOK())
                        {
                            if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                            ConsoleAPI.WriteLine(">>Device1645RT3: Data Write Reply ERROR", 2);
                            powerOff();
                            _isRunningFlag = false;
                            return;
                        }

                        _cmdCounter++;

                    }
                    else
                    {
                        ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD SOPPED by USER", 2);
                        if (OperationStopEvent != null)
                            OperationStopEvent();
                        powerOff();
                        _isRunningFlag = false;
                        return;
                    }
                }
            } while (count_attempts < attempts);

            if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FIN_ATTEMPT, (int)count_attempts));
            powerOff();
            _isRunningFlag = false;
        }

        /*
         * ИНИЦИИРОВАНИЕ ЗАПИСИ
         */
        public void StartICWriting(int attempts, byte startprogtime, byte allprogtime)  // наст.
        {
            // attempts and both programming times are packed into a WriteICMemParam and passed to
            // the thread as its start argument.
            if (!_isRunningFlag)
            {
                _isRunningFlag = true;
                Thread writeIC = _worker = new Thread(writeICMem);
                writeIC.IsBackground = true;
                writeIC.Start(new WriteICMemParam(attempts, startprogtime, allprogtime));
            }
        }

        /// <summary>
        /// Same start pattern as StartICWriting, for the variant without read-back. attempts is a
        /// byte here.
        /// </summary>
        public void StartICWritingNoVerify(byte attempts, byte startprogtime, byte allprogtime)
        {
            if (!_isRunningFlag)
            {
                _isRunningFlag = true;
                Thread writeIC = _worker = new Thread(writeICMemNoVerify);
                writeIC.IsBackground = true;
                writeIC.Start(new WriteICMemParam(attempts, startprogtime, allprogtime));
            }
        }

        /// <summary>
        /// end is inclusive; callers pass Length - 1 to cover the whole array. The scan returns at
        /// the first nonzero byte.
        /// </summary>
        static bool isNullArray(byte[] arr, int start, int end)
        {
            for (int i = start; i <= end; i++)
                if (arr[i] != 0x00)
                {
                    ConsoleAPI.WriteLine(">>Device1645RT3: ARRAY IS NOT EQUAL ZERO!", 0);
                    return false;
                }

            ConsoleAPI.WriteLine(">>Device1645RT3: ARRAY IS EQUAL ZERO!", 0);
            return true;
        }

        // чтение всей ИС и сравнение с записываемыми данными
        bool verifyIsOK()
        {
            // Reads the chip under whatever power the caller set and compares it with _itArray.
            // Every mismatch is reported on its own with a 10 ms pause, so 1000 mismatches add at
            // least 10 seconds. A stop during reading returns false without powering off; a stop
            // during comparison powers off.
            Byte[] readarea = new Byte[MEM_SIZE];

            setCommand(READ_IC_AUTO);

            _txBuf[37] = 0x00;
            _txBuf[38] = 0x00;

            if (!_sector.WriteSector(_txBuf))
            {
                //ошибка записи данных в устройство
                if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                return false;
            }

            _cmdCounter++;

            if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_READING_START));

            for (uint block = 0; block < FRAMES_NUMBER; block++)
            {
                if (_isRunningFlag)
                {
                    if (!checkDeviceReplyIsOK())
                    {
                        if (WriteICMemEvent != null) WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FAIL));
                        ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD VERIFY READING ERROR", 2);
                        return false;
                    }

                    for (int j = 0; j < READ_FRAME_SIZE; j++)
                    {
                        readarea[block * READ_FRAME_SIZE + j] = _rxBuf[256 + j];
                    }

                    if (WriteICMemEvent != null)
                        WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_FRAME, block));
                }
                else
                {
                    ConsoleAPI.WriteLine(">>Device1645RT3: WRITE THREAD loop stopped by user.", 2);
                    if (OperationStopEvent != null)
                        OperationStopEvent();
                    return false;
                }
            }

            bool error_flag = false;

            for (UInt32 count = 0; count < readarea.Length; count++)
            {
                if (_isRunningFlag)
                {
                    // A mismatch does not end the comparison. Every differing byte is reported
                    // before the method returns false.
                    if (readarea[count] != _itArray[count])
                    {
                        if (WriteICMemEvent != null)
                            WriteICMemEvent(new WriteICMemReturnParam(WriteICMemReturnParam.MEM_WRITE_VERIFY_NO_MATCH, count, readarea[count], _itArray[count]));
                        Thread.Sleep(10);
                        error_flag = true;
                    }
                }
                else
                {
                    ConsoleAPI.WriteLine(">>Device1645RT3: THREAD loop stopped by user.", 2);
                    if (OperationStopEvent != null)
                        OperationStopEvent();
                    powerOff();
                    _isRunningFlag = false;
                    return false;
                }
            }

            return !error_flag;
        }

        // признак выполнения операции
        public bool isRunning
        {
            get { return _isRunningFlag; }
        }

        // карточка настройки времени внутреннего программирования
        public bool TuneProgramTime(byte programtime)
        {
            // Reads and checks a reply before sending anything. A failure there returns false with
            // only the code that the check itself raised.
            if (!checkDeviceReplyIsOK())
            {
                return false;
            }

            setCommand(TUNE_PROG_TIME);

            // Byte 41 carries the time. The write loops also put the same value in byte 40 of each
            // frame.
            _txBuf[41] = programtime;

            if (!_sector.WriteSector(_txBuf))
            {
                //ошибка записи данных в устройство
                if (ErrorEvent != null) ErrorEvent(SECT_WRITE_ERR);
                ConsoleAPI.WriteLine(">>Device1645RT3: TUNE PROG TIME FAIL", 2);
                return false;
            }

            if (!checkDeviceReplyIsOK())
            {
                //ошибка при выполнении команды
                if (ErrorEvent != null) ErrorEvent(COMMAND_NOT_DONE);
                return false;
            }

            _cmdCounter++;

            ConsoleAPI.WriteLine(">>Device1645RT3: TUNE PROG TIME OK", 0);

            return true;
        }

        /// <summary>
        /// Which fields are set depends on the constructor. MEM_READ_OK carries _length and _data,
        /// MEM_READ_FRAME carries the frame index in _itteration, and MEM_READ_FAIL carries only
        /// _code. Unset fields keep 0 or null.
        /// </summary>
        public class ReadICMemParam
        {
            public const int MEM_READ_OK = 0;
            public const int MEM_READ_FAIL = 1;
            public const int MEM_READ_FRAME = 2;

            public int _code;
            public int _length;
            public Byte[] _data;
            public int _itteration;

            public ReadICMemParam(int code, int length, ref Byte[] data)
            {
                _code = code;
                _length = length;
                // _data refers to the reader's own array; the ref modifier makes no copy.
                _data = data;
            }

            public ReadICMemParam(int code)
            {
                _code = code;
            }

            public ReadICMemParam(int code, int itteration)
            {
                _code = code;
                _itteration = itteration;
            }
        }

        /// <summary>
        /// MEM_VERIFY_ERR_CNTR fills _errcntr, and MEM_VERIFY_NO_MATCH fills _addr, _fact_byte and
        /// _exp_byte. Other codes carry only _code.
        /// </summary>
        public class VerifyICMemReturnParam
        {
            public const int MEM_VERIFY_READING_START = 1;
            public const int MEM_VERIFY_NO_MATCH = 2;
            public const int MEM_VERIFY_OK = 3;
            public const int MEM_VERIFY_FAIL = 4;
            public const int MEM_VERIFY_ERR_CNTR = 5;
            public const int MEM_VERIFY_OK_ERR = 6;


            public int _code;
            public uint _addr;
            public Byte _exp_byte;
            public Byte _fact_byte;
            public uint _errcntr;

            // конструктор для кодов вывода не ошибки ОПЕРАЦИЙ
            public VerifyICMemReturnParam(int code)
            {
                _code = code;
            }

            // конструктор для вывода счетчика возникших ошибок
            public VerifyICMemReturnParam(int code, uint errcntr)
            {
                _code = code;
                _errcntr = errcntr;
            }

            // конструктор для вывода самих ошибок
            public VerifyICMemReturnParam(int code, uint addr, Byte fact_byte, Byte exp_byte)
            {
                _code = code;
                _addr = addr;
                _exp_byte = exp_byte;
                _fact_byte = fact_byte;
            }
        }

        /// <summary>
        /// Passed as the thread start argument and cast back to this type in the worker.
        /// </summary>
        public class WriteICMemParam
        {
            public int Attempts;
            public Byte StartProgTime;
            public Byte AllProgTime;

            public WriteICMemParam(int attempts, Byte startprogtime, Byte allprogtime)
            {
                Attempts = attempts;
                StartProgTime = startprogtime;
                AllProgTime = allprogtime;
            }
        }

        // класс для управления ошибками верификации 
        class errMem
        {
            /// <summary>
            /// Holds one mismatch. The constructor takes the value read first and the expected
            /// value second, the same order the no-match events use.
            /// </summary>
            public UInt32 _addr;
            public Byte _exp_byte;
            public Byte _fact_byte;

            public errMem(uint addr, Byte fact_byte, Byte exp_byte)
            {
                _addr = addr;
                _exp_byte = exp_byte;
                _fact_byte = fact_byte;
            }
        }

        /// <summary>
        /// The overload chosen by the argument's type decides the field. A uint second argument
        /// goes to _itteration, which holds both frame numbers and MEM_WRITE_ERR_CNTR counts. An
        /// int goes to _attempts for MEM_WRITE_CUR_ATTEMPT, MEM_WRITE_FIN_ATTEMPT and MEM_WRITE_OK.
        /// </summary>
        public class WriteICMemReturnParam
        {
            public const int MEM_WRITE_OK = 0;
            public const int MEM_WRITE_FAIL = 1;
            public const int MEM_WRITE_FRAME = 2;
            public const int MEM_WRITE_FIN_ATTEMPT = 3;
            public const int MEM_WRITE_CUR_ATTEMPT = 4;
            public const int MEM_WRITE_READING_START = 5;
            public const int MEM_WRITE_VERIFY_NO_MATCH = 6;
            public const int MEM_WRITE_OVERWRITE = 7;
            public const int MEM_WRITE_ERR_CNTR = 8;

            public int _code;
            public UInt32 _itteration;
            public int _attempts;

            //поле для дополнительной информации об ошибках верификации
            public UInt32 _addr;
            public Byte _exp_byte;
            public Byte _fact_byte;

            public WriteICMemReturnParam(int code, uint addr, Byte fact_byte, Byte exp_byte)
            {
                _code = code;
                _addr = addr;
                _exp_byte = exp_byte;
                _fact_byte = fact_byte;
            }

            public WriteICMemReturnParam(int code, uint itteration)
            {
                _code = code;
                _itteration = itteration;
            }

            public WriteICMemReturnParam(int code, int attempts)
            {
                _code = code;
                _attempts = attempts;
            }

            public WriteICMemReturnParam(int code)
            {
                _code = code;
            }
        }

    /// <summary>
    /// A ushort, so ++ wraps from 65535 to 0. setCommand copies its low and high bytes into each
    /// request.
    /// </summary>
    private ushort _cmdCounter;                // счетчик команд - для контроля последовательности команд

        #endregion

        #region helper

        private static object locker = new object();      // для синхронизации доступа к портам ввода/вывода

        /// <summary>
        /// Raised on the worker thread when a loop finds _isRunningFlag cleared, just before that
        /// loop powers the chip off.
        /// </summary>
        public event Action OperationStopEvent;

        /// <summary>
        /// Clears the flag and waits 100 ms but does not wait for the worker to end. The worker
        /// stops at its next poll of the flag; DisableDevice waits for it with Join.
        /// </summary>
        public void StopAll()
        {
            if (_isRunningFlag)
            {
                _isRunningFlag = false;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Stops any running operation, waits for its worker to end, then powers the chip off.
        /// </summary>
        public void DisableDevice()
        {
            StopAll();
            Thread.Sleep(100);
            // Join has no timeout, so this blocks until the last started worker returns; joining a
            // thread that has already ended returns at once. powerOff then runs after the worker's
            // own shutdown steps.
            if (_worker != null) _worker.Join();
            powerOff();
        }

        #endregion
    }
}
