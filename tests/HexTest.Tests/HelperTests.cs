/*
 * Unit tests for four helpers of the hex-programming tool: the Intel HEX reader, the recent-files
 * list, the device's interchange split of an image across chips, and the coloured rich-text
 * logger. Each test builds its own input, then checks results through public members. The
 * interchange test also reads the device's private split buffer through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using HexTest;
using Ralrono;
using Xunit;

// The device stand-in is one device and the recent-files list works in the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HexTest.Tests
{
    public class HelperTests
    {
        [Fact]
        public void HexFileGivesBytesAtAbsoluteAddresses()
        {
            string path = Path.GetTempFileName();
            // The type 04 record sets the upper address to 0x0001, so the data record at offset
            // 0x0010 lands at 0x10010 to 0x10012. The last record ends the file.
            File.WriteAllLines(path, new[] { ":020000040001F9", ":0300100011223387", ":00000001FF" });
            HexAdaptor hex = new HexAdaptor(path);
            List<MaskByte> mask = hex.ReadMaskFromHex();

            Assert.Equal(new uint[] { 0x10010, 0x10011, 0x10012 }, mask.ConvertAll(b => b.GetAddr()));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33 }, mask.ConvertAll(b => b.GetValue()));
            Assert.Equal(0x10012u, hex.MaskMaxAddr);

            // a file that may not be written to is read all the same
            Process.Start("chattr", "+i " + path).WaitForExit();
            try
            {
                Assert.Equal(3, new HexAdaptor(path).ReadMaskFromHex().Count);
            }
            finally
            {
                Process.Start("chattr", "-i " + path).WaitForExit();
            }

            // Without the end-of-file record the reader returns no bytes, even though the data
            // record is valid.
            File.WriteAllLines(path, new[] { ":0300100011223387" });
            Assert.Empty(new HexAdaptor(path).ReadMaskFromHex());
        }

        [Fact]
        public void RecentFilesKeepEightMostRecentFirstAndReadThemBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The list is stored relative to the current directory, so a fresh directory keeps
            // runs apart.
            Directory.SetCurrentDirectory(dir);
            RecentFilesProcessor recent = new RecentFilesProcessor("hex");
            int added = 0;
            recent.ItemAdded += list => added++;

            for (int i = 0; i < 9; i++)
                recent.AddNewItem("file" + i);
            // Re-adding file3 moves it to the front. file0 has already been pushed out by the
            // ninth name. The empty name is ignored and raises no event, so there are 11 calls but
            // only 10 ItemAdded events.
            recent.AddNewItem("file3");
            recent.AddNewItem("");

            List<string> expected = new List<string> { "file3", "file8", "file7", "file6", "file5", "file4", "file2", "file1" };
            Assert.Equal(expected, recent.GetAllItems());
            Assert.Equal(10, added);
            // A second processor reads the same saved list back from disk.
            Assert.Equal(expected, new RecentFilesProcessor("hex").GetAllItems());
        }

        [Fact]
        public void InterChangeTakesTheChipsBytes()
        {
            Device1645RT3 device = new Device1645RT3(new Sector(MainForm.DEVICE_ID));
            byte[] image = new byte[0x80000];
            for (int i = 0; i < image.Length; i++)
                image[i] = (byte)(i * 7);
            device.SetInArray(new List<byte>(image));

            // mode 0: chip 1 of 2 takes the odd bytes; the image must be exactly 2 chips long
            device.SetInterChangeParam(2, 1, 0);
            Assert.True(device.DoInterChange());
            // Split index 5 of the odd-byte chip is image byte 2×5+1 = 11. DecodeUITAddr maps it
            // back.
            Assert.Equal(image[11], Split(device)[5]);
            Assert.Equal(11u, device.DecodeUITAddr(5));
            device.SetInterChangeParam(3, 1, 0);
            Assert.False(device.DoInterChange());

            // INT_ADDR 16-32: chip 1 of 2 takes the second 16-bit word of each 4 bytes
            device.SetInterChangeParam(2, 1, Device1645RT3.INT_ADDR);
            Assert.True(device.DoInterChange());
            // As asserted, the low bytes of chip 1's words sit from 0, and the high bytes sit from
            // 0x20000. Word 3 is image bytes 14 and 15.
            Assert.Equal(image[14], Split(device)[3]);
            Assert.Equal(image[15], Split(device)[0x20003]);
            Assert.Equal(15u, device.DecodeUITAddr(0x20003));

            // INT_ADDR takes icnum whole chip images as well
            device.SetInArray(new List<byte>(new byte[0x40000]));
            Assert.False(device.DoInterChange());
        }

        static byte[] Split(Device1645RT3 device)
        {
            // This reads the private split buffer that DoInterChange fills.
            return (byte[])typeof(Device1645RT3).GetField("_itArray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
        }

        [Fact]
        public void LoggerWritesPrefixInStatusColourAndClears()
        {
            RichTextBox box = new RichTextBox();
            RichTextBoxLogger logger = new RichTextBoxLogger(box);
            logger.TextOut(RichTextBoxLogger.IN, "first", RichTextBoxLogger.OK);
            logger.TextOut(RichTextBoxLogger.OUT, "second", RichTextBoxLogger.ERR);

            string[] lines = box.Text.Split('\n');
            Assert.StartsWith("<< [", lines[0]);
            Assert.EndsWith("] first", lines[0]);
            Assert.StartsWith(">> [", lines[1]);
            box.Select(box.Text.IndexOf("second"), 6);
            // The ERR status colours the message red.
            Assert.Equal(Color.Red.ToArgb(), box.SelectionColor.ToArgb());

            logger.Clear();
            Assert.Equal("", box.Text);
        }
    }
}
