/*
 * Keeps the last depth distinct messages in a ring buffer. A message equal to the one just put
 * only raises the repeat count of that record. GetText renders a header and all kept records,
 * oldest first. Write streams just the records added since the count a caller got from its
 * previous Write, and reports how many were overwritten. Put and both readers lock the records
 * array, but EventCount is raised outside the lock.
 */
using System;
using System.IO;
using System.Text;

namespace TaldaNix.Log {
    internal sealed class MemLog {
        private sealed class Record {
            public readonly DateTime DateTime;
            public int Repeats { get; private set; }
            public readonly string Text;

            public Record(string text) {
                DateTime = DateTime.UtcNow;
                Text = text;
            }
            public void Repeat() { Repeats++; }
        } // class Record

        private readonly string name;
        private readonly DateTime started;
        /// <summary>
        /// Ring storage. index is the slot written next, which is the oldest record once the ring
        /// has wrapped.
        /// </summary>
        private readonly Record[] records;
        private readonly int maxIndex;
        private Record last;
        private int index;

        public int RecordCount { get; private set; }
        public int EventCount { get; private set; }

        public MemLog(string name, int depth) {
            if(depth < 1) depth = 1; // not max for using last record
            records = new Record[depth];
            maxIndex = depth - 1;
            // This is a starting record that is never stored in the ring. Its time becomes the
            // log's start time.
            last = new Record(String.Empty);
            this.name = name;
            started = last.DateTime;
        }

        public void Put(string text) {
            EventCount++;
            lock(records) {
                // Only the latest record is compared. For example, A, A, B, A gives three records:
                // A shown twice, then B, then A.
                if(text == last.Text) last.Repeat();
                else {
                    last = new Record(text);
                    records[index] = last;
                    // Example with depth 3: records r1 to r4 leave the slots holding r4, r2, r3
                    // with index 1, which points at the oldest.
                    if(index < maxIndex) index++;
                    else index = 0;
                    RecordCount++;
                }
            }
        }
        // sb.Append is much better performance then sb.AppendFormat
        private void AppendRecord(StringBuilder sb, string dateTimeFormat,
            Record r) {

            sb.AppendLine();
            sb.Append(r.DateTime.ToLocalTime().ToString(dateTimeFormat));
            sb.Append("  ");
            sb.Append(r.Text);
            if(r.Repeats > 0) {
                sb.Append("  ©");
                // Repeats counts only the extra occurrences, so a message seen 3 times has Repeats
                // 2 and prints 3.
                sb.Append(r.Repeats + 1);
            }
        }
        public string GetText(string dateTimeFormat) {
            string timeStamp = started.ToLocalTime().ToString(dateTimeFormat);
            var sb = new StringBuilder((maxIndex + 2) * (timeStamp.Length + 60));
            sb.Append(timeStamp);
            sb.Append("  ");
            sb.Append(name);
            sb.Append(". Всего событий: ");
            if(EventCount > 0) {
                lock(records) {
                    sb.AppendLine(EventCount.ToString());
                    // Until the ring has wrapped, the records sit in slots 0 to RecordCount-1 in
                    // order. After that, the oldest is at index.
                    if(RecordCount <= records.Length)
                        for(int i = 0; i < RecordCount; i++)
                            AppendRecord(sb, dateTimeFormat, records[i]);
                    else {
                        for(int i = index; i <= maxIndex; i++)
                            AppendRecord(sb, dateTimeFormat, records[i]);
                        for(int i = 0; i < index; i++)
                            AppendRecord(sb, dateTimeFormat, records[i]);
                    }
                }
            } else sb.Append("0");
            return sb.ToString();
        }
        private void WriteRecord(StreamWriter sw, string dateTimeFormat,
            Record r) {
            sw.Write(r.DateTime.ToLocalTime().ToString(dateTimeFormat));
            sw.Write("  ");
            if(r.Repeats > 0) {
                sw.Write(r.Text);
                sw.Write("  ©");
                sw.WriteLine(r.Repeats + 1);
            } else
                sw.WriteLine(r.Text);
        }
        public int Write(StreamWriter sw, string dateTimeFormat,
            int start, int skip) {

            // start is the record count the caller already wrote, and skip leaves out that many
            // newest records. Example: depth 3, 8 records, index 2, start 6, skip 0. Then start
            // becomes -2 and then 0, and end is 2. Slots 0 and 1 hold r7 and r8, and 8 is
            // returned.
            lock(records) {
                int min = -records.Length;
                start -= RecordCount; // from beginning
                if(start < min) {
                    // min is negative
                    sw.WriteLine();
                    sw.Write(new string(' ', dateTimeFormat.Length + 2));
                    sw.Write("Потеряно записей: ");
                    // Example: depth 3, start 0, 8 records. start becomes -8, so 5 records are
                    // reported lost and start is raised to -3.
                    sw.WriteLine(min - start);
                    sw.WriteLine();
                    start = min; // because this records are lost
                }
                // to circle records
                bool whole = start + skip == min; // the full ring, so start equals end
                start += index;
                if(start < 0) start -= min;
                // записать
                int end = index - skip; // to circle records
                if(end < 0) end -= min;
                // An equal start and end means nothing new unless the whole ring is due, in which
                // case the wrapping branch writes all slots.
                if(start < end || (start == end && !whole))
                    for(int i = start; i < end; i++)
                        WriteRecord(sw, dateTimeFormat, records[i]);
                else {
                    for(int i = start; i <= maxIndex; i++)
                        WriteRecord(sw, dateTimeFormat, records[i]);
                    for(int i = 0; i < end; i++)
                        WriteRecord(sw, dateTimeFormat, records[i]);
                }

                // Excludes skipped records, so the next call with this value writes them.
                return RecordCount - skip;
            }
        }
    } // class MemLog
} // namespace TaldaNix.Log
