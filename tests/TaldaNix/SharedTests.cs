/*
 * Tests two shared utilities. IniFile must parse server sections: text before any section goes
 * under "", a repeated section merges into the first, and a repeated key keeps every value. Saving
 * must keep comments while writing the merged sections and new values. MemLog must keep only its
 * last records within capacity, merge consecutive repeats into one record, and write out a full
 * ring.
 */
using System.IO;
using TaldaNix.Log;
using TaldaNix.Shared;
using Xunit;

namespace Tests.TaldaNix
{
    public class SharedTests
    {
        [Fact]
        public void IniFileReadsServerSectionsAsConnectorsDo()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] {
                "; servers", "[Main]", "Address = 10.0.0.1", "Port=3900", "[Demo]", "Address=127.0.0.1",
                "Port=3901", "Port=3902", "[Main]", "Lib=txmlconnector.dll" });
            var ini = new IniFile();
            ini.Load(path);
            // The comment line before any header belongs to the unnamed section "", and the second
            // Main header adds no new section.
            Assert.Equal(new[] { "", "Main", "Demo" }, ini.Sections);
            // The key is trimmed, the value is kept as written.
            Assert.Equal(new[] { " 10.0.0.1" }, ini["Main", "Address"]);
            Assert.Equal(new[] { "txmlconnector.dll" }, ini["Main", "Lib"]);
            // A key repeated in one section returns every value, in order.
            Assert.Equal(new[] { "3901", "3902" }, ini["Demo", "Port"]);
            // A missing key and a missing section both give null, not an empty array.
            Assert.Null(ini["Demo", "Lib"]);
            Assert.Null(ini["Other", "Port"]);

            ini["Demo", "Port"] = new[] { "4000" };
            ini["New", "Address"] = new[] { "localhost" };
            ini.Save(path);
            // Saving folds the second Main into the first, so Lib follows Port. The comment line
            // survives, the Demo ports become the single new value, and the new section is
            // appended last.
            Assert.Equal(new[] { "; servers", "[Main]", "Address = 10.0.0.1", "Port=3900",
                "Lib=txmlconnector.dll", "[Demo]", "Address=127.0.0.1", "Port=4000", "[New]",
                "Address=localhost" }, File.ReadAllLines(path));
            File.Delete(path);
        }

        [Fact]
        public void MemLogKeepsItsLastRecordsAndMergesRepeats()
        {
            var log = new MemLog("test", 3);
            foreach (string s in new[] { "a", "b", "b", "c", "d", "e" })
                log.Put(s);
            // Six puts are six events. The repeated b merges, leaving five records, of which the
            // capacity of 3 keeps c, d and e.
            Assert.Equal(6, log.EventCount);
            Assert.Equal(5, log.RecordCount);
            string[] lines = log.GetText("HH").Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            // The text has one more line than the three kept records, and the records end it in
            // order.
            Assert.Equal(4, lines.Length);
            Assert.EndsWith("c", lines[1].TrimEnd());
            Assert.EndsWith("d", lines[2].TrimEnd());
            Assert.EndsWith("e", lines[3].TrimEnd());

            var log2 = new MemLog("test", 4);
            log2.Put("x"); log2.Put("x"); log2.Put("y");
            using (var ms = new MemoryStream())
            {
                var w = new StreamWriter(ms);
                // Three puts with a repeat are written as two records. The merged one shows its
                // count of 2.
                Assert.Equal(2, log2.Write(w, "HH", 0, 0));
                w.Flush();
                string text = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                Assert.Contains("x  ©2", text);
                Assert.Contains("y", text);
            }

            // A save that finds a whole ring of new records writes every one of them.
            var log3 = new MemLog("test", 2);
            log3.Put("p"); log3.Put("q");
            using (var ms = new MemoryStream())
            {
                var w = new StreamWriter(ms);
                // Two puts fill a ring of capacity 2, and the save writes both records.
                Assert.Equal(2, log3.Write(w, "HH", 0, 0));
                w.Flush();
                string text = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                Assert.Contains("p", text);
                Assert.Contains("q", text);
            }
        }
    }
}
