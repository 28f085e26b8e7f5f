/*
 * Loads an INI file into memory as a linked list of sections, each section a linked list of its
 * raw text lines, so Save writes back comments, blank lines and unparsed text in order. Each
 * section also maps key names to Record lists that pair a value with the line node holding it. The
 * indexer reads values from those records and replaces them by editing the nodes in place. Lines
 * before the first header belong to an unnamed section registered under String.Empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TaldaNix.Shared {
    // Класс для работы с INI-файлами
    public sealed class IniFile {
        // Структура элемента списка ключей
        private struct Record {
            /// <summary>
            /// Node lets the setter remove the exact line a value came from and insert next to it.
            /// Value is the text after the first '=', untrimmed.
            /// </summary>
            public readonly LinkedListNode<string> Node;
            public readonly string Value;
            public Record(LinkedListNode<string> node, string value) {
                Node = node;
                Value = value;
            }
        }

        // Класс раздела
        private sealed class Section : LinkedList<string> {
            /// <summary>
            /// A key maps to a list because it may appear several times in a section; each
            /// occurrence adds one Record in file order.
            /// </summary>
            public readonly Dictionary<string, List<Record>> Keys =
                new Dictionary<string, List<Record>>();
        }

        // Содержимое: последовательность разделов и записей в разделах
        private LinkedList<Section> data =
            new LinkedList<Section>();
        // Разделы по именам
        private Dictionary<string, Section> sectionsByName =
            new Dictionary<string, Section>();

        // Загружает файл в память
        public void Load(string fpath) {
            // Clearing both collections makes a second Load replace earlier content and any
            // unsaved edits rather than merge with them.
            data.Clear();
            sectionsByName.Clear();
            // Содержимое верхнего безымянного раздела
            Section section = new Section();
            data.AddLast(section);
            sectionsByName.Add(String.Empty, section);
            // Load and Save both use Encoding.Default, so the file is read and written in the same
            // encoding.
            using (StreamReader rd = new StreamReader(fpath, Encoding.Default)) {
                while (!rd.EndOfStream) {
                    string line = rd.ReadLine();
                    // Выясняем тип строки
                    int j = 0;
                    for (; j < line.Length && Char.IsWhiteSpace(line, j); ++j);
                    // j stops at the first non-whitespace character, or at line.Length for a blank
                    // line. For example, '  ; x' gives j = 2 and is kept as a comment.
                    if (j >= line.Length || line[j] == ';') {
                        // Пустая строка или комментарий - просто сохраняем
                        section.AddLast(line);
                        continue;
                    }
                    int i;
                    // A header needs a ']' after the '[', and text after ']' is ignored. '[]'
                    // gives the empty name and so reuses the top section, while '[abc' without ']'
                    // falls through to key parsing.
                    if (line[j] == '[' && (i = line.IndexOf(']', j)) > j) {
                        // Заголовок раздела
                        string name = line.Substring(j + 1, i - j - 1);
                        // A repeated header switches back to the existing section and its own line
                        // is dropped, so the following lines are stored under the first
                        // occurrence.
                        if (sectionsByName.TryGetValue(name, out section))
                            continue;
                        section = new Section();
                        // The header is the section's first node, so any key line in a named
                        // section has a previous node for the setter to insert after.
                        section.AddFirst(line);
                        data.AddLast(section);
                        sectionsByName.Add(name, section);
                        continue;
                    }
                    // Запись параметра
                    if ((i = line.IndexOf('=', j)) >= j) {
                        int k = i - 1;
                        // k walks back over spaces before '=': 'a b = 1' gives key 'a b' and value
                        // ' 1'.
                        for (; k > j && Char.IsWhiteSpace(line, k); --k);
                        string key = line.Substring(j, k - j + 1);
                        List<Record> list;
                        if (!section.Keys.TryGetValue(key, out list)) {
                            list = new List<Record>();
                            section.Keys.Add(key, list);
                        }
                        // AddLast returns the new node, so the Record points at the stored line
                        // itself.
                        list.Add(new Record(section.AddLast(line),
                            line.Remove(0, i + 1)));
                        continue;
                    }
                    // Прочая ерунда - просто сохраняем
                    section.AddLast(line);
                }
            }
        }

        // Сохраняет файл из памяти
        public void Save(string fpath) {
            // Lines are written exactly as held, header first in each section, so lines that
            // followed a repeated header come out under its first occurrence.
            using (StreamWriter wr = new StreamWriter(fpath, false, Encoding.Default)) {
                foreach (Section section in data)
                    foreach (string line in section)
                        wr.WriteLine(line);
            }
        }

        // Возвращает true, если указанный раздел существует
        public Boolean SectionExist(string name) {
            return sectionsByName.ContainsKey(name);
        }

        // Возвращает список всех разделов
        public ICollection<string> Sections {
            // The collection is a live view of the dictionary keys: it includes the empty
            // top-section name, and its order is not tied to the file order.
            get { return sectionsByName.Keys; }
        }

        // Возвращает список значений по разделу и ключу или
        // заменяет его, если он существует. Если раздел не существует,
        // то создает его (и ключ), даже если список значений пуст
        public IList<string> this[string section, string key] {
            get {
                Section sect;
                List<Record> rec;
                if (sectionsByName.TryGetValue(section, out sect)
                        && sect.Keys.TryGetValue(key, out rec)) {
                    // Values are copied into a new array, so changing the returned list does not
                    // touch the stored lines.
                    string[] array = new string[rec.Count];
                    for (int i = 0; i < array.Length; ++i)
                        array[i] = rec[i].Value;
                    return array;
                }
                // Null means the section or key is missing; a key set to an empty list returns an
                // empty array instead.
                return null;
            }
            // value must not be null, since every path reads value.Count. Each value is written as
            // 'key=value' with no spaces added.
            set {
                Section sect;
                List<Record> rec;
                LinkedListNode<string> node;
                if (sectionsByName.TryGetValue(section, out sect)) {
                    if (sect.Keys.TryGetValue(key, out rec)) {
                        // Удаляем старые значения ключа, если они существуют,
                        // вставляя новые после строки, предшествующей первому
                        if (rec.Count > 0 && (node = rec[0].Node.Previous) != null) {
                            for (int i = 0; i < rec.Count; ++i)
                                sect.Remove(rec[i].Node);
                            rec.Clear();
                            rec.Capacity = value.Count;
                            for (int i = 0; i < value.Count; ++i)
                                rec.Add(new Record(node = sect.AddAfter(node,
                                    key + "=" + value[i]), value[i]));
                            return;
                        }
                        // Reached when the key has no records or its first line opens the section,
                        // as can happen in the top section. The old lines are removed and the new
                        // ones appended at the section's end.
                        for (int i = 0; i < rec.Count; ++i)
                            sect.Remove(rec[i].Node);
                        rec.Clear();
                    }
                    else {
                        rec = new List<Record>(value.Count);
                        sect.Keys.Add(key, rec);
                    }
                }
                else {
                    // The new section is appended after all others, so Save writes it at the end
                    // of the file.
                    sect = new Section();
                    // В первой строке новой секции просто запишем ее имя
                    sect.AddFirst("[" + section + "]");
                    data.AddLast(sect);
                    sectionsByName.Add(section, sect);
                    rec = new List<Record>(value.Count);
                    sect.Keys.Add(key, rec);
                }
                // Добавляем новые значения
                for (int i = 0; i < value.Count; ++i)
                    rec.Add(new Record(sect.AddLast(
                        key + "=" + value[i]), value[i]));
            }
        }
    }
}
