/*
 * Maintains a most-recent-first list of at most eight strings, stored one per line in
 * files\<name>.srv under the current directory. The constructor loads an existing file or creates
 * an empty one. AddNewItem moves or inserts an entry at the front, evicts the oldest when full,
 * rewrites the whole file and then raises ItemAdded with the updated list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WinFormConsole;

namespace Ralrono
{
    class RecentFilesProcessor
    {
        /// <summary>
        /// Cap applied by AddNewItem; lines loaded from disk are not trimmed to it, so a longer
        /// file keeps its extra entries.
        /// </summary>
        private const int LIST_LENGTH = 8;


        private List<string> _stringList;
        private string path;

        public RecentFilesProcessor(string file)
        {

            _stringList = new List<String>();

            // Created relative to the current directory, which is the same folder the absolute
            // path below points into.
            if (!Directory.Exists("files"))
                Directory.CreateDirectory("files");

            path = Directory.GetCurrentDirectory() + "\\files\\" + file + ".srv";
            if (File.Exists(path))//если файл уже есть, то берем оттуда список хексов
            {
                ConsoleAPI.WriteLine(">>RecentFilesProcessor: file " + path + " exists.");
                StreamReader sr = new StreamReader(path);
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    _stringList.Add(line);
                    ConsoleAPI.WriteLine(">>RecentFilesProcessor: Item " + line + " added.");
                }
                sr.Close();
            }
            else //файл неожиданно отсутствует
            {
                ConsoleAPI.WriteLine(">>RecentFilesProcessor: file " + path + " does not exist.");
                try
                {
                    // Creates an empty list file; a failure here is only logged, and the list
                    // stays empty.
                    new StreamWriter(new FileStream(path, FileMode.Create)).Close();
                }
                catch (IOException)
                {
                    ConsoleAPI.WriteLine(">>RecentFilesProcessor: file openning error!", 2);
                }

            }
        }

        //добавляет элемент в стринг лист при этом список не может иметь более 8 элементов

        public event Action<List<String>> ItemAdded;

        public void AddNewItem(string item)
        {

            ConsoleAPI.WriteLine(">>RecentFilesProcessor: adding new item " + item);
            if (item == "")
            {
                ConsoleAPI.WriteLine(">>RecentFilesProcessor: can not add an empty item.", 2);
                return;
            }

            int idx;
            // Example: with [a, b, c], adding b gives [b, a, c]; an existing entry is moved, never
            // duplicated.
            if ((idx = _stringList.IndexOf(item)) != -1) //такой захекс уже есть в списке, перенесем его в начало
            {
                ConsoleAPI.WriteLine(">>RecentFilesProcessor: item matching added " + item);
                _stringList.RemoveAt(idx);
                _stringList.Insert(0, item);
            }
            else if (_stringList.Count >= LIST_LENGTH) //список переполнен
            {
                // Example: with eight entries, adding x drops the eighth and gives x followed by
                // the first seven.
                ConsoleAPI.WriteLine(">>RecentFilesProcessor: items over maxitem deleted last, added " + item);
                _stringList.RemoveAt(_stringList.Count - 1);
                _stringList.Insert(0, item);
            }
            else
            {
                ConsoleAPI.WriteLine(">>RecentFilesProcessor: added " + item);
                _stringList.Insert(0, item);
            }

            //записать в текущий файл новый список со вновь добавленным элементом





            StreamWriter sw = new StreamWriter(new FileStream(path, FileMode.Create));
            // The FileMode.Create stream above truncates the file, so the file mirrors the current
            // list in order.
            foreach (string str in _stringList)
            {
                sw.WriteLine(str);
            }
            sw.Close();
            // Invoked without a null check, so ItemAdded needs a subscriber before the first
            // successful add.
            ItemAdded(_stringList);
        }

        /// <summary>
        /// Returns the live list rather than a copy, so a caller's changes appear in the next save.
        /// </summary>
        public List<String> GetAllItems()
        {
            return _stringList;
        }
    }
}
