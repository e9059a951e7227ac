/*
 * Builds a small clinic week and a configuration, then runs the full search in several modes and
 * the two batch searches, printing each proposal on one line. The modes are earliest time,
 * consecutive or not, same facility, modality and staff priorities, staff requirements, weekday
 * windows, and a series. Week, Settings, SettingsByName, StaffFor and Search are public so the
 * tests reuse the same data and calls. Each search call builds a fresh ClinicFullSearch over the
 * shared Clinic.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Scheduling.DataModel.SearchDM;
using SchedulingDataModel.DataModel;
using Velneto.RISr2.Configuration;

namespace Example
{
    /// <summary>
    /// Runs each kind of search over one small week and prints what it proposes.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Day zero of the example week; every time used here and in the tests is an offset from
        /// it.
        /// </summary>
        public static readonly DateTime Monday = new DateTime(2027, 1, 4);
        /// <summary>
        /// Head and Chest are study codes; Patient is the patient key passed to every full search.
        /// </summary>
        public const decimal Head = 10, Chest = 20, Patient = 7;
        /// <summary>
        /// Only open bands are allowed for booking.
        /// </summary>
        public static readonly List<int> AllowedIndicators = new List<int> { Clinic.OpenIndicator };

        /// <summary>
        /// Settings as strings; tests copy this map to change one value before building a
        /// configuration.
        /// </summary>
        public static Dictionary<string, string> SettingsByName()
        {
            // SearchMaxResults 3 overrides the full search's fallback of 10, and
            // CalendarSearchInterval 15 is copied into each full search's CalendarSearchInterval.
            return new Dictionary<string, string>
            {
                { "MinimumStudyDuration", "5" }, { "StudyDurationPercentModifier", "0" }, { "WeekendIntValues", "0,6" },
                { "CalendarIncrementBarInterval", "15" }, { "CalendarSearchInterval", "15" }, { "KeepSPSOrderInSearch", "false" },
                { "AllowedBookingTimeSpanGap", "0" }, { "DefAvailIndKey", "1" }, { "FullStudyinValidColor", "true" }, { "SearchMaxResults", "3" }
            };
        }

        public static SystemConfiguration Settings()
        {
            return new SystemConfiguration(SettingsByName());
        }

        /// <summary>
        /// Modalities 1 and 2 in facility 1, 3 in facility 2; staff 501 and 502 in facility 1.
        /// </summary>
        public static Clinic Week()
        {
            Clinic clinic = new Clinic();
            // CT 1 offers both studies at priority 2 and CT 3 offers both at priority 1, so a
            // shared-modality ranking puts CT 3 first, while CT 1 opens earlier.
            AddModality(clinic, 1, "CT 1", 1, 8, 16, new Dictionary<decimal, Offer> {
                { Head, new Offer { Template = 100, Priority = 2 } }, { Chest, new Offer { Template = 101, Priority = 2 } } });
            // CT 2 offers only Chest, at the best priority.
            AddModality(clinic, 2, "CT 2", 1, 8, 16, new Dictionary<decimal, Offer> {
                { Chest, new Offer { Template = 102, Priority = 1 } } });
            // CT 3 is open 10 to 18 in facility 2 and uses one template for both studies.
            AddModality(clinic, 3, "CT 3", 2, 10, 18, new Dictionary<decimal, Offer> {
                { Head, new Offer { Template = 103, Priority = 1 } }, { Chest, new Offer { Template = 103, Priority = 1 } } });
            clinic.Durations[Head] = 30;
            clinic.Durations[Chest] = 20;
            // One booking on CT 1, starting Monday 08:00.
            clinic.Bookings[1] = new List<Schedule_Item> { new Schedule_Item(Monday.AddHours(8), 60, 1) };
            // 501 works mornings at priority 2 and 502 afternoons at priority 1. Both are in
            // facility 1, so getPersonKeysToDelete removes both for CT 3.
            AddStaff(clinic, 501, 1, 8, 12, 2);
            AddStaff(clinic, 502, 1, 12, 16, 1);
            // Monday bookings for 501 from 10:00 and for 502 from 12:00.
            clinic.Bookings[501] = new List<Schedule_Item> { new Schedule_Item(Monday.AddHours(10), 60, 0) };
            clinic.Bookings[502] = new List<Schedule_Item> { new Schedule_Item(Monday.AddHours(12), 90, 0) };
            // The patient's own exam at Monday 09:00, returned as a conflict by every full search.
            clinic.PatientBookings[Patient] = new List<ScheduleAptItem> { new ScheduleAptItem(Monday.AddHours(9), 30, "booked exam", Head, 2, 1) };
            return clinic;
        }

        public static void AddModality(Clinic clinic, decimal key, string name, decimal facility, int opens, int closes, Dictionary<decimal, Offer> offers)
        {
            clinic.Names[key] = name;
            clinic.Facilities[key] = facility;
            // Open hours are whole hours, given opening then closing, the order Bands reads them.
            clinic.OpenHours[key] = new[] { TimeSpan.FromHours(opens), TimeSpan.FromHours(closes) };
            clinic.Offers[key] = offers;
        }

        public static void AddStaff(Clinic clinic, decimal key, decimal facility, int opens, int closes, int priority)
        {
            // Staff share Facilities and OpenHours with modalities, so a staff key equal to a
            // modality key would overwrite that modality's entries.
            clinic.Facilities[key] = facility;
            clinic.OpenHours[key] = new[] { TimeSpan.FromHours(opens), TimeSpan.FromHours(closes) };
            clinic.StaffPriorities[key] = priority;
        }

        public static ResourceRequirement StaffFor(decimal spsId, decimal code, params decimal[] staff)
        {
            // RequirementKey and SPSID both take the study's SPS_ID, which Studies numbers from 1,
            // so StaffFor(1, ...) applies to the first study. SelectedResourceAllocation is later
            // read at this key.
            return new ResourceRequirement { RequirementKey = spsId, SPSID = spsId, SPSCodeKey = code, ResourceRoleTypeKey = 1,
                ResourceSelectionType = ResourceSelectionType.Auto, SubsetPersonKeys = staff.ToList() };
        }

        /// <summary>
        /// SearchMulti with a fresh FullSearch over the studies, by default from Monday 08:00 to Friday 18:00.
        /// </summary>
        public static List<List<ScheduleAptItem>> Search(Clinic clinic, DataSet studies, SystemConfiguration conf, bool modalityPriority, bool resourcePriority,
            bool consecutive, bool sameFacility = false, List<ResourceRequirement> staff = null, Dictionary<DayOfWeek, DateTime[]> weekdays = null,
            DateTime? start = null, DateTime? end = null)
        {
            // UseStudyResourcePriorities is set after construction, because the constructor only
            // takes the modality flag.
            ClinicFullSearch search = new ClinicFullSearch(clinic, studies, modalityPriority, conf) { UseStudyResourcePriorities = resourcePriority };
            // The studies go to the constructor and, wrapped by Clinic.DataSets, to SearchMulti as
            // well.
            return search.SearchMulti(AllowedIndicators, start ?? Monday.AddHours(8), end ?? Monday.AddDays(4).AddHours(18), 0, 0, 1, Clinic.DataSets(studies),
                weekdays, staff, Patient, consecutive, sameFacility);
        }

        public static void Print(string title, Clinic clinic, List<List<ScheduleAptItem>> results)
        {
            Console.WriteLine(title);
            foreach (List<ScheduleAptItem> proposal in results)
                Console.WriteLine("  " + string.Join("; ", proposal.Select(item => string.Format("{0:ddd HH:mm}-{1:HH:mm} {2} study {3}{4}",
                    item.StartTime, item.EndTime, clinic.Names[item.Modality], item.SPS_Code_Key,
                    item.SelectedResourceAllocation == null ? "" : " staff " + string.Join(",", item.SelectedResourceAllocation.Values)))));
        }

        public static void Main()
        {
            Clinic clinic = Week();
            SystemConfiguration conf = Settings();
            // Rows 1 and 2 are Head then Chest, with no series.
            DataSet both = Clinic.Studies(new[] { Head, Chest });
            DataSet head = Clinic.Studies(new[] { Head });
            Print("1a. Earliest time, consecutive:", clinic, Search(clinic, both, conf, false, false, true));
            Print("1b. Earliest time, non-consecutive:", clinic, Search(clinic, both, conf, false, false, false));
            Print("1c. Earliest time, non-consecutive, same facility:", clinic, Search(clinic, both, conf, false, false, false, true));
            Print("2. Modality priority:", clinic, Search(clinic, both, conf, true, false, false));
            // Staff 501 or 502 for the first study, the head.
            List<ResourceRequirement> staff = new List<ResourceRequirement> { StaffFor(1, Head, 501, 502) };
            Print("3. Staff priority:", clinic, Search(clinic, both, conf, false, true, false, staff: staff));
            Print("4. Modality and staff priority:", clinic, Search(clinic, both, conf, true, true, false, staff: staff));
            // The bounds are built on Monday but keyed to Tuesday; the matching test expects
            // proposals on Tuesday from 13:00.
            Dictionary<DayOfWeek, DateTime[]> tuesdayAfternoon = new Dictionary<DayOfWeek, DateTime[]> {
                { DayOfWeek.Tuesday, new[] { Monday.AddHours(13), Monday.AddHours(15) } } };
            Print("5. Staff required, Tuesday 13:00-15:00 only:", clinic, Search(clinic, head, conf, false, false, false, staff: staff, weekdays: tuesdayAfternoon));
            // A minimum of 1440 and a maximum of 2880 minutes between the end of the first head
            // and the start of the second.
            Print("6. Series, the second study 1 to 2 days after the first:", clinic,
                Search(clinic, Clinic.Studies(new[] { Head, Head }, 1440, 2880), conf, false, false, false));

            // Head, on CT 1 and CT 3 only.
            ClinicBatchFullSearch batch = new ClinicBatchFullSearch(clinic, new List<decimal> { 1, 3 }, Head, conf);
            List<ScheduleAptItem> slots = batch.SearchBatch(AllowedIndicators, Monday.AddHours(8), Monday.AddHours(18), 30, 3, 0, 0, 1, null, null);
            Print("7a. Batch, head on CT 1 and CT 3:", clinic, slots.Select(slot => new List<ScheduleAptItem> { slot }).ToList());
            ClinicFullSearch search = new ClinicFullSearch(clinic, both, false, conf);
            // The studies go in as a plain DataSet rather than through Clinic.DataSets.
            Print("7b. SearchMultiForBatch:", clinic, search.SearchMultiForBatch(AllowedIndicators, Monday.AddHours(8), Monday.AddHours(18), 0, 0, 1,
                null, null, both, null, null, null, null, conf));
        }
    }
}
