/*
 * Holds a value and the distinct CCell objects attached to it. Set replaces the value, asks each
 * previously attached cell to refresh, and keeps only the new cell. AddCell attaches further
 * cells, ignoring duplicates and doubling the array when full, so capacity grows 2, 4, 8.
 */
using System;
using TaldaNix.View.Clusters;

namespace TaldaNix.View.Clusters.Internals {
	internal sealed class Extremum {
		private const int arrayBaseSize = 2;
		
		public uint Value { get; private set; }
		
		private int cellCount;
		
		private CCell[] cells = new CCell[arrayBaseSize];
		
		public void Set(uint value, CCell cell) {
			Value = value;
			if (cellCount > 0) {
				cells[0].EnqueueRefresh();
				for (int i = 1; i < cellCount; i++) {
					cells[i].EnqueueRefresh();
					cells[i] = null;	// для сборщика мусора
				}
			}
			// Slot 0 is overwritten, so only slots from 1 were cleared above.
			cells[0] = cell;
			cellCount = 1;
		}
		
		public void AddCell(CCell cell) {
			for (int i = 0; i < cellCount; i++)
				if (cells[i] == cell)
					return;
			
			if (cellCount == cells.Length)
				Array.Resize<CCell>(ref cells, cells.Length * arrayBaseSize);
			cells[cellCount++] = cell;
		}
	}
}
