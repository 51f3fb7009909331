using System;

namespace WinFormConsole
{
    /// <summary>
    /// Writes program messages to the console (standard output), coloured by level: 0 = OK,
    /// 1 = information, 2 = error.
    /// </summary>
    public static class ConsoleAPI
    {
        private static readonly ConsoleColor[] _colors = { ConsoleColor.Green, ConsoleColor.Gray, ConsoleColor.Red };
        private static object locker = new object();

        public static void WriteLine(string text)
        {
            WriteLine(text, 1);
        }

        public static void WriteLine(string text, int level)
        {
            lock (locker)
            {
                Console.ForegroundColor = _colors[level];
                Console.WriteLine(text);
                Console.ResetColor();
            }
        }
    }
}
