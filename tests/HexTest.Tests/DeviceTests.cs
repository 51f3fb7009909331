/*
 * Drives Device1645RT3 end to end through a real Sector and a chip file per test. Connect writes
 * _chip to that file and points HEXTEST_CHIP at it, so chip contents must be set before Connect.
 * Run waits for the device to go idle, starts one operation and blocks until the event that ends
 * it. Results are checked either from those events or by reading the chip file back. Cable fakes
 * losing the programmer by swapping Sector's private handle for IntPtr.Zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using HexTest;
using Ralrono;
using Xunit;
using static HexTest.Device1645RT3;

namespace HexTest.Tests
{
    /// <summary>
    /// Runs Device1645RT3 over a real Sector and the programmer's stand-in (stubs/), each test
    /// with its own chip file: the main array (0x40000 bytes), then the service area.
    /// </summary>
    public class DeviceTests
    {
        const int MEM_SIZE = 0x40000;
        readonly string _chipPath = Path.GetTempFileName();
        /// <summary>
        /// Holds the main array in the first MEM_SIZE bytes, then the service area, viewed in
        /// 256-byte rows; row 42 starts at MEM_SIZE + 42 × 256.
        /// </summary>
        readonly byte[] _chip = new byte[2 * MEM_SIZE];
        Sector _sector;

        Device1645RT3 Connect()
        {
            // Writes the current _chip, so edits made before Connect reach the chip.
            File.WriteAllBytes(_chipPath, _chip);
            Environment.SetEnvironmentVariable("HEXTEST_CHIP", _chipPath);
            _sector = new Sector(MainForm.DEVICE_ID);
            _sector.DeviceDetected += connected => { };
            Assert.True(_sector.DetectDeivceHandle());
            Device1645RT3 device = new Device1645RT3(_sector);
            device.DeviceIDEvent += code => { };
            return device;
        }

        // pulls the programmer's cable out (false) or puts it back (true)
        Action<bool> Cable()
        {
            // Captures the connected handle once, so Cable must be called after Connect; false
            // writes IntPtr.Zero and true restores the captured handle.
            FieldInfo handle = typeof(Sector).GetField("_hDevice", BindingFlags.NonPublic | BindingFlags.Instance);
            object plugged = handle.GetValue(_sector);
            return on => handle.SetValue(_sector, on ? plugged : IntPtr.Zero);
        }

        /// <summary>
        /// Asserts that the image fits, so a test stops here instead of writing a wrong split.
        /// </summary>
        static void Split(Device1645RT3 device, byte[] image, int icnum, int shift)
        {
            device.SetInArray(new List<byte>(image));
            device.SetInterChangeParam(icnum, shift, 0);
            Assert.True(device.DoInterChange());
        }

        // waits for the device to be free, starts an operation and waits for the event that ends it
        static T Run<T>(Device1645RT3 device, Action start, Action<Action<T>> subscribe, Func<T, bool> ends)
        {
            T last = default(T);
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The handler is subscribed before start, so no ending event can be missed. The IsSet
            // guard keeps the first ending event, and last is written before Set, so it is visible
            // after Wait returns.
            subscribe(p => { if (!done.IsSet && ends(p)) { last = p; done.Set(); } });
            // A device still busy from an earlier operation fails the test after 5 s; the
            // operation itself gets 60 s.
            Assert.True(SpinWait.SpinUntil(() => !device.isRunning, 5000), "the device stays busy");
            start();
            Assert.True(done.Wait(60000), "the operation did not end");
            return last;
        }

        static ReadICMemParam Read(Device1645RT3 device)
        {
            // Any code other than a frame ends the read, whether OK or FAIL.
            return Run<ReadICMemParam>(device, device.StartAutoICReading, h => device.ReadICMemEvent += h, p => p._code != ReadICMemParam.MEM_READ_FRAME);
        }

        static List<VerifyICMemReturnParam> Verify(Device1645RT3 device)
        {
            List<VerifyICMemReturnParam> events = new List<VerifyICMemReturnParam>();
            // Wraps the handler so every event is recorded, mismatches included; Run's own return
            // value is not used.
            Run<VerifyICMemReturnParam>(device, device.StartICVerification, h => device.VerifyICMemEvent += p => { events.Add(p); h(p); },
                p => p._code == VerifyICMemReturnParam.MEM_VERIFY_OK || p._code == VerifyICMemReturnParam.MEM_VERIFY_OK_ERR || p._code == VerifyICMemReturnParam.MEM_VERIFY_FAIL);
            return events;
        }

        static int Write(Device1645RT3 device)
        {
            // Uses 3 attempts with times 0x10 and 0x08, and returns only the ending code.
            return Run<WriteICMemReturnParam>(device, () => device.StartICWriting(3, 0x10, 0x08), h => device.WriteICMemEvent += h,
                p => p._code == WriteICMemReturnParam.MEM_WRITE_OK || p._code == WriteICMemReturnParam.MEM_WRITE_FAIL || p._code == WriteICMemReturnParam.MEM_WRITE_OVERWRITE)._code;
        }

        [Fact]
        public void MainWindowFindsTheProgrammerAtStart()
        {
            Connect();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            using (MainForm form = new MainForm())
            {
                // Show raises Load, which runs detection and logs its result into logBox.
                form.Show();
                Assert.Contains("Programmer connected", form.Controls.Find("logBox", true)[0].Text);
                form.Close();
            }
        }

        [Fact]
        public void DetectionFindsOnlyTheProgrammersId()
        {
            Connect();
            // A second Sector with an unknown ID must report exactly one false and stay
            // disconnected.
            Sector other = new Sector("NO SUCH DEVICE");
            List<bool> detected = new List<bool>();
            other.DeviceDetected += detected.Add;

            Assert.False(other.DetectDeivceHandle());
            Assert.Equal(new[] { false }, detected);
            Assert.False(other.IsConnected());

            // every scan closes the handles it does not keep, so scanning goes on finding it
            for (int i = 0; i < 70; i++)
                Assert.True(_sector.DetectDeivceHandle() && !other.DetectDeivceHandle(), "scan " + i);
        }

        [Fact]
        public void ReadsOfTwoShiftsFillOneImage()
        {
            // Fills the main array with the pattern i × 7 + 3; the service area stays 0.
            for (int i = 0; i < MEM_SIZE; i++)
                _chip[i] = (byte)(i * 7 + 3);
            Device1645RT3 device = Connect();

            // With 2 chips and shift 1, chip byte n lands at image 2n + 1 and 2n stays 0; for
            // example, 0x1234 goes to 0x2469.
            device.SetInterChangeParam(2, 1, 0);
            ReadICMemParam first = Read(device);
            Assert.Equal(ReadICMemParam.MEM_READ_OK, first._code);
            Assert.Equal(2 * MEM_SIZE, first._data.Length);
            Assert.Equal(_chip[0x1234], first._data[2 * 0x1234 + 1]);
            Assert.Equal(0, first._data[2 * 0x1234]);

            // The first image is handed back and shift 0 fills the even bytes, so both bytes of
            // each pair now come from the one chip file.
            device.SetUITArray(first._data);
            device.SetInterChangeParam(2, 0, 0);
            ReadICMemParam second = Read(device);
            Assert.Equal(_chip[0x1234], second._data[2 * 0x1234]);
            Assert.Equal(_chip[0x1234], second._data[2 * 0x1234 + 1]);
        }

        [Fact]
        public void WriteProgramsTheImageAndMarksTheServiceArea()
        {
            Device1645RT3 device = Connect();
            byte[] image = new byte[2 * MEM_SIZE];
            for (int i = 0; i < image.Length; i++)
                image[i] = (byte)(i / 3);
            // The chip receives the odd bytes: chip[0x3456] must equal image[0x68AD].
            Split(device, image, 2, 1);

            Assert.Equal(WriteICMemReturnParam.MEM_WRITE_OK, Write(device));
            byte[] chip = File.ReadAllBytes(_chipPath);
            Assert.Equal(image[2 * 0x3456 + 1], chip[0x3456]);
            // After a good write, the service area rows 8 and 59 start with 0xFF and row 42 stays
            // 0.
            Assert.Equal(0xFF, chip[MEM_SIZE + 8 * 256]);
            Assert.Equal(0xFF, chip[MEM_SIZE + 59 * 256]);
            Assert.Equal(0, chip[MEM_SIZE + 42 * 256]);
            Assert.Equal(VerifyICMemReturnParam.MEM_VERIFY_OK, Verify(device).FindLast(p => true)._code);

            // verifying against the other chip's bytes reports where they differ
            Split(device, image, 2, 0);
            List<VerifyICMemReturnParam> events = Verify(device);
            VerifyICMemReturnParam mismatch = events.Find(p => p._code == VerifyICMemReturnParam.MEM_VERIFY_NO_MATCH);
            Assert.Equal(VerifyICMemReturnParam.MEM_VERIFY_OK_ERR, events.FindLast(p => true)._code);
            // The chip holds the odd bytes, read as the fact, while the shift-0 image expects the
            // even bytes.
            Assert.Equal(image[2 * mismatch._addr + 1], mismatch._fact_byte);
            Assert.Equal(image[2 * mismatch._addr], mismatch._exp_byte);
            Assert.Equal(2 * mismatch._addr, device.DecodeUITAddr(mismatch._addr));
        }

        [Fact]
        public void PreVerificationRefusesToClearProgrammedBits()
        {
            // 0x08 has a bit that 0x05 lacks, so pre-verification must refuse; the checks that
            // follow confirm the chip byte and the whole service area are untouched.
            _chip[0x100] = 0x08;
            Device1645RT3 device = Connect();
            byte[] image = new byte[MEM_SIZE];
            image[0x100] = 0x05;
            Split(device, image, 1, 0);
            device.IsPreVerification = true;

            Assert.Equal(WriteICMemReturnParam.MEM_WRITE_OVERWRITE, Write(device));
            byte[] chip = File.ReadAllBytes(_chipPath);
            Assert.Equal(0x08, chip[0x100]);
            Assert.All(new ArraySegment<byte>(chip, MEM_SIZE, MEM_SIZE), b => Assert.Equal(0, b));
        }

        [Fact]
        public void FailMarkOrUnreadableServiceAreaStopsVerification()
        {
            // A 0xFF at the start of row 42 must end verification with IC_MARK_FAIL.
            _chip[MEM_SIZE + 42 * 256] = 0xFF;
            Device1645RT3 device = Connect();
            Split(device, new byte[MEM_SIZE], 1, 0);

            int code = Run<int>(device, device.StartICVerification, h => device.DeviceIDEvent += h, c => c != IC_DETECT_OK);
            Assert.Equal(IC_MARK_FAIL, code);

            // the cable is out while the service area of a blank chip is read
            _chip[MEM_SIZE + 42 * 256] = 0;
            device = Connect();
            Split(device, new byte[MEM_SIZE], 1, 0);
            Action<bool> cable = Cable();
            // The cable is pulled right after a successful detection and restored on the first
            // read event. The expected code is still IC_MARK_FAIL, so an unreadable service area
            // counts as a fail mark.
            device.DeviceIDEvent += c => { if (c == IC_DETECT_OK) cable(false); };
            device.ReadICMemEvent += p => cable(true);
            code = Run<int>(device, device.StartICVerification, h => device.DeviceIDEvent += h, c => c != IC_DETECT_OK);
            Assert.Equal(IC_MARK_FAIL, code);
        }

        [Fact]
        public void WriteThatLosesTheProgrammerPowersTheChipOff()
        {
            Device1645RT3 device = Connect();
            Split(device, new byte[MEM_SIZE], 1, 0);
            Action<bool> cable = Cable();
            // The cable is pulled at write frame 5 and restored on the first error, so the write
            // must end with MEM_WRITE_FAIL.
            device.WriteICMemEvent += p => { if (p._code == WriteICMemReturnParam.MEM_WRITE_FRAME && p._itteration == 5) cable(false); };
            device.ErrorEvent += code => cable(true);
            StringWriter console = new StringWriter();
            TextWriter stdout = Console.Out;
            // Console output is captured to check the log lines the write prints after the error.
            Console.SetOut(console);
            try
            {
                Assert.Equal(WriteICMemReturnParam.MEM_WRITE_FAIL, Write(device));
                Assert.True(SpinWait.SpinUntil(() => !device.isRunning, 5000));
            }
            finally
            {
                Console.SetOut(stdout);
            }
            string log = console.ToString();
            // Only the text after the first "WriteError" counts, so the power-off must be logged
            // after the failure.
            Assert.Contains("powerOFF OK", log.Substring(log.IndexOf("WriteError")));
        }

        [Fact]
        public void WriteWithoutVerificationEndsAndFreesTheDevice()
        {
            Device1645RT3 device = Connect();
            byte[] image = new byte[MEM_SIZE];
            image[0x10] = 0x5A;
            Split(device, image, 1, 0);

            // A write without verification ends at MEM_WRITE_FIN_ATTEMPT, not MEM_WRITE_OK.
            Run<WriteICMemReturnParam>(device, () => device.StartICWritingNoVerify(2, 0x10, 0x08), h => device.WriteICMemEvent += h,
                p => p._code == WriteICMemReturnParam.MEM_WRITE_FIN_ATTEMPT);
            Assert.Equal(0x5A, File.ReadAllBytes(_chipPath)[0x10]);
            Assert.Equal(ReadICMemParam.MEM_READ_OK, Read(device)._code);  // starts only once the device is free
        }

        [Fact]
        public void StopEndsARunningRead()
        {
            Device1645RT3 device = Connect();
            device.SetInterChangeParam(1, 0, 0);
            // StopAll is called at read frame 10, and readEnded records any non-frame read event.
            device.ReadICMemEvent += p => { if (p._code == ReadICMemParam.MEM_READ_FRAME && p._itteration == 10) device.StopAll(); };
            bool readEnded = false;
            device.ReadICMemEvent += p => readEnded |= p._code != ReadICMemParam.MEM_READ_FRAME;

            // The run ends on the first OperationStopEvent.
            Run<int>(device, device.StartAutoICReading, h => device.OperationStopEvent += () => h(0), stop => true);
            Assert.True(SpinWait.SpinUntil(() => !device.isRunning, 5000));
            // A stopped read must free the device without raising its OK or FAIL event.
            Assert.False(readEnded);
        }
    }
}
