using System;
using System.Collections.Generic;
using System.Linq;
using Velneto.RISr2.Configuration;
namespace SchedulingDataModel.DataModel
{
    internal class Schedule
    {
        #region Members
        private List<Schedule_Item> ScheduleArray;
        #endregion

        #region Private Methods
        private void AddTimeAppoiment(DateTime Start, DateTime End)
        { }
        private DateTime FindAndBookTimeForAppointment(DateTime Start, int Duration)
        {
            DateTime AptDate = DateTime.Now;
            return AptDate;
        }

        private DateTime FindTimeForAppointment(DateTime Start, int Duration)
        {
            DateTime AptDate = DateTime.Now;
            return AptDate;
        }

        private List<DateTime> FindTimesForAppoinments(DateTime Start, int Duration, int NumberOfOptions)
        {
            List<DateTime> AppototmentTimes = new List<DateTime>();
            return AppototmentTimes;
        }

        private List<DateTime> FindTimesAndBoodForAppoinments(DateTime Start, int Duration, int NumberOfOptions)
        {
            List<DateTime> AppototmentTimes = new List<DateTime>();
            return AppototmentTimes;
        }
        #endregion
    }

    /// <summary>
    /// Appointment slot produced by a search. It carries the procedure, series and resource keys
    /// alongside the time span inherited from Schedule_Item.
    /// </summary>
    public class ScheduleAptItem : Schedule_Item, ICloneable
    {
        #region Csts & Dstr

        /// <summary>
        /// A Dummy constructor which defaults the seriesKey, sequenceID and spsID to -1
        /// </summary>
        /// <param name="inStartTime"></param>
        /// <param name="inEndTime"></param>
        /// <param name="inDesc"></param>
        /// <param name="inSPS_Code_Key"></param>
        /// <param name="inModality"></param>
        /// <param name="Bookings"></param>
        public ScheduleAptItem(DateTime inStartTime, DateTime inEndTime, string inDesc, decimal inSPS_Code_Key, decimal inModality, int Bookings)
            : this(inStartTime, inEndTime, inDesc, inSPS_Code_Key, inModality, Bookings, decimal.MinusOne, decimal.MinusOne, decimal.MinusOne, new List<decimal>())
        {
        }

        /// <summary>
        /// Duration-based form of the dummy constructor. Series, sequence and SPS keys default to
        /// -1, and ValidResources defaults to a new empty list.
        /// </summary>
        public ScheduleAptItem(DateTime inStartTime, int Duration, string inDesc, decimal inSPS_Code_Key, decimal inModality, int Bookings)
            : this(inStartTime, Duration, inDesc, inSPS_Code_Key, inModality, Bookings, decimal.MinusOne, decimal.MinusOne, decimal.MinusOne, new List<decimal>())
        {
        }

        public ScheduleAptItem(DateTime inStartTime, DateTime inEndTime, string inDesc, decimal inSPS_Code_Key, decimal inModality, int Bookings, decimal seriesKey, decimal sequenceID, decimal spsID, List<decimal> validResources)
            : base(inStartTime, inEndTime, inModality)
        {
            SPS_ID = spsID;
            Series_Key = seriesKey;
            Description = inDesc;
            SPS_Code_Key = inSPS_Code_Key;
            AmountOfBookingsInTimeSlot = Bookings;
            Sequence_ID = sequenceID;
            ValidResources = validResources;
        }

        public ScheduleAptItem(DateTime inStartTime, int Duration, string inDesc, decimal inSPS_Code_Key, decimal inModality, int Bookings, decimal seriesKey, decimal sequenceID, decimal spsID, List<decimal> validResources)
            : base(inStartTime, Duration, inModality)
        {
            SPS_ID = spsID;
            Series_Key = seriesKey;
            Description = inDesc;
            SPS_Code_Key = inSPS_Code_Key;
            AmountOfBookingsInTimeSlot = Bookings;
            Sequence_ID = sequenceID;
            ValidResources = validResources;
        }
        #endregion

        #region Public Props

        public List<decimal> ValidResources { get; set; }
        public Dictionary<decimal, decimal> SelectedResourceAllocation { get; set; }

