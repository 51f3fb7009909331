/*
 * Appends timestamped log lines to a RichTextBox, colouring each line by status and prefixing it
 * by direction, then scrolls the box to the end.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Ralrono
{
    public class RichTextBoxLogger
    {
        private RichTextBox _logWindow;
        /// <summary>
        /// Status codes passed to TextOut, selecting blue, red, black or green text respectively.
        /// </summary>
        public const int OK = 0;
        public const int ERR = 1;
        public const int INF = 2;
        public const int DONE = 3;

        /// <summary>
        /// Direction codes passed to TextOut, selecting the &lt;&lt;, &gt;&gt; or single-space
        /// prefix.
        /// </summary>
        public const int IN = 0;
        public const int OUT = 1;
        public const int NO = 2;

        public RichTextBoxLogger(RichTextBox window)
        {
            _logWindow = window;
        }

        public void TextOut(int direction, String msg, int status)
        {

            // Calls made after the control is disposed are ignored.
            if (!_logWindow.IsDisposed)
            {

                // The colour is set before appending so the new text takes it; an unknown status
                // keeps whatever colour was set last.
                switch (status)
                {
                    case OK:
                        _logWindow.SelectionColor = Color.Blue;
                        break;
                    case ERR:
                        _logWindow.SelectionColor = Color.Red;
                        break;
                    case INF:
                        _logWindow.SelectionColor = Color.Black;
                        break;
                    case DONE:
                        _logWindow.SelectionColor = Color.Green;
                        break;
                    default:
                        break;
                }

                String str = "";
                switch (direction)
                {
                    case IN:
                        str = "<<";
                        break;
                    case OUT:
                        str = ">>";
                        break;
                    case NO:
                        str = " ";
                        break;
                    default:
                        { }
                        break;
                }
                // Example: direction OUT with message ready gives '>> [time] ready'; an unknown
                // direction leaves the prefix empty.
                _logWindow.AppendText(str + " [" + (DateTime.Now).ToLongTimeString() + "] " + msg + "\n");
                _logWindow.SelectionStart = _logWindow.TextLength; //Set the current caret position at the end

                _logWindow.ScrollToCaret(); //Now scroll it automatically
            }
        }

        public void Clear()
        {
            _logWindow.Clear();
        }
    }
}
