/*
 * Connects the window's controls to the programmer over a Sector and a Device1645RT3. The
 * constructor routes every device event through OnUi into the log, the progress bar and the byte
 * view. Opening a HEX file stores a mask of address/value pairs. Split turns that mask into a
 * zero-filled image sized for the chip count, hands it to the device and asks it to split out the
 * selected chip's part. The read, verify and write buttons only start device operations; their
 * results arrive later as events. _image always holds whatever the virtual list shows, either the
 * built image or the last read one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Ralrono;
using WinFormConsole;

namespace HexTest
{
    /// <summary>
    /// The main window: joins the programmer (Sector, Device1645RT3), the HEX files and their
    /// recent list, the image view and the log.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Sector detection looks for this ID; it is internal so the tests can open the same
        /// programmer.
        /// </summary>
        internal const string DEVICE_ID = "HEXTEST 1645RT3 PROGRAMMER";    // the programmer's ID in sector 7
        /// <summary>
        /// Images are sized in multiples of this: 2 chips need 0x80000 bytes.
        /// </summary>
        private const int MEM_SIZE = 0x40000;                               // one chip, in bytes

        /// <summary>
        /// The ErrorEvent handler indexes this map directly, so every error code the device raises
        /// needs an entry here.
        /// </summary>
        private static readonly Dictionary<int, string> _errors = new Dictionary<int, string>
        {
            { Device1645RT3.SECT_WRITE_ERR, "sector write error" },
            { Device1645RT3.SECT_READ_ERR, "sector read error" },
            { Device1645RT3.USB_FAIL_ERR, "the device did not answer" },
            { Device1645RT3.LAST_CMD_PRM_ERR, "wrong parameters of the last command" },
            { Device1645RT3.DATA_TRANSMIT_ERR, "data transmission error" },
            { Device1645RT3.NO_UCC_ERR, "no power supply" },
            { Device1645RT3.COMMAND_NOT_DONE, "command not done" }
        };

        private RichTextBoxLogger _logger;
        private Sector _sector;
        private Device1645RT3 _device;
        private RecentFilesProcessor _recentFiles;
        /// <summary>
        /// Null until a file opens successfully; while it is null, Split only pushes the split
        /// parameters.
        /// </summary>
        private List<MaskByte> _mask;           // the opened HEX file
        private uint _maskMaxAddr;
        /// <summary>
        /// Backing store for the virtual list; it is replaced by ShowImage and never edited in
        /// place.
        /// </summary>
        private byte[] _image;                  // what the view shows
        /// <summary>
        /// Kept so the next read can fill the same buffer, as long as the chip count has not
        /// changed.
        /// </summary>
        private byte[] _readImage;              // the last read image

        public MainForm()
        {
            // Must come first because it creates logBox, which the logger wraps.
            InitializeComponent();
            _logger = new RichTextBoxLogger(logBox);
            ConsoleAPI.WriteLine(">>MainForm: started.", 0);

            // DeviceDetected is subscribed here, before MainForm_Load runs the first detection, so
            // that first result reaches the status bar.
            _sector = new Sector(DEVICE_ID);
            _sector.DeviceDetected += sector_DeviceDetected;
            _device = new Device1645RT3(_sector);
            // The message text comes from _errors, keyed by the raised code.
            _device.ErrorEvent += code => OnUi(() => _logger.TextOut(RichTextBoxLogger.IN, "Error " + code + ": " + _errors[code], RichTextBoxLogger.ERR));
            _device.DeviceIDEvent += code => OnUi(() => device_DeviceIDEvent(code));
            _device.ReadICMemEvent += param => OnUi(() => device_ReadICMemEvent(param));
            _device.VerifyICMemEvent += param => OnUi(() => device_VerifyICMemEvent(param));
            _device.WriteICMemEvent += param => OnUi(() => device_WriteICMemEvent(param));
            _device.OperationStopEvent += () => OnUi(() => _logger.TextOut(RichTextBoxLogger.IN, "Operation stopped.", RichTextBoxLogger.INF));

            // ItemAdded hands over the whole list, so the same FillRecentFiles both seeds the box
            // and refreshes it after each successful open.
            _recentFiles = new RecentFilesProcessor("hex");
            _recentFiles.ItemAdded += FillRecentFiles;
            FillRecentFiles(_recentFiles.GetAllItems());

            // This assignment raises SelectedIndexChanged and so runs Split; with no file open,
            // that only sets the parameters.
            modeBox.SelectedIndex = 0;
            verifyCaseBox.SelectedIndex = 0;
            // Matches the controls' starting values: one chip, shift 0, mode 0.
            _device.SetInterChangeParam(1, 0, 0);
        }

        // the device raises its events on its own worker thread
        private void OnUi(Action action)
        {
            // Queues the call and returns at once, so the device thread never waits for the UI
            // thread.
            BeginInvoke(action);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The outcome arrives through sector_DeviceDetected.
            _sector.DetectDeivceHandle();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            _device.DisableDevice();
        }

        private void detectButton_Click(object sender, EventArgs e)
        {
            _sector.DetectDeivceHandle();
        }

        private void sector_DeviceDetected(bool connected)
        {
            // The status text doubles as the log message, with an OK or ERR style chosen by the
            // result.
            statusLabel.Text = connected ? "Programmer connected" : "Programmer not found";
            _logger.TextOut(RichTextBoxLogger.IN, statusLabel.Text, connected ? RichTextBoxLogger.OK : RichTextBoxLogger.ERR);
        }

        #region files

        private void FillRecentFiles(List<string> items)
        {
            // The box is rebuilt from the full list each time rather than appended to.
            recentBox.Items.Clear();
            recentBox.Items.AddRange(items.ToArray());
        }

        private void openButton_Click(object sender, EventArgs e)
        {
            if (openDialog.ShowDialog(this) == DialogResult.OK)
                OpenHex(openDialog.FileName);
        }

        private void recentBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // SelectionChangeCommitted fires only on a user choice, so refilling the list in
            // FillRecentFiles does not reopen a file.
            if (recentBox.SelectedItem != null)
                OpenHex((string)recentBox.SelectedItem);
        }

        /// <summary>
        /// On a parse exception or an empty mask, the method logs and returns, and the previously
        /// opened file stays in effect.
        /// </summary>
        private void OpenHex(string path)
        {
            HexAdaptor hex = new HexAdaptor(path);
            List<MaskByte> mask;
            try
            {
                mask = hex.ReadMaskFromHex();
            }
            catch (Exception ex)
            {
                _logger.TextOut(RichTextBoxLogger.NO, "Can not open " + path + ": " + ex.Message, RichTextBoxLogger.ERR);
                return;
            }
            if (mask.Count == 0)
            {
                _logger.TextOut(RichTextBoxLogger.NO, "Not an Intel HEX file or no end record: " + path, RichTextBoxLogger.ERR);
                return;
            }
            // State changes only after both checks pass; AddNewItem then fires ItemAdded, which
            // refreshes recentBox.
            _mask = mask;
            _maskMaxAddr = hex.MaskMaxAddr;
            _logger.TextOut(RichTextBoxLogger.NO, "Opened " + path + ": " + mask.Count + " bytes, last address 0x" + _maskMaxAddr.ToString("X"), RichTextBoxLogger.OK);
            _recentFiles.AddNewItem(path);
            Split();
        }

        #endregion

        #region split

        private void chipsBox_ValueChanged(object sender, EventArgs e)
        {
            // Keeps the shift in the range 0 to chips−1; for example, 3 chips allow shifts 0 to 2.
            // Lowering Maximum below the current shift clamps it and fires splitParam_Changed, so
            // Split can run twice here.
            shiftBox.Maximum = chipsBox.Value - 1;
            Split();
        }

        private void splitParam_Changed(object sender, EventArgs e)
        {
            Split();
        }

        // builds the image of the opened file and splits out the chip's part
        private void Split()
        {
            int icnum = (int)chipsBox.Value;
            // Sent on every change, even with no file open, so reads, verifies and writes always
            // use the current controls.
            _device.SetInterChangeParam(icnum, (int)shiftBox.Value, modeBox.SelectedIndex == 1 ? Device1645RT3.INT_ADDR : 0);
            if (_mask == null)
                return;

            // Takes the larger of chips × MEM_SIZE and the last address + 1. With 2 chips and a
            // last address of 0x1FFF this gives 0x80000 bytes; a last address of 0x8FFFF gives
            // 0x90000 bytes, which DoInterChange may reject. Addresses missing from the file stay
            // 0.
            byte[] image = new byte[Math.Max((long)MEM_SIZE * icnum, _maskMaxAddr + 1L)];
            // When an address appears twice in the mask, the later byte wins.
            foreach (MaskByte b in _mask)
                image[b.GetAddr()] = b.GetValue();
            _device.SetInArray(new List<byte>(image));
            // The outcome is only logged; a failed split does not stop the image from being shown.
            if (_device.DoInterChange())
                _logger.TextOut(RichTextBoxLogger.NO, "Split for chip " + shiftBox.Value + " of " + icnum + " done.", RichTextBoxLogger.DONE);
            else
                _logger.TextOut(RichTextBoxLogger.NO, "Split failed: the image (" + image.Length + " bytes) does not fit " + icnum + " chips in this mode.", RichTextBoxLogger.ERR);
            // The view shows the whole built image, not the chip's part.
            ShowImage(image);
        }

        private void ShowImage(byte[] image)
        {
            _image = image;
            // Sets 16 bytes per row, rounded up: 0x40000 bytes give 0x4000 rows, and 17 bytes give
            // 2 rows.
            imageView.VirtualListSize = (image.Length + 15) / 16;
            imageView.Invalidate();
        }

        private void imageView_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            int start = e.ItemIndex * 16;
            // The last row may hold fewer than 16 bytes; BitConverter joins bytes as "AB-CD",
            // which becomes "AB CD".
            string bytes = BitConverter.ToString(_image, start, Math.Min(16, _image.Length - start)).Replace('-', ' ');
            e.Item = new ListViewItem(new[] { start.ToString("X8"), bytes });
        }

        #endregion

        #region device

        private void readButton_Click(object sender, EventArgs e)
        {
            // reading the next chip with another shift fills the same image
            if (_readImage != null && _readImage.Length == MEM_SIZE * _device.GetICNum())
                _device.SetUITArray(_readImage);
            // The result arrives through device_ReadICMemEvent.
            _device.StartAutoICReading();
        }

        private void verifyButton_Click(object sender, EventArgs e)
        {
            // Passes the list position as the case: 0 for RT, 1 for Vcc, 2 for Vcc low.
            _device.VerifyCase = (byte)verifyCaseBox.SelectedIndex;
            _device.StartICVerification();
        }

        private void writeButton_Click(object sender, EventArgs e)
        {
            // Both flags are set before the write starts, so each run takes the checkbox states at
            // click time.
            _device.IsPreVerification = preVerifyBox.Checked;
            _device.OnlyIntRef = intRefBox.Checked;
            // attemptsBox ranges 1 to 255 and both time boxes 0 to 0xFF, so the byte casts never
            // truncate.
            if (noVerifyBox.Checked)
                _device.StartICWritingNoVerify((byte)attemptsBox.Value, (byte)startTimeBox.Value, (byte)laterTimeBox.Value);
            else
                _device.StartICWriting((int)attemptsBox.Value, (byte)startTimeBox.Value, (byte)laterTimeBox.Value);
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            _device.StopAll();
        }

        private void clearButton_Click(object sender, EventArgs e)
        {
            _logger.Clear();
        }

        /// <summary>
        /// addr is a chip address; DecodeUITAddr maps it back into the image. With 2 chips, shift 0
        /// and mode 0, chip 0x1234 maps to image 0x2468.
        /// </summary>
        private void LogMismatch(uint addr, byte fact, byte expected)
        {
            _logger.TextOut(RichTextBoxLogger.IN, "Mismatch at chip 0x" + addr.ToString("X5") + " (image 0x" + _device.DecodeUITAddr(addr).ToString("X") + "): read 0x" + fact.ToString("X2") + ", expected 0x" + expected.ToString("X2"), RichTextBoxLogger.ERR);
        }

        private void device_DeviceIDEvent(int code)
        {
            // Codes other than these four are ignored.
            switch (code)
            {
                case Device1645RT3.IC_DETECT_OK:
                    _logger.TextOut(RichTextBoxLogger.IN, "Chip detected.", RichTextBoxLogger.OK);
                    break;
                case Device1645RT3.IC_DETECT_FAIL:
                    _logger.TextOut(RichTextBoxLogger.IN, "Chip not detected.", RichTextBoxLogger.ERR);
                    break;
                case Device1645RT3.IC_MARK_FAIL:
                    _logger.TextOut(RichTextBoxLogger.IN, "The service area marks the chip as failed.", RichTextBoxLogger.ERR);
                    break;
                case Device1645RT3.IC_MARK_WRITE_ONLY:
                    _logger.TextOut(RichTextBoxLogger.IN, "The service area marks an unfinished write: the chip can only be written.", RichTextBoxLogger.ERR);
                    break;
            }
        }

        private void device_ReadICMemEvent(Device1645RT3.ReadICMemParam param)
        {
            switch (param._code)
            {
                case Device1645RT3.ReadICMemParam.MEM_READ_FRAME:
                    // The frame counter drives the progress bar directly.
                    progressBar.Value = param._itteration;
                    break;
                case Device1645RT3.ReadICMemParam.MEM_READ_OK:
                    // A successful read replaces the view and is kept for the next read of another
                    // shift.
                    _readImage = param._data;
                    ShowImage(_readImage);
                    _logger.TextOut(RichTextBoxLogger.IN, "Read OK: " + param._length + " bytes read, image of " + _readImage.Length + " bytes.", RichTextBoxLogger.DONE);
                    break;
                case Device1645RT3.ReadICMemParam.MEM_READ_FAIL:
                    _logger.TextOut(RichTextBoxLogger.IN, "Read failed.", RichTextBoxLogger.ERR);
                    break;
            }
        }

        private void device_VerifyICMemEvent(Device1645RT3.VerifyICMemReturnParam param)
        {
            switch (param._code)
            {
                case Device1645RT3.VerifyICMemReturnParam.MEM_VERIFY_READING_START:
                    _logger.TextOut(RichTextBoxLogger.IN, "Verification: reading the chip.", RichTextBoxLogger.INF);
                    break;
                case Device1645RT3.VerifyICMemReturnParam.MEM_VERIFY_NO_MATCH:
                    // Each mismatching byte arrives as its own event, so a bad chip can log many
                    // lines.
                    LogMismatch(param._addr, param._fact_byte, param._exp_byte);
                    break;
                case Device1645RT3.VerifyICMemReturnParam.MEM_VERIFY_OK:
                    _logger.TextOut(RichTextBoxLogger.IN, "Verification OK.", RichTextBoxLogger.DONE);
                    break;
                case Device1645RT3.VerifyICMemReturnParam.MEM_VERIFY_FAIL:
                    _logger.TextOut(RichTextBoxLogger.IN, "Verification failed.", RichTextBoxLogger.ERR);
                    break;
                case Device1645RT3.VerifyICMemReturnParam.MEM_VERIFY_ERR_CNTR:
                    _logger.TextOut(RichTextBoxLogger.IN, "Verification: " + param._errcntr + " mismatches.", RichTextBoxLogger.ERR);
                    break;
                case Device1645RT3.VerifyICMemReturnParam.MEM_VERIFY_OK_ERR:
                    _logger.TextOut(RichTextBoxLogger.IN, "Verification finished with mismatches.", RichTextBoxLogger.ERR);
                    break;
            }
        }

        private void device_WriteICMemEvent(Device1645RT3.WriteICMemReturnParam param)
        {
            switch (param._code)
            {
                case Device1645RT3.WriteICMemReturnParam.MEM_WRITE_FRAME:
                    // Cast because this parameter's counter is not an int.
                    progressBar.Value = (int)param._itteration;
                    break;
                case Device1645RT3.WriteICMemReturnParam.MEM_WRITE_CUR_ATTEMPT:
                    _logger.TextOut(RichTextBoxLogger.IN, "Write: attempt " + param._attempts + ".", RichTextBoxLogger.INF);
                    break;
                case Device1645RT3.WriteICMemReturnParam.MEM_WRITE_READING_START:
                    _logger.TextOut(RichTextBoxLogger.IN, "Write: reading the chip.", RichTextBoxLogger.INF);
                    break;
                case Device1645RT3.WriteICMemReturnParam.MEM_WRITE_ERR_CNTR:
                    // On this code, _itteration carries the count of differing bytes rather than a
                    // frame number.
                    _logger.TextOut(RichTextBoxLogger.IN, "Write: " + param._itteration + " bytes differ from the image.", RichTextBoxLogger.INF);
                    break;
                case Device1645RT3.WriteICMemReturnParam.MEM_WRITE_VERIFY_NO_MATCH:
                    LogMismatch(param._addr, param._fact_byte, param._exp_byte);
                    break;
                case Device1645RT3.WriteICMemReturnParam.MEM_WRITE_OVERWRITE:
                    _logger.TextOut(RichTextBoxLogger.IN, "Write refused: the chip holds bits that the image lacks.", RichTextBoxLogger.ERR);
                    break;
                case Device1645RT3.WriteICMemReturnParam.MEM_WRITE_FIN_ATTEMPT:
                    _logger.TextOut(RichTextBoxLogger.IN, "Write finished after " + param._attempts + " attempts.", RichTextBoxLogger.INF);
                    break;
                case Device1645RT3.WriteICMemReturnParam.MEM_WRITE_OK:
                    _logger.TextOut(RichTextBoxLogger.IN, "Write OK after " + param._attempts + " attempts.", RichTextBoxLogger.DONE);
                    break;
                case Device1645RT3.WriteICMemReturnParam.MEM_WRITE_FAIL:
                    _logger.TextOut(RichTextBoxLogger.IN, "Write failed.", RichTextBoxLogger.ERR);
                    break;
            }
        }

        #endregion
    }
}
