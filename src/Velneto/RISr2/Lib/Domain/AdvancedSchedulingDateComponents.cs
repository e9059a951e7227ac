namespace Velneto.RISr2.Lib.Domain
{
    /// <summary>
    /// Indexes into a weekday's DateTime[] of the advanced scheduling settings.
    /// </summary>
    public enum AdvancedSchedulingDateComponents
    {
        DateAndTime_StartDateAndTime = 0,
        DateAndTime_EndDateAndTime = 1
    }
}
