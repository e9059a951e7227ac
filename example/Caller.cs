/*
 * Serves a scheduling search engine from in-memory clinic data. Clinic holds the modalities,
 * staff, hours and bookings, and turns them into per-minute booking signatures, daily open and
 * closed bands, and the study DataSet a request is built from. The two template adapters combine a
 * key's packed signature with its bands into the data models the search reads, one for modalities
 * and one for staff. ClinicFullSearch and ClinicBatchFullSearch override the engine's lookups, so
 * durations, templates, priorities and facility checks are all answered from the same Clinic
 * instance. Every lookup indexes the Clinic maps directly, so each modality, staff key and study
 * code a request uses must already be present in the maps it is read from.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Scheduling.DataModel.Adapters;
using Scheduling.DataModel.SearchDM;
using SchedulingDataModel.DataModel;
using SchedulingDataModel.DataModel.SearchDM;
using Velneto.RISr2.Configuration;

namespace Example
{
    /// <summary>
    /// What a modality offers for one study code.
    /// </summary>
    public class Offer
    {
        /// <summary>
        /// Template value that the full search's getTemplates returns for this study on this
        /// modality; several studies may share one, as CT 3 does in the example.
        /// </summary>
        public decimal Template;
        /// <summary>
        /// GetSortedSharedModalities sums these over all studies and orders the groups ascending;
        /// GetModalities passes them on unchanged.
        /// </summary>
        public int Priority;
        /// <summary>
        /// When true, FilterManualOnly drops the modality for this study; modalities that do not
        /// offer the study are kept there.
        /// </summary>
        public bool ManualOnly;
    }

    /// <summary>
    /// The caller's in-memory data: modalities, staff, their open hours and bookings, and the
    /// patients' booked exams. Modality and staff keys share the OpenHours and Bookings maps.
    /// </summary>
    public class Clinic
    {
        /// <summary>
        /// Band values that Bands writes; the example passes only the open value as allowed.
        /// </summary>
        public const int OpenIndicator = 1;
        public const int ClosedIndicator = 0;

        /// <summary>
        /// Display names keyed by modality; staff keys have no entry, so only modality keys may be
        /// looked up here.
        /// </summary>
        public Dictionary<decimal, string> Names = new Dictionary<decimal, string>();
        /// <summary>Modality or staff key to its facility, which is also its resource location.</summary>
        public Dictionary<decimal, decimal> Facilities = new Dictionary<decimal, decimal>();
        /// <summary>Modality key to study code to what the modality offers for it.</summary>
        public Dictionary<decimal, Dictionary<decimal, Offer>> Offers = new Dictionary<decimal, Dictionary<decimal, Offer>>();
        /// <summary>Study code to minutes.</summary>
        public Dictionary<decimal, int> Durations = new Dictionary<decimal, int>();
        /// <summary>Study code to preparation minutes; a code not listed has none.</summary>
        public Dictionary<decimal, int> PreparationTimes = new Dictionary<decimal, int>();
        /// <summary>Modality or staff key to its daily opening and closing time.</summary>
        public Dictionary<decimal, TimeSpan[]> OpenHours = new Dictionary<decimal, TimeSpan[]>();
        /// <summary>
        /// Existing bookings per modality or staff key, read by Signatures; a key with no entry
        /// counts as unbooked.
        /// </summary>
        public Dictionary<decimal, List<Schedule_Item>> Bookings = new Dictionary<decimal, List<Schedule_Item>>();
        /// <summary>Staff key to priority, lower is better.</summary>
        public Dictionary<decimal, int> StaffPriorities = new Dictionary<decimal, int>();
        /// <summary>
        /// Patient key to the exams already booked for that patient, handed out by
        /// buildConflictingAppointments.
        /// </summary>
        public Dictionary<decimal, List<ScheduleAptItem>> PatientBookings = new Dictionary<decimal, List<ScheduleAptItem>>();

        /// <summary>
        /// The modalities are exactly the keys of Offers, so a modality without an Offers entry
        /// never reaches any search here.
        /// </summary>
        public IEnumerable<decimal> Modalities { get { return Offers.Keys; } }

        /// <summary>
        /// One string a day per key, two digits a minute, each the number of bookings in that minute.
        /// </summary>
        public Dictionary<DateTime, Dictionary<decimal, string>> Signatures(DateTime start, DateTime end, IEnumerable<decimal> keys)
        {
            // Keys are the window's calendar days at midnight; each day holds one 2880-character
            // string per key, two characters for each of its 1440 minutes.
            Dictionary<DateTime, Dictionary<decimal, string>> result = new Dictionary<DateTime, Dictionary<decimal, string>>();
            // Starts at the first day's midnight and runs while that midnight is not after end, so
            // Monday 08:00 to Friday 18:00 gives five days, and an end exactly at midnight adds
            // that whole day.
            for (DateTime day = start.Date; day <= end; day = day.AddDays(1))
            {
                result[day] = new Dictionary<decimal, string>();
                foreach (decimal key in keys)
                {
                    // Every booking of the key is tested against every minute, whatever day the
                    // booking falls on.
                    List<Schedule_Item> booked = Bookings.ContainsKey(key) ? Bookings[key] : new List<Schedule_Item>();
                    // A booking covers a minute when it starts at or before it and ends after it,
                    // so one from 08:00 to 09:00 counts in minutes 480 to 539 but not in 540. Two
                    // overlapping bookings give "02". The two-digit width holds only while counts
                    // stay below 100.
                    result[day][key] = string.Concat(Enumerable.Range(0, 1440).Select(minute =>
                        booked.Count(b => b.StartTime <= day.AddMinutes(minute) && day.AddMinutes(minute) < b.EndTime).ToString("00")));
                }
            }
            return result;
        }

        /// <summary>
        /// The packed signature of one key over the window, the days concatenated from the
        /// window's first day; a day missing from the set has no bookings.
        /// </summary>
        public static byte[] Signature(Dictionary<DateTime, Dictionary<decimal, string>> signatureSet, decimal key, DateTime start, DateTime end)
        {
            // Days are appended in order, so the first block always belongs to the window's first
            // day, the same day the template data models start on.
            List<byte> signature = new List<byte>();
            for (DateTime day = start.Date; day <= end; day = day.AddDays(1))
            {
                string daySignature = "";
                // The stored string is used only when both the day and the key are present; if
                // either is missing, the empty day signature is used.
                if (signatureSet.ContainsKey(day) && signatureSet[day].ContainsKey(key))
                    daySignature = signatureSet[day][key];
                signature.AddRange(SearchHelper.ConvertStringToSignature(daySignature));
            }
            return signature.ToArray();
        }

        /// <summary>
        /// Bands covering each whole day of the window: closed, open, closed.
        /// </summary>
        public List<ScheduleAvailibiltyIndicator> Bands(decimal key, DateTime start, DateTime end)
        {
            // Three bands a day, so a five-day window yields fifteen bands.
            List<ScheduleAvailibiltyIndicator> bands = new List<ScheduleAvailibiltyIndicator>();
            for (DateTime day = start.Date; day <= end; day = day.AddDays(1))
            {
                // OpenHours must hold the key, with the opening time first and the closing time
                // second. For CT 3, open 10 to 18, the day gives closed 00:00-10:00, open
                // 10:00-18:00 and closed 18:00-24:00.
                DateTime opens = day + OpenHours[key][0];
                DateTime closes = day + OpenHours[key][1];
                // When a key opens at midnight, this first band is empty: it starts and ends at
                // the same time.
                bands.Add(new ScheduleAvailibiltyIndicator { StartTime = day, EndTime = opens, Availibility_Indicator = ClosedIndicator });
                bands.Add(new ScheduleAvailibiltyIndicator { StartTime = opens, EndTime = closes, Availibility_Indicator = OpenIndicator });
                bands.Add(new ScheduleAvailibiltyIndicator { StartTime = closes, EndTime = day.AddDays(1), Availibility_Indicator = ClosedIndicator });
            }
            return bands;
        }

        /// <summary>
        /// The request's studies, one row each in the given order. With a series, every study
        /// after the first starts at least minimumMinutesBefore and at most maximumMinutesAfter
        /// minutes after the one before it ends.
        /// </summary>
        public static DataSet Studies(decimal[] codes, decimal? minimumMinutesBefore = null, decimal? maximumMinutesAfter = null)
        {
            // The full search's overrides read back these table and column names by name, so
            // renaming any of them breaks those lookups.
            DataTable table = new DataTable("SPS");
            table.Columns.Add("SPS_ID", typeof(decimal));
            table.Columns.Add("SPS_CODE_KEY", typeof(decimal));
            table.Columns.Add("SPS_SERIES_SEQUENCE_ID", typeof(decimal));
            table.Columns.Add("MINIMUM_MINUTES_BEFORE", typeof(decimal));
            table.Columns.Add("MAXIMUM_MINUTES_AFTER", typeof(decimal));
            for (int i = 0; i < codes.Length; i++)
            {
                // When a series is requested, the first study always gets zero, which makes
                // containsSeries true even for a single study. Without a minimum every row is
                // null, and the request is not a series.
                object before = minimumMinutesBefore.HasValue ? (object)(i == 0 ? 0 : minimumMinutesBefore.Value) : DBNull.Value;
                // The first study never gets a maximum. For codes {10, 10} with 1440 and 2880, row
                // 1 is (1, 10, 1, 0, null) and row 2 is (2, 10, 2, 1440, 2880).
                object after = maximumMinutesAfter.HasValue && i > 0 ? (object)maximumMinutesAfter.Value : DBNull.Value;
                // SPS_ID and the series sequence number are both the one-based position, so the
                // given order is also the series order.
                table.Rows.Add(i + 1, codes[i], i + 1, before, after);
            }
            DataSet set = new DataSet();
            set.Tables.Add(table);
            return set;
        }

        public static SearchDataSets DataSets(DataSet studies)
        {
            // The studies go in the third position; every other set is null.
            return new SearchDataSets(null, null, studies, null, null, null, null, null, null, null, null, null, null, null, null);
        }
    }

    /// <summary>
    /// Gives the search a template data model per modality and study, built from the modality's
    /// packed signature and its daily bands.
    /// </summary>
    public class ClinicModalityTemplateAdapter : ModalityTemplateAdapter
    {
        private Clinic mClinic;

        public ClinicModalityTemplateAdapter(Clinic clinic)
        {
            mClinic = clinic;
        }

        /// <summary>
        /// Null when the modality does not offer the study.
        /// </summary>
        public override ModalityTemplateDM GetSearchDM(DateTime StartDateTime, DateTime EndDateTime, decimal SchedulingGroup, decimal SPSCode, decimal Modality, decimal Schema,
            SearchDataSets dataSets, Dictionary<DateTime, Dictionary<decimal, string>> modalitySignatureSet, SystemConfiguration conf, List<ScheduleAptItem> appointmentsToIgnore)
        {
            // Offers must contain the modality, or this lookup throws before the offer check is
            // reached.
            if (!mClinic.Offers[Modality].ContainsKey(SPSCode))
                return null;
            // The signature and the bands both start at the start's date, so the model's start,
            // its first signature day and its first band all line up at midnight.
            return new ModalityTemplateDM(StartDateTime.Date, EndDateTime, Clinic.Signature(modalitySignatureSet, Modality, StartDateTime, EndDateTime),
                mClinic.Bands(Modality, StartDateTime, EndDateTime), conf);
        }
    }

    /// <summary>
    /// Works like the modality adapter but for staff keys and without an offer check; every
    /// requested staff key needs an OpenHours entry for Bands.
    /// </summary>
    public class ClinicResourceTemplateAdapter : ResourceTemplateAdapter
    {
        private Clinic mClinic;

        public ClinicResourceTemplateAdapter(Clinic clinic)
        {
            mClinic = clinic;
        }

        public override ResourceTemplateDM GetSearchDM(DateTime StartDateTime, DateTime EndDateTime, decimal resourceKey, decimal spsKey, decimal modalityResourceLocation,
            SearchDataSets dataSets, Dictionary<DateTime, Dictionary<decimal, string>> resourceSignatureSet, List<ScheduleAptItem> appointmentsToIgnore, SystemConfiguration conf)
        {
            return new ResourceTemplateDM(StartDateTime.Date, EndDateTime, Clinic.Signature(resourceSignatureSet, resourceKey, StartDateTime, EndDateTime),
                mClinic.Bands(resourceKey, StartDateTime, EndDateTime), conf);
        }
    }

    /// <summary>
    /// Full search over the clinic for the studies of one request (a DataSet from Clinic.Studies).
    /// </summary>
    public class ClinicFullSearch : FullSearch
    {
        private Clinic mClinic;
        /// <summary>
        /// One adapter of each kind is built per search, and getModalityTemplateAdapter and
        /// getResourceTemplateAdapter hand out the same instances.
        /// </summary>
        private ModalityTemplateAdapter mModalityTemplateAdapter;
        private ResourceTemplateAdapter mResourceTemplateAdapter;

        /// <summary>
        /// The base gets the study map and the modalities grouped by facility. For the example week
        /// with Head and Chest these are 1:[Head, Chest], 2:[Chest], 3:[Head, Chest], and facility
        /// 1:[1, 2], facility 2:[3]. Every modality must be in Facilities.
        /// </summary>
        public ClinicFullSearch(Clinic clinic, DataSet studies, bool useStudyModalityPriorities, SystemConfiguration conf)
            : base(StudyMap(clinic, studies), clinic.Modalities.GroupBy(m => clinic.Facilities[m]).ToDictionary(g => g.Key, g => g.ToList()),
                   conf.MinimumStudyDuration, useStudyModalityPriorities, conf)
        {
            mClinic = clinic;
            mModalityTemplateAdapter = new ClinicModalityTemplateAdapter(clinic);
            mResourceTemplateAdapter = new ClinicResourceTemplateAdapter(clinic);
            CalendarSearchInterval = conf.CalendarSearchInterval;
            // Falls back to 10 when the configuration has no SearchMaxResults; the example sets 3.
            SearchMaxResults = conf.getInt("SearchMaxResults", 10);
        }

        /// <summary>
        /// Each modality that offers a study of the request, with the codes of those studies.
        /// </summary>
        private static Dictionary<decimal, List<decimal>> StudyMap(Clinic clinic, DataSet studies)
        {
            // Codes come from the request's rows in order, so a repeated code stays repeated in
            // each modality's list.
            List<decimal> codes = studies.Tables[0].Rows.Cast<DataRow>().Select(row => (decimal)row["SPS_CODE_KEY"]).ToList();
            // A modality that offers none of the codes gets no entry, so CT 2 appears for a
            // chest-only request but not for a head-only one.
            return clinic.Modalities.Where(m => codes.Any(c => clinic.Offers[m].ContainsKey(c)))
                .ToDictionary(m => m, m => codes.Where(c => clinic.Offers[m].ContainsKey(c)).ToList());
        }

        /// <summary>
        /// Reads the three identifying columns of one study row; each must hold a non-null decimal.
        /// </summary>
        private static SPSIdentifier ToIdentifier(DataRow row)
        {
            return new SPSIdentifier((decimal)row["SPS_ID"], (decimal)row["SPS_CODE_KEY"], (decimal)row["SPS_SERIES_SEQUENCE_ID"]);
        }

        protected override Dictionary<DateTime, Dictionary<decimal, string>> getModalitySignature(DateTime SearchStartDate, DateTime SearchEndDate, List<decimal> modalityKeyList)
        {
            return mClinic.Signatures(SearchStartDate, SearchEndDate, modalityKeyList);
        }

        /// <summary>
        /// Staff signatures come from the same Bookings map as modality signatures, looked up by
        /// staff key.
        /// </summary>
        protected override Dictionary<DateTime, Dictionary<decimal, string>> getResourceSignature(DateTime SearchStartDate, DateTime SearchEndDate, List<decimal> resources)
        {
            return mClinic.Signatures(SearchStartDate, SearchEndDate, resources);
        }

        /// <summary>
        /// spsList is "(code, code, ...)".
        /// </summary>
        protected override IEnumerable<object> getTemplates(DataSet modalityScheduleGroupSet, string spsList, decimal SchedulingGroupKey, decimal CurrModality)
        {
            // For modality 1 and "(10, 20)", the parts are "10" and " 20". decimal.Parse accepts
            // the leading space, giving templates 100 and 101. Every code must be one the modality
            // offers.
            return spsList.Trim('(', ')').Split(',').Select(code => (object)mClinic.Offers[CurrModality][decimal.Parse(code)].Template);
        }

        protected override int getStudyDuration(decimal sps, string sequence, decimal spsID, decimal modalityKey, decimal MinimumStudyDuration, decimal StudyDurationPercentModifier,
                                                DataSet SpsDetail, DataSet SpsCodes, DataSet md)
        {
            // The percentage modifier is applied in decimal and the larger of that and the minimum
            // is cast, which truncates. Thirty minutes with 0 gives 30; 25 with 5 gives 26.25, so
            // 26.
            return (int)Math.Max(MinimumStudyDuration, mClinic.Durations[sps] * (100 + StudyDurationPercentModifier) / 100);
        }

        /// <summary>
        /// No booking is being moved, so none is left out of the signatures.
        /// </summary>
        protected override List<ScheduleAptItem> getCurrentlyScheduledAppointments()
        {
            return new List<ScheduleAptItem>();
        }

        protected override SPSIdentifier[] getSpsCodes(DataSet spsDetailSet)
        {
            // All rows, in table order.
            return spsDetailSet.Tables[0].Rows.Cast<DataRow>().Select(ToIdentifier).ToArray();
        }

        protected override SPSIdentifier[] getSpsCodesByOrder(DataSet spsDetailSet, DataRow[] studySeriesRows)
        {
            // Without series rows, the table order is used.
            return studySeriesRows == null ? getSpsCodes(spsDetailSet) : studySeriesRows.Select(ToIdentifier).ToArray();
        }

        protected override DataRow[] getStudySeriesRows(DataSet spsDetailSet)
        {
            // The empty filter selects every row, sorted by sequence number ascending.
            return spsDetailSet.Tables[0].Select("", "SPS_SERIES_SEQUENCE_ID");
        }

        protected override DataSet getStudySeries(DataSet spsDetailSet)
        {
            // For a series, the request's own DataSet is returned as it is.
            return containsSeries(spsDetailSet) ? spsDetailSet : null;
        }

        protected override bool containsSeries(DataSet spsDetailSet)
        {
            // True when any row has a minimum, which Studies writes on every row whenever a
            // minimum is given.
            return spsDetailSet.Tables[0].Select("MINIMUM_MINUTES_BEFORE IS NOT NULL").Length > 0;
        }

        /// <summary>
        /// A study after the first starts within its row's minutes after the previous study ends,
        /// on a workday.
        /// </summary>
        protected override void ModifySearchParametersBySeries(DataRow[] studySeriesRows, List<ScheduleAptItem> scheduledAppointments, decimal SPScode, decimal duration,
                                                               ref DateTime SearchStartDate, ref DateTime SearchEndDate, ref decimal seriesKey, ref decimal seriesSequenceNumber,
                                                               ref bool scheduleOnWorkDaysOnly)
        {
            // The number of studies already placed picks the row of the study being placed now. So
            // studySeriesRows must be in sequence order and longer than that count.
            DataRow row = studySeriesRows[scheduledAppointments.Count];
            // Every request is treated as one series with key 1.
            seriesKey = 1;
            seriesSequenceNumber = (decimal)row["SPS_SERIES_SEQUENCE_ID"];
            scheduleOnWorkDaysOnly = true;
            // The first study keeps the caller's window.
            if (scheduledAppointments.Count == 0)
                return;
            // Gaps are measured from the end of the last placed appointment, so the list must be
            // in placement order. Rows after the first must hold both minute columns.
            DateTime previousEnd = scheduledAppointments.Last().EndTime;
            // With 1440 and 2880 and a previous end of Monday 10:00, the window becomes Tuesday
            // 10:00 to Wednesday 10:00.
            DateTime earliest = previousEnd.AddMinutes((double)(decimal)row["MINIMUM_MINUTES_BEFORE"]);
            // The start only moves forward; a caller start later than the earliest is kept.
            if (SearchStartDate < earliest)
                SearchStartDate = earliest;
            // The end is always replaced, even when this makes it later than the caller's end.
            SearchEndDate = previousEnd.AddMinutes((double)(decimal)row["MAXIMUM_MINUTES_AFTER"]);
        }

        protected override List<ScheduleAptItem> buildConflictingAppointments(decimal patientKey)
        {
            // Returns the stored list itself, not a copy; a patient with no entry gets a new empty
            // list.
            return mClinic.PatientBookings.ContainsKey(patientKey) ? mClinic.PatientBookings[patientKey] : new List<ScheduleAptItem>();
        }

        protected override ModalityTemplateAdapter getModalityTemplateAdapter()
        {
            return mModalityTemplateAdapter;
        }

        protected override ResourceTemplateAdapter getResourceTemplateAdapter()
        {
            return mResourceTemplateAdapter;
        }

        protected override decimal getModalityResourceLocation(decimal modalityKey, DataSet modalitySet)
        {
            // Facilities must contain the modality; its facility key serves as the resource
            // location.
            return mClinic.Facilities[modalityKey];
        }

        protected override int getSPSPreparationTime(decimal spsCodeKey, DataSet spsCode)
        {
            // A code without an entry gives 0.
            return mClinic.PreparationTimes.GetValueOrDefault(spsCodeKey);
        }

        protected override Dictionary<decimal, decimal?> GetModalitiesResourceLocations(decimal[] modalities, DataSet modalitySet)
        {
            // Every value is non-null; a modality missing from Facilities throws.
            return modalities.ToDictionary(m => m, m => (decimal?)mClinic.Facilities[m]);
        }

        protected override ModalityIdentifier[] GetModalities(decimal SchedulingGroupKey, decimal[] modalities, decimal spsCodeKey, DataSet modalityScheduleGroupSet)
        {
            // For Chest this yields CT 1 at priority 2, and CT 2 and CT 3 at priority 1. Names
            // must hold every key that passes the filter.
            return modalities.Where(m => mClinic.Offers[m].ContainsKey(spsCodeKey))
                .Select(m => new ModalityIdentifier { Key = m, Priority = mClinic.Offers[m][spsCodeKey].Priority, Name = mClinic.Names[m] }).ToArray();
        }

        /// <summary>
        /// Staff who work at another resource location than the modality's.
        /// </summary>
        protected override List<decimal> getPersonKeysToDelete(decimal modalityResLocation, decimal spsCodeKey, List<decimal> personKeyList, DataSet resourceSchedule,
                                                               DataSet resourceLocation, DataView resourceScheduleForResourcesToDelete)
        {
            // Compares each staff member's facility with the modality's location. For CT 3 in
            // facility 2, both 501 and 502 are removed; for CT 1, neither is.
            return personKeyList.Where(p => mClinic.Facilities[p] != modalityResLocation).ToList();
        }

        protected override decimal[] FilterManualOnly(decimal[] modalities, decimal spsCode, DataSet modalityScheduleGroupSet, decimal SchedulingGroupKey)
        {
            // Only modalities that offer the code with ManualOnly set are dropped.
            return modalities.Where(m => !(mClinic.Offers[m].ContainsKey(spsCode) && mClinic.Offers[m][spsCode].ManualOnly)).ToArray();
        }

        protected override ResourceIdentifier[] GetResourcePriorities(decimal spsCodeKey, List<decimal> personKeys, DataSet resourceSchedule, decimal modalityResourceLocation)
        {
            // Every staff member gets the modality's location, and StaffPriorities must hold each
            // key: 502 gets 1 and 501 gets 2.
            return personKeys.Select(p => new ResourceIdentifier { Key = p, Priority = mClinic.StaffPriorities[p], ResourceLocationKey = modalityResourceLocation }).ToArray();
        }

        /// <summary>
        /// The modalities that offer every study, one entry per study, grouped by summed priority,
        /// best group first.
        /// </summary>
        protected override List<List<decimal[]>> GetSortedSharedModalities(List<List<decimal>> facilityList, SPSIdentifier[] spsCodes, decimal SchedulingGroupKey,
                                                                           DataSet modalityScheduleGroupSet)
        {
            // For Head and Chest: CT 2 is dropped for lacking Head, CT 3 sums 1+1=2 and CT 1 sums
            // 2+2=4. The result is [[[3,3]],[[1,1]]], with groups ascending and each modality
            // repeated once per study. Distinct keeps a modality listed under several facilities
            // only once.
            return facilityList.SelectMany(f => f).Distinct()
                .Where(m => spsCodes.All(s => mClinic.Offers[m].ContainsKey(s.SPS_CODE_KEY)))
                .GroupBy(m => spsCodes.Sum(s => mClinic.Offers[m][s.SPS_CODE_KEY].Priority))
                .OrderBy(g => g.Key)
                .Select(g => g.Select(m => Enumerable.Repeat(m, spsCodes.Length).ToArray()).ToList()).ToList();
        }

        protected override string GetModalityName(decimal modalityKey, DataSet modalitySet)
        {
            return mClinic.Names[modalityKey];
        }
    }

    /// <summary>
    /// Batch search for one study code over a fixed list of modalities; it builds its own modality
    /// adapter over the clinic.
    /// </summary>
    public class ClinicBatchFullSearch : BatchFullSearch
    {
        private Clinic mClinic;

        public ClinicBatchFullSearch(Clinic clinic, List<decimal> modalities, decimal spsCode, SystemConfiguration conf)
            : base(modalities, spsCode, conf, new ClinicModalityTemplateAdapter(clinic))
        {
            mClinic = clinic;
        }

        public override Dictionary<DateTime, Dictionary<decimal, string>> getModalitySignature(DateTime SearchStartDate, DateTime SearchEndDate, List<decimal> modalities)
        {
            return mClinic.Signatures(SearchStartDate, SearchEndDate, modalities);
        }

        public override decimal getDurationForStudyByModality(decimal spsKey, decimal modalityKey, decimal MinimumStudyDuration, DataSet spsCodesSet, DataSet modalityDurationSet)
        {
            // No percentage modifier is applied here, so Head gives the larger of the minimum and
            // 30.
            return Math.Max(MinimumStudyDuration, mClinic.Durations[spsKey]);
        }
    }
}
