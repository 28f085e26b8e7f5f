/*
 * Holds the TotalVolume view settings; calling the constructor with any argument gives the
 * defaults, Edges placement and FillVolume 25000.
 */
using System;

namespace TaldaNix.Workspace.TotalVolume {
    internal struct TotalVolumeSettings {
        // Положение вьюшки
        public ViewItemLocation Location;
        // Заполнять окно объемами
        public int FillVolume;

        public TotalVolumeSettings(Object initialize) {
            Location = ViewItemLocation.Edges;
            FillVolume = 25000;
        }
    }
}
