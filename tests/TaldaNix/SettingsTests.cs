/*
 * Checks the settings Serializer together with Finisher. A SampleSettings object is finished,
 * changed, saved as XML with version 5 and loaded back. Members are then removed from the XML so
 * it stands for an older file. Loading that file keeps field initializers for the missing members,
 * and Finisher then fills the fields that carry init-value attributes. A load with version 4 must
 * fail.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TaldaNix.Serialization;
using TaldaNix.TradeLog;
using TaldaNix.Workspace.Trading;
using Xunit;

namespace Tests.TaldaNix
{
    /// <summary>
    /// A settings object of the program's make: defaults by field initializers and by init-value
    /// attributes (the program's own schemes hold WPF brushes and fonts, which Mono cannot load).
    /// </summary>
    [FinishInit]
    internal sealed class SampleSettings
    {
        /// <summary>
        /// Plain initializers also hold when the member is missing from a file.
        /// </summary>
        public int Depth = 20;
        public string Name = "Окно";
        /// <summary>
        /// Finisher sets Spread to this value; the tests see it do so on a null field.
        /// </summary>
        [SimpleInitValue("·")] public string Spread;
        /// <summary>
        /// Finisher creates the object here, and the TradeLog it makes has SingleTradeTimeout 4000.
        /// </summary>
        [ObjectInitValue] public TradeLogSettings TradeLog;
        public EmulatorSettings Emulator = new EmulatorSettings(null);
        public SamplePart Part;
        public SamplePart[] Parts = new SamplePart[0];
    }

    [FinishInit]
    internal struct SamplePart
    {
        [SimpleInitValue("x")] public string Text;
        /// <summary>
        /// Finisher gives Ticks an array of length 3.
        /// </summary>
        [ObjectInitValue(3)] public int[] Ticks;
        public double Ratio;
    }

    public class SettingsTests
    {
        /// <summary>
        /// Saves with version 5, so Load must be given 5 to read the result.
        /// </summary>
        static string Save(object settings)
        {
            var sw = new StringWriter();
            using (var w = XmlWriter.Create(sw))
                Serializer.Save(w, settings.GetType(), 5, settings);
            return sw.ToString();
        }

        static object Load(string xml, int version)
        {
            using (var r = XmlReader.Create(new StringReader(xml)))
                return Serializer.Load(r, typeof(SampleSettings), version);
        }

        [Fact]
        public void SettingsLoadBackAndFinisherFillsWhatTheFileLacks()
        {
            var s = new SampleSettings();
            // A new object has Spread and TradeLog still null until Finisher runs.
            Finisher.FinishInitialization(typeof(SampleSettings), s);
            Assert.Equal("·", s.Spread);
            Assert.Equal(4000, s.TradeLog.SingleTradeTimeout);
            Assert.Equal("x", s.Part.Text);
            Assert.Equal(3, s.Part.Ticks.Length);

            s.Depth = 35;
            s.TradeLog.SingleTradeTimeout = 1234;
            s.TradeLog.ColumnWidths[0] = 80.5;
            s.Emulator.PosLimit = 7;
            s.Part.Ratio = 0.25;
            s.Parts = new[] { new SamplePart { Ratio = 1.5 } };
            string xml = Save(s);

            var loaded = (SampleSettings)Load(xml, 5);
            Assert.Equal(35, loaded.Depth);
            Assert.Equal(1234, loaded.TradeLog.SingleTradeTimeout);
            Assert.Equal(80.5, loaded.TradeLog.ColumnWidths[0]);
            Assert.Equal(7, loaded.Emulator.PosLimit);
            Assert.Equal(0.25, loaded.Part.Ratio);
            // Ticks comes back as the three zeros that Finisher put there before the save.
            Assert.Equal(new[] { 0, 0, 0 }, loaded.Part.Ticks);
            // A null field is written as a null node and read back as null, until finishing.
            Assert.Null(loaded.Parts[0].Text);
            Finisher.FinishInitialization(typeof(SampleSettings), loaded);
            Assert.Equal("x", loaded.Parts[0].Text);
            Assert.Equal(1.5, loaded.Parts[0].Ratio);

            // An older file without some members: initializers stay, init values fill the rest.
            var doc = XDocument.Parse(xml);
            foreach (string name in new[] { "Name", "Spread", "TradeLog", "Part" })
                doc.Root.Element(name).Remove();
            // TradeLog is null after loading, because neither the file nor an initializer sets it.
            var old = (SampleSettings)Load(doc.ToString(), 5);
            Assert.Null(old.TradeLog);
            Finisher.FinishInitialization(typeof(SampleSettings), old);
            Assert.Equal(35, old.Depth);
            // Name was removed from the file, so the initializer value stays.
            Assert.Equal("Окно", old.Name);
            Assert.Equal("·", old.Spread);
            Assert.Equal(4000, old.TradeLog.SingleTradeTimeout);
            Assert.Equal("x", old.Part.Text);
            Assert.Equal(3, old.Part.Ticks.Length);

            // A file of another version is not read.
            Assert.Throws<FormatException>(() => Load(xml, 4));
        }
    }
}