        public Dictionary<decimal, decimal> SelectedResourcesPriorities { get; set; }

        public string Description { get; set; }

        public decimal AmountOfBookingsInTimeSlot { get; set; }

        public decimal SPS_Code_Key { get; set; }

        public decimal Series_Key { get; set; }

        public decimal Sequence_ID { get; set; }

        public decimal SPS_ID { get; set; }

        public override string ToString()
        {
            return StartTime.ToString() + ", " + Duration.ToString() + ", " + SPS_Code_Key.ToString() + ", " + Modality.ToString();
        }
        #endregion

        #region ICloneable Members

        /// <summary>
        /// The clone shares the same ValidResources list instance, so changes to that list show in
        /// both. SelectedResourceAllocation and SelectedResourcesPriorities are not carried over.
        /// </summary>
        public object Clone()
        {
            // AmountOfBookingsInTimeSlot is cast to int here, so any fractional part is dropped.
            return new ScheduleAptItem(this.StartTime, this.EndTime, this.Description, SPS_Code_Key, Modality, (int)this.AmountOfBookingsInTimeSlot, Series_Key, Sequence_ID, SPS_ID, this.ValidResources);
        }

        #endregion
    }

    /// <summary>
    /// Represents a band in the availability list in the signature. 
    /// </summary>
    public class ScheduleAvailibiltyIndicator : Schedule_Item
    {
        /// <summary>
        /// Compared against the allowed indicator list in SearchInIndicators. A band whose value is
        /// not allowed breaks a run of bands.
        /// </summary>
        public int Availibility_Indicator { get; set; }
        public override string ToString()
        {
            return Availibility_Indicator.ToString() + 
                    " (" + StartTime.ToString() + "-" + EndTime.ToString() + ")";
        }
    }

    public class Schedule_Item
    {
        public Schedule_Item() { }
        public Schedule_Item(DateTime inStartTime, DateTime inEndTime, decimal inModality)
        {
            StartTime = inStartTime;
            EndTime = inEndTime;
            Modality = inModality;
        }

        public Schedule_Item(DateTime inStartTime, int Duration, decimal inModality)
        {
            StartTime = inStartTime;
            // Duration is in minutes, so 09:00 with 45 gives an EndTime of 09:45.
            EndTime = inStartTime.AddMinutes(Duration);
            Modality = inModality;
        }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public decimal Modality { get; set; }

        /// <summary>
        /// Length in minutes. It is fractional when the span is not a whole number of minutes, and
        /// negative when EndTime is before StartTime.
        /// </summary>
        public double Duration
        {
            get
            {
                TimeSpan durationTS = new TimeSpan(EndTime.Ticks - StartTime.Ticks);
                return durationTS.TotalMinutes;
            }
        }
    }

    /// <summary>
    /// Contains all of the necessary methods &amp; logic required to do a proper indicator search.
    /// </summary>
    public static class SearchHelper
    {
        /// <summary>
        /// Returns how many minutes the start must move so the slot no longer overlaps a minute
        /// whose booking count has reached AllowedOverbookings. Returns 0 when every minute of the
        /// slot is below that limit. NumOfBookings receives the highest count inside the slot.
        /// Example: Duration 4, counts from the start 0,0,2,2,2,0 and AllowedOverbookings 2 give 5,
        /// which lands the new start on the first free minute after the blocked run.
        /// </summary>
        public static int CheckInSignature(byte[] Signature, DateTime SignatureStartDate, DateTime SearchStateDate,
            int Duration, int AllowedOverbookings, out int NumOfBookings)
        {

            int amountOfMinutes = 0;
            NumOfBookings = 0;
            // Indices are minutes from midnight of SignatureStartDate's day, not from
            // SignatureStartDate itself. The int cast below drops any seconds.
            double startTime4BitIndex = ConvertTimeTo4BitIndex(SearchStateDate, SignatureStartDate);
            double endTime4BitIndex = ConvertTimeTo4BitIndex(SearchStateDate.AddMinutes(Duration), SignatureStartDate);
            // Both ends must fall inside the array or ArgumentException is thrown. The end index is
            // exclusive, so a slot may end exactly at Signature.Length.
            if ((startTime4BitIndex >= 0) && (startTime4BitIndex < Signature.Length) &&
                (endTime4BitIndex >= 0) && (endTime4BitIndex <= Signature.Length))
            {
                int i = (int)startTime4BitIndex;
                int amountOfMinutesBeforeValidation = 0;
                // Past the slot end, the walk continues only while a blocked run that began inside
                // the slot is still going, so the result clears the whole run. It stops at the end
                // of the array.
                while (i < endTime4BitIndex || ((amountOfMinutes > 0) && (i < Signature.Length) && (Signature[i] >= AllowedOverbookings)))
                {
                    // Only minutes inside the slot count toward NumOfBookings.
                    if ((i < endTime4BitIndex) && (Signature[i] >= NumOfBookings))
                        NumOfBookings = Signature[i];
                    if (Signature[i] >= AllowedOverbookings)
                    {
                        // Free minutes are added to the shift only when a blocked minute follows
                        // them. Free minutes after the last blocked one are not counted.
                        if (amountOfMinutesBeforeValidation > 0)
                        {
                            amountOfMinutes += amountOfMinutesBeforeValidation;
                            amountOfMinutesBeforeValidation = 0;
                        }
                        amountOfMinutes++;
                    }
                    else
                        amountOfMinutesBeforeValidation++;
                    i++;
                }

            }
            else
                throw new ArgumentException("Startdate or duration don't exist in signature");

            return amountOfMinutes;
        }

