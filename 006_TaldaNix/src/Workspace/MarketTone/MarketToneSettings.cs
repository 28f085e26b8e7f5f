/*
 * Holds the market tone view settings; the constructor sets the defaults: no sources, the Edges
 * location and a meter height of 100.
 */
using TaldaNix.Serialization;

namespace TaldaNix.Workspace.MarketTone
{
[FinishInit]
struct MarketToneSettings
	{
		public ToneSource[] Sources;

		public ViewItemLocation Location;

		public double MeterHeight;


		public MarketToneSettings (object initialize)
			{
			Sources = null;
			Location = ViewItemLocation.Edges;
			MeterHeight = 100;
			}

		}
	}
