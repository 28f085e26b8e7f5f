/*
 * Holds on/off flags for legend items in two groups: eleven top items, and the hours, minutes and
 * seconds bottom items. TopCount and BottomCount track how many flags are switched on in each
 * group. Starting from the default, where all flags are false and both counts are zero, every
 * setter adjusts its count only when the value really changes. The counts therefore stay right as
 * long as flags are changed through the properties. As a struct it is copied on assignment, so
 * changes must be made on the stored variable.
 */
namespace TaldaNix.Workspace.ClusterSet {
  struct LegendSettings {

    bool volume, ticks, bought, sold, boughtPct, soldPct,
        delta, deltaPct, avgVolume, range, oidelta;
    bool hours, minutes, seconds;


    public int TopCount    { get; private set; }
    void UpdateTop(bool value) {
      // value is the new flag state: switching a flag on adds one and switching it off subtracts
      // one. With Volume and Delta on, TopCount is 2, and turning Volume off leaves 1.
      TopCount += value ? 1 : -1;
    }
    public int BottomCount { get; private set; }
    void UpdateBottom(bool value) {
      BottomCount += value ? 1 : -1;
    }


    public bool Volume   {
      get { return volume; }
      // The assignment stores the new value and passes it to UpdateTop in one expression.
      set { if (volume != value) UpdateTop(volume = value); }
    }
    public bool Ticks    {
      get { return ticks; }
      set { if (ticks != value) UpdateTop(ticks = value); }
    }
    public bool Bought   {
      get { return bought; }
      set { if (bought != value) UpdateTop(bought = value); }
    }
    public bool Sold     {
      get { return sold; }
      set { if (sold != value) UpdateTop(sold = value); }
    }
    public bool BoughtPct   {
      get { return boughtPct; }
      set { if (boughtPct != value) UpdateTop(boughtPct = value); }
    }
    public bool SoldPct     {
      get { return soldPct; }
      set { if (soldPct != value) UpdateTop(soldPct = value); }
    }
    public bool Delta    {
      get { return delta; }
      set { if (delta != value) UpdateTop(delta = value); }
    }
    public bool DeltaPct  {
      get { return deltaPct; }
      set { if (deltaPct != value) UpdateTop(deltaPct = value); }
    }
    public bool AvgVolume    {
      get { return avgVolume; }
      set { if (avgVolume != value) UpdateTop(avgVolume = value); }
    }
    public bool Range    {
      get { return range; }
      set { if (range != value) UpdateTop(range = value); }
    }
    public bool OIChange {
      get { return oidelta; }
      set { if (oidelta != value) UpdateTop(oidelta = value); }
    }
    public bool Hours    {
      get { return hours; }
      set { if (hours != value) UpdateBottom(hours = value); }
    }
    public bool Minutes  {
      get { return minutes; }
      set { if (minutes != value) UpdateBottom(minutes = value); }
    }
    public bool Seconds  {
      get { return seconds; }
      set { if (seconds != value) UpdateBottom(seconds = value); }
    }

    public int BackOpacityDelta;

  }
}
