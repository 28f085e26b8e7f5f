/*
 * Holds the settings of one cluster set, with defaults for layout, legend and cell fill. Clone
 * copies every field and gives the copy its own array of cloned CellText items; Dublicate does the
 * same under a new Id and name.
 */
using System;

using TaldaNix.Serialization;
using TaldaNix.Types;
using TaldaNix.View.Clusters;

namespace TaldaNix.Workspace.ClusterSet {
    [FinishInit]
    internal sealed class ClusterSetSettings {
        public Quid Id;
        public string Name;
        public ClusterBase ClusterBase;
        public CellText[] CellTexts;
        public int ClusterSize = 600;
        public int MaxCount = 12;
        public bool ShowGrid = true;
        public bool ShowBack = true;
        public LegendSettings Legend = new LegendSettings {
            Volume = true, Hours = true, Minutes = true, Seconds = true,
            BackOpacityDelta = 10000
        };
        public CellFill CellFill = CellFill.Double;
        public int CellFillVolume1 = 1000;
        public int CellFillVolume2 = 1500;
        public bool CellFillAutoVolume;
        public int CellFillOpacity = 500;
        public double ClusterWidth = 58.0;
        public double ElementWidth = 178.0;

        public ClusterSetSettings() { }

        /// <summary>
        /// Creates a new set with a fresh Id; the parameterless constructor leaves Id, Name and
        /// CellTexts unset.
        /// </summary>
        public ClusterSetSettings(string name, params CellText[] cellTexts) {
            Id = Quid.Create();
            Name = name;
            CellTexts = cellTexts;
        }

        public ClusterSetSettings Clone() {
            // MemberwiseClone shares any other reference-typed field with the source; CellTexts
            // and each of its elements must be non-null here.
            ClusterSetSettings s = (ClusterSetSettings) MemberwiseClone();
            s.CellTexts = new CellText[CellTexts.Length];
            for (int i = 0; i < s.CellTexts.Length; i++)
                s.CellTexts[i] = CellTexts[i].Clone();
            return s;
        }

        public ClusterSetSettings Dublicate(string name) {
            ClusterSetSettings s = Clone();
            s.Id = Quid.Create();
            s.Name = name;
            return s;
        }
    }
}