        /// <summary>
        /// Converts the Datetime that is given to time in minutes. according to that that time should stand in the signature
        /// OPTIMIZED
        /// </summary>
        /// <param name="Datetime">A specific time</param>
        /// <returns>The converted time in minutes</returns>
        private static double ConvertTimeTo4BitIndex(DateTime Datetime, DateTime SignatureStartDate)
        {
            // Measured from the date part, so a signature is always laid out from midnight.
            return Datetime.Subtract(SignatureStartDate.Date).TotalMinutes;
        }

        /// <summary>
        /// Search for a possible apointment in a indicator list.
        /// If a match is found the search is stoped.
        /// If no match is found the function returns min datetime(default)
        /// </summary>
        /// <param name="availabilityList"></param>
        /// <param name="AllowedIndicators"></param>
        /// <param name="StartDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="Duration"></param>
        /// <returns></returns>
        public static DateTime SearchInIndicators(List<ScheduleAvailibiltyIndicator> availabilityList,
            List<int> AllowedIndicators, DateTime StartDate, DateTime EndDate, ref int Duration, bool FullStudyInValidColor,
            bool isSameModality, DateTime prevEndTime, int currentPreparationTime, int minimumStudyDuration, ref int prevPreparationTime)
        {
            // Entry values are kept so each duration update starts from them, not from a value
            // already changed by an earlier band in this call.
            int origDuration = Duration;
            int origPreparationTime = prevPreparationTime;

            double DurationPool = -1;
            DateTime startTime = DateTime.MinValue;
            bool updateDuration = false;
            // Bands are expected in ascending start order. The break on a band starting after
            // EndDate relies on it.
            foreach (ScheduleAvailibiltyIndicator bandIter in availabilityList)
            {
                // A band that ends at or before StartDate, or whose indicator is not allowed,
                // resets the run so a study cannot span across it.
                if (((bandIter.StartTime.CompareTo(StartDate) < 0) && (bandIter.EndTime.CompareTo(StartDate) <= 0)) ||
                    !AllowedIndicators.Contains(bandIter.Availibility_Indicator))
                {
                    startTime = DateTime.MinValue;
                    DurationPool = -1;
                    continue;
                }
                if (bandIter.StartTime.CompareTo(EndDate) > 0)//this availibility is after our date range so we are no longer interested
                    break;
                else
                {
                    //if the current band is before the search start date, we calcuate based on the search start time
                    if (bandIter.StartTime.CompareTo(StartDate) > 0)
                    {
                        if (DurationPool == -1)
                        {
                            //if this one of the first bands that we are "entering", in other words,
                            //its the 1st band and no band that is before this one
                            //we check if its the same modality and is in fact
                            //immediate to the previous study in the series
                            updateDuration = isSameModality && (bandIter.StartTime == prevEndTime);
                            UpdateDurationAndPreparationTime(ref Duration, ref prevPreparationTime, origDuration, currentPreparationTime, origPreparationTime, minimumStudyDuration, updateDuration);
                            startTime = bandIter.StartTime;
                        }
                    }
                    else
                    {
                        //in successive searches sometimes we don't want to ignore the reservation time 
                        if (DurationPool == -1)
                        {
                            startTime = StartDate;
                            //in successive searches of the same study, we do ignore the reservation time
                            updateDuration = isSameModality && (StartDate == prevEndTime);
                            UpdateDurationAndPreparationTime(ref Duration, ref prevPreparationTime, origDuration, currentPreparationTime, origPreparationTime, minimumStudyDuration, updateDuration);
                        }
                    }
                    // Minutes the study, from the run's start, spills past this band's end. 60
                    // minutes from 09:00 in a band ending 10:00 gives 0 and fits, while 61 minutes
                    // gives 1 and spills over.
                    TimeSpan diff = new TimeSpan(startTime.AddMinutes(Duration).Ticks - bandIter.EndTime.Ticks);
                    // With FullStudyInValidColor off, only the start has to fall in an allowed
                    // band, and the run's start is returned at once.
                    if (!FullStudyInValidColor)
                        diff = TimeSpan.FromMinutes(-1);
                    // DurationPool holds the minutes that still spill past this band, 0 when the
                    // study ends in it. A spill is carried into the next band while it is allowed.
                    DurationPool = Math.Max(diff.TotalMinutes, 0);
                    // The returned time is the start of the run, not the band where it completed.
                    if (DurationPool == 0)
                        return startTime;
                }


            }

            // Nothing fitted. Duration and prevPreparationTime still hold the values from the last
            // band examined.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Sets the study duration and the preparation time handed to the next study. When
        /// updateDuration is true, the study directly follows one of the same modality, so the
        /// shorter of the two preparation times is taken off. Example: origDuration 30,
        /// currentPreparationTime 10 and origPreparationTime 5 give duration 25 and
        /// prevPreparationTime 10. Duration never drops below minimumStudyDuration.
        /// </summary>
        public static void UpdateDurationAndPreparationTime(ref int duration, ref int prevPreparationTime, int origDuration, int currentPreparationTime, int origPreparationTime, int minimumStudyDuration, bool updateDuration)
        {
            if (updateDuration)
            {
                duration = origDuration - Math.Min(currentPreparationTime, origPreparationTime);

                if (duration < minimumStudyDuration)
                {
                    duration = minimumStudyDuration;
                }
                prevPreparationTime = Math.Max(Math.Min(origDuration, currentPreparationTime), origPreparationTime);
            }
            else
            {
                duration = origDuration;
                if (duration < minimumStudyDuration)
                {
                    duration = minimumStudyDuration;
                }
                // The handed-on preparation time is capped by the study length: duration 20 with
                // preparation 25 hands on 20.
                prevPreparationTime = Math.Min(duration, currentPreparationTime);
            }
        }

        /// <summary>
        /// Reads the string as two-digit decimal numbers and packs two per byte, the first into the
        /// high nibble; a trailing odd character is ignored. The 720 bytes expand to 1440
        /// per-minute entries through Convert8BitTo4BitByteArray. More than 2880 characters runs
        /// past the array. Numbers above 15 do not fit a nibble, so their high bits are lost or
        /// carry into the other value.
        /// </summary>
        public static byte[] ConvertStringToSignature(string p)
        {
            byte[] Sig = new byte[720];
            for (int i = 0; i < (p.Length / 2); ++i)
            {
                byte Num = byte.Parse(p.Substring(i * 2, 2));

                if ((i % 2) == 0)
                    Num = (byte)(Num << 4);
                Sig[i / 2] += Num;
            }
            return Sig;
        }


        /// <summary>
        /// Fisher–Yates shuffle in place. Lists with fewer than two items are left unchanged.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {

            Random rng = new Random();

            int n = list.Count;

            while (n > 1)
            {

                n--;

                int k = rng.Next(n + 1);

                T value = list[k];

                list[k] = list[n];

                list[n] = value;

            }

        }
    }
}
