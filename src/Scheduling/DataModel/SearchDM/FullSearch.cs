using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Velneto.RISr2.Lib;
using Velneto.RISr2.Lib.LogWriter;
using Velneto.RISr2.Lib.Domain;
using Velneto.RISr2.Configuration;
using log4net;
using Scheduling.DataModel.Adapters;
using SchedulingDataModel.DataModel.SearchDM;
using SchedulingDataModel.DataModel;
using Facet.Combinatorics;
using System.Diagnostics;

namespace Scheduling.DataModel.SearchDM
{
    /// <summary>
    /// Holds state between calls: the template maps, the signature fields, SearchEndDateTime, the
    /// multi-template flags and the search settings. The search methods change some of these while
    /// they run: SortCombinationGroupByEarliestTime lowers mSearchMaxResults to 1 around a nested
    /// search, and SearchMultiForBatch overwrites mCalendarSearchInterval. A derived class must
    /// implement every abstract member, because they are the only way this class reads templates,
    /// durations, series rows, locations and resource priorities.
    /// </summary>
    public abstract class FullSearch
    {
        /// <summary>
        /// Static, so every instance and derived class writes to the same logger. Most debug output
        /// is built only inside IsDebugEnabled checks, so its string formatting is skipped when
        /// debug logging is off.
        /// </summary>
        public static readonly ILog log4netLogger = Velneto.RISr2.Lib.LogWriter.LogManager.GetCachedLogger("Scheduling.FullSearch");

        /// <summary>
        /// Modality search objects keyed by "SchedulingGroupKey;SPScode;Modality;Schema", for
        /// example "4;12;7;1". UpdateModalityDMMap builds an entry once, with the date range of
        /// that first request, and reuses it afterwards, so a later and longer request on the same
        /// instance gets the first range. The priority searches prefetch entries over their whole
        /// range before their day-by-day probes. Null results are stored as well.
        /// </summary>
        private Dictionary<String, ModalityTemplateDM> mModalityDMMap;
        /// <summary>
        /// Person schedule objects keyed by "spsCodeKey;personKey;Schema;resourceLocation", filled
        /// and read only by UpdateResourceDMMap. Like the modality map, each entry keeps the date
        /// range of the call that created it.
        /// </summary>
        private Dictionary<String, ResourceTemplateDM> mResourceDMMap;

        /// <summary>
        /// Source of the study duration settings, the weekend days, the bar interval used to round
        /// start times, the booking-gap setting, KeepSPSOrderInSearch and the permutation limit.
        /// </summary>
        protected SystemConfiguration mConf;

        /// <summary>
        /// Together with mUseStudyModalityPriorities, chooses which strategy SearchMulti runs. When
        /// set, GetEarliestValidTime also measures the series end from OriginalSearchEndDate
        /// instead of from the narrower day window it was given.
        /// </summary>
        public bool UseStudyResourcePriorities { get; set; }
        /// <summary>
        /// The requested end as it stood when SearchMulti dispatched. The resource priority search
        /// passes day windows down, and GetEarliestValidTime reads this value so that series and
        /// template ranges still reach the full request.
        /// </summary>
        protected DateTime OriginalSearchEndDate { get; set; }
        
        /// <summary>
        /// Gives one string per modality key for each day. The result is stored in modsig and
        /// handed to ModalityTemplateAdapter.GetSearchDM whenever a modality search object is
        /// built.
        /// </summary>
        protected abstract Dictionary<DateTime, Dictionary<decimal, string>> getModalitySignature(DateTime SearchStartDate, DateTime SearchEndDate, List<decimal> modalityKeyList);
        /// <summary>
        /// Same shape as the modality signature, but keyed by person. It is stored in resourceSig
        /// and handed to ResourceTemplateAdapter.GetSearchDM.
        /// </summary>
        protected abstract Dictionary<DateTime, Dictionary<decimal, string>> getResourceSignature(DateTime SearchStartDate, DateTime SearchEndDate, List<decimal> resources);
        /// <summary>
        /// Used only by IsMultiTemplate. That method passes spsList as a parenthesised comma list
        /// such as "(12, 15)" and counts the distinct objects returned.
        /// </summary>
        protected abstract IEnumerable<object> getTemplates(DataSet modalityScheduleGroupSet, string spsList, decimal SchedulingGroupKey, decimal CurrModality);       
        /// <summary>
        /// Returns the study length in minutes. GetEarliestValidTime passes a null sequence and
        /// decimal.MinValue as spsID, plus the configured minimum and percent modifier. The value
        /// is then handed by ref to the modality search object, which may change it.
        /// </summary>
        protected abstract int getStudyDuration(decimal sps, string sequence, decimal spsID, decimal modalityKey, decimal MinimumStudyDuration, decimal StudyDurationPercentModifier,
                                                DataSet SpsDetail, DataSet SpsCodes, DataSet md);
        /// <summary>
        /// Called each time a new modality or person search object is built, so its result is fixed
        /// into that cached object.
        /// </summary>
        protected abstract List<ScheduleAptItem> getCurrentlyScheduledAppointments();
        protected abstract SPSIdentifier[] getSpsCodes(DataSet spsDetailSet);
        /// <summary>
        /// Gives the study order that every search loop follows; studySeriesRows is null when the
        /// request holds no series. SearchSingleByModalitySet pairs position i of this array with
        /// position i of a modality combination.
        /// </summary>
        protected abstract SPSIdentifier[] getSpsCodesByOrder(DataSet spsDetailSet, DataRow[] studySeriesRows);
        protected abstract DataRow[] getStudySeriesRows(DataSet spsDetailSet);
        protected abstract DataSet getStudySeries(DataSet spsDetailSet);
        /// <summary>
        /// Decides whether series rows are loaded and whether GetEarliestValidTime takes the series
        /// branch. It also turns skip-to-end off in isSkipToEndAllowed.
        /// </summary>
        protected abstract bool containsSeries(DataSet spsDetailSet);
        /// <summary>
        /// Called only for series requests. It may move the search window, and it sets the sequence
        /// key, the series sequence number and the last flag. GetEarliestValidTime passes its local
        /// skipWeekend as that last flag, and when it comes back true the configured weekend days
        /// are excluded.
        /// </summary>
        protected abstract void ModifySearchParametersBySeries(DataRow[] studySeriesRows,
                                                                 List<ScheduleAptItem> scheduledAppointments,
                                                                 decimal SPScode, decimal duration,
                                                                 ref DateTime SearchStartDate,
                                                                 ref DateTime SearchEndDate,
                                                                 ref decimal seriesKey,
                                                                 ref decimal seriesSequenceNumber,
                                                                 ref bool scheduleOnWorkDaysOnly);
        /// <summary>
        /// Returns the appointments that new results must not overlap.
        /// findLatestConflictingAppointment tests every result against them, and the loops search
        /// again after the latest-ending overlap.
        /// </summary>
        protected abstract List<ScheduleAptItem> buildConflictingAppointments(decimal patientKey);
        protected abstract ModalityTemplateAdapter getModalityTemplateAdapter();
        protected abstract ResourceTemplateAdapter getResourceTemplateAdapter();
        /// <summary>
        /// Location key. It forms, with the study's SPS_ID, the cache key in cacheHelper, and it is
        /// part of the person map key and an argument to GetResourcePriorities.
        /// </summary>
        protected abstract decimal getModalityResourceLocation(decimal modalityKey, DataSet modalitySet);
        /// <summary>
        /// Preparation time for the study code. It is passed to the modality search object together
        /// with whether the last placed study was on the same modality.
        /// </summary>
        protected abstract int getSPSPreparationTime(decimal spsCodeKey, DataSet spsCode);
        protected abstract Dictionary<decimal, decimal?> GetModalitiesResourceLocations(decimal[] modalities, DataSet modalitySet);
        /// <summary>
        /// Returns modalities carrying a Priority value. CreateModalitiesCombinations sums these
        /// per combination and searches lower sums first.
        /// </summary>
        protected abstract ModalityIdentifier[] GetModalities(decimal SchedulingGroupKey, decimal[] modalities, decimal spsCodeKey, DataSet modalityScheduleGroupSet);

        protected Dictionary<decimal, decimal?> ModalityLocationCache { get; set; }

        /// <summary>
        /// Returns the persons to drop for this location and study code. UpdateResourceDMMap
        /// removes them from personKeyList and from the requirement subsets.
        /// </summary>
        protected abstract List<decimal> getPersonKeysToDelete(decimal modalityResLocation, decimal spsCodeKey,
                                                               List<decimal> personKeyList, DataSet resourceSchedule, DataSet resourceLocation, 
                                                               DataView resourceScheduleForResourcesToDelete);
        /// <summary>
        /// Applied to the modality list for each study in SearchSingleNonConsecutive, unless
        /// IncludeManualOnlyModalities is true.
        /// </summary>
        protected abstract decimal[] FilterManualOnly(decimal[] modalities, decimal spsCode, DataSet modalityScheduleGroupSet, decimal SchedulingGroupKey);
        
        protected Dictionary<String, ResourceIdentifier[]> ResourcePrioritiesCache { get; set; }
        /// <summary>
        /// Best resource combinations keyed by the candidate person lists of each requirement.
        /// BestResourcesCombination creates the map on first use, and it is kept for the life of
        /// the instance. Each value holds a single entry, keyed by the best summed priority.
        /// </summary>
        protected Dictionary<String, Dictionary<decimal, List<ResourceIdentifier[]>>> ResourceCombinatiosCache { get; set; }
        protected Dictionary<String, List<ResourceIdentifier>> ModalityCombinationToAvailableResourcesCache { get; set; }


        /// <summary>
        /// Returns the candidate persons, with priorities, for one requirement.
        /// BestResourcesCombination sums these per combination and picks the lowest sum.
        /// </summary>
        protected abstract ResourceIdentifier[] GetResourcePriorities(decimal spsCodeKey, List<decimal> personKeys, DataSet resourceSchedule, decimal modalityResourceLocation);
        /// <summary>
        /// Returns the combination groups for consecutive priority searches, in the order those
        /// searches try them.
        /// </summary>
        protected abstract List<List<decimal[]>> GetSortedSharedModalities(List<List<decimal>> facilityList, SPSIdentifier[] spsCodes, decimal SchedulingGroupKey, DataSet modalityScheduleGroupSet);
        /// <summary>
        /// Maps a facility key to its modality keys. SearchMulti turns the values into facility
        /// groups when searchConsecutive is false and sameFacilityFlag is true.
        /// </summary>
        protected Dictionary<decimal, List<decimal>> ModalityFacilityMap { get; set; }
        protected abstract String GetModalityName(decimal modalityKey, DataSet modalitySet);

        private Dictionary<decimal, List<decimal>> mModalityToStudyMap;
        /// <summary>
        /// False by default. While false, SearchSingleNonConsecutive passes the modality list
        /// through FilterManualOnly for each study.
        /// </summary>
        public bool IncludeManualOnlyModalities { get; set; }

        /// <summary>
        /// Maps a modality key to the study codes it can perform. SearchSingle tries a modality
        /// only when its list is as long as the number of studies, and GetSortedModalities orders
        /// modalities by list length, longest first.
        /// </summary>
        protected Dictionary<decimal, List<decimal>> ModalityStudyMap
        {
            get { return mModalityToStudyMap; }
            set { mModalityToStudyMap = value; }
        }

        /// <summary>
        /// Read from configuration in the constructor and passed to getStudyDuration for every
        /// study.
        /// </summary>
        private int mMinimumStudyDuration;
        private int MinimumStudyDuration
        {
            get { return mMinimumStudyDuration; }
            set { mMinimumStudyDuration = value; }
        }
        private decimal mStudyDurationPercentModifier;
        private decimal StudyDurationPercentModifier
        {
            get { return mStudyDurationPercentModifier; }
            set { mStudyDurationPercentModifier = value; }
        }

        /// <summary>
        /// Signatures that UpdateModalityDMMap and UpdateResourceDMMap read from these fields
        /// rather than from parameters, so each caller sets the fields first. Most entry points
        /// overwrite them with the sets passed in and fetch new ones when those are null. The
        /// priority searches fetch modsig only while it is still null.
        /// </summary>
        private Dictionary<DateTime, Dictionary<decimal, String>> modsig;
        private Dictionary<DateTime, Dictionary<decimal, String>> resourceSig;

        /// <summary>
        /// Records, per modality, whether more than one distinct template covers its studies.
        /// SearchSingle reads it with the indexer, so SearchMulti or the public SearchSingle must
        /// fill it for every modality in ModalityStudyMap first. When the flag is false, only the
        /// first study ordering is tried.
        /// </summary>
        private Dictionary<decimal, bool> mIsMultiTemplate;

        /// <summary>
        /// Cap on the number of result lists; every check treats -1 as no cap. Each search reads it
        /// into a local at its start, which lets SortCombinationGroupByEarliestTime set it to 1
        /// around a nested SearchEarliestTime and restore it afterwards.
        /// </summary>
        protected int mSearchMaxResults;
        public int SearchMaxResults
        {
            get { return mSearchMaxResults; }
            set { mSearchMaxResults = value; }
        }

        /// <summary>
        /// Step in minutes between search starts. It is also the divisor used to round a result's
        /// start down, so a value of zero throws DivideByZeroException.
        /// </summary>
        protected int mCalendarSearchInterval;
        public int CalendarSearchInterval
        {
            get { return mCalendarSearchInterval; }
            set { mCalendarSearchInterval = value; }
        }

        /// <summary>
        /// Modality priority flag from the constructor. Besides choosing the strategy, it lets
        /// GetEarliestValidTime stretch a day window by one study duration.
        /// </summary>
        protected bool mUseStudyModalityPriorities;
        /// <summary>
        /// Holds the overall requested end while a modality priority search runs, and
        /// DateTime.MinValue otherwise. GetEarliestValidTime extends a window only while the
        /// window's end is earlier than this value, and never beyond it. Both modality priority
        /// searches set it back to MinValue before returning.
        /// </summary>
        public DateTime SearchEndDateTime = DateTime.MinValue;

        /// <summary>
        /// Weekend days from configuration, as DayOfWeek values (0 is Sunday, 6 is Saturday). They
        /// are excluded only when the series logic asks to skip weekends.
        /// </summary>
        private List<DayOfWeek> mWeekendDays;

        /// <summary>
        /// Creates the maps and reads the study duration settings and the weekend days from conf.
        /// ModalityStudyMap and modFacilityMap are stored as the references passed in.
        /// </summary>
        protected FullSearch(Dictionary<decimal, List<decimal>> ModalityStudyMap, Dictionary<decimal, List<decimal>> modFacilityMap, int MinimumStudyDuration,
                            bool useStudyModalityPriorities, SystemConfiguration conf)
		{
            this.ModalityStudyMap = ModalityStudyMap;
            this.mModalityDMMap = new Dictionary<string, ModalityTemplateDM>();
            this.mResourceDMMap = new Dictionary<string, ResourceTemplateDM>();

            mConf = conf;

            this.MinimumStudyDuration = mConf.MinimumStudyDuration;
            this.StudyDurationPercentModifier = mConf.StudyDurationPercentModifier;
            this.ModalityFacilityMap = modFacilityMap;

            this.mIsMultiTemplate = new Dictionary<decimal, bool>();

            this.mWeekendDays = new List<DayOfWeek>();
            // Each comma-separated entry must parse as an integer, or Int32.Parse throws
            // FormatException. An empty WeekendIntValues also throws, because it splits into one
            // empty entry. For example, "0,6" gives Sunday and Saturday.
            foreach( string weekendDay in conf.WeekendIntValues.Split(',' ))
                mWeekendDays.Add( (DayOfWeek)Int32.Parse( weekendDay ) );

            this.mUseStudyModalityPriorities = useStudyModalityPriorities;
            IncludeManualOnlyModalities = false;


		}

        /// <summary>
        /// Same as the full overload with keepOriginalStartTime false, so the start is rounded up
        /// to the bar interval.
        /// </summary>
        public List<List<ScheduleAptItem>> SearchMulti(List<int> AllowedIndicators, DateTime SearchStartDate, DateTime SearchEndDate,
                decimal Schema, decimal SchedulingGroupKey, int AllowedOverbookings, SearchDataSets dataSets,
                Dictionary<DayOfWeek, DateTime[]> advancedSettings, List<ResourceRequirement> requiredResources, decimal patientKey,
                bool searchConsecutive, bool sameFacilityFlag)
        {
            return SearchMulti(AllowedIndicators, SearchStartDate, SearchEndDate, Schema,
                SchedulingGroupKey, AllowedOverbookings, dataSets, advancedSettings, requiredResources, patientKey, searchConsecutive, sameFacilityFlag, false);
        }

        /// <summary>
        /// Entry point. It normalises the start and prepares the flags, signatures, person keys,
        /// conflicts and facility groups, then returns the result lists of the chosen strategy. A
        /// non-null requiredResources list from the caller is sorted in place.
        /// </summary>
        public List<List<ScheduleAptItem>> SearchMulti(List<int> AllowedIndicators, DateTime SearchStartDate, DateTime SearchEndDate,
                decimal Schema, decimal SchedulingGroupKey, int AllowedOverbookings, SearchDataSets dataSets,
                Dictionary<DayOfWeek, DateTime[]> advancedSettings, List<ResourceRequirement> requiredResources, decimal patientKey,
                bool searchConsecutive, bool sameFacilityFlag, bool keepOriginalStartTime)
        {
            log4netLogger.Debug("FullSearch SearchMulti");
            // The logging has its own try block, so a failure while formatting cannot stop the
            // search. A null AllowedIndicators or requiredResources throws inside it and is only
            // logged, because the null replacement comes later.
            if (log4netLogger.IsDebugEnabled)
            {
                try
                {
                    string indicators = String.Join(", ", AllowedIndicators);
                    log4netLogger.Debug("FullSearch SearchMulti AllowedIndicators = " + indicators);
                    log4netLogger.Debug(String.Format("FullSearch SearchMulti SearchStartDate = {0}, SearchEndDate = {1}.", SearchStartDate, SearchEndDate));
                    log4netLogger.Debug(String.Format("FullSearch SearchMulti Schema = {0}, SchedulingGroupKey = {1}, AllowedOverbookings = {2}", Schema, SchedulingGroupKey, AllowedOverbookings));
                    if ((advancedSettings != null) && (advancedSettings.Count > 0))
                    {
                        log4netLogger.Debug("FullSearch SearchMulti advancedSettings:");
                        foreach ( KeyValuePair< DayOfWeek, DateTime[] > dateTimePair in advancedSettings  )
                        {
                            string dateTimesStr = String.Join(", ", dateTimePair.Value);
                            log4netLogger.Debug( String.Format("FullSearch SearchMulti Day of week = {0}, DataTime[] = {1}", dateTimePair.Key, dateTimesStr ) );
                        }
                    }
                    log4netLogger.Debug(String.Format("FullSearch SearchMulti patientKey = {0}, searchConsecutive = {1}, sameFacilityFlag = {2}, keepOriginalStartTime = {3}",
                                                                patientKey, searchConsecutive, sameFacilityFlag, keepOriginalStartTime));
                    foreach (ResourceRequirement requiredResource in requiredResources)
                    {
                        log4netLogger.Debug(String.Format("FullSearch SearchMulti requiredResource = {0}", requiredResource));
                    }
                }
                catch (Exception ex)
                {
                    log4netLogger.Error("FullSearch SearchMulti failed writing SearchMulti logs", ex);
                }
            }

            // Created fresh for each call, so the pruned person lists and requirements it caches
            // last for one search only, unlike the instance template maps.
            PostFilterCacheHelper cacheHelper = new PostFilterCacheHelper();
            bool skipToEndAllowed = isSkipToEndAllowed(dataSets, mConf);

            // A null list becomes an empty one, so that getPersonKeysFromResources and the
            // allocation loops can iterate it.
            if (requiredResources == null)
            {
                requiredResources = new List<ResourceRequirement>();
            }
            else
            {
                // Sorts ascending by subset size, so the recursive allocator reaches requirements
                // with fewer candidate persons first. A requirement with 1 person sorts before one
                // with 3.
                requiredResources.Sort((a, b) => a.SubsetPersonKeys.Count - b.SubsetPersonKeys.Count);
            }

            // build start search time
            
            // should not include seconds
            if (SearchStartDate.Second > 0)
            {
                // Drops the seconds and then adds a minute, so 10:07:30 becomes 10:08:00. A start
                // on a whole minute is left as it is.
                SearchStartDate = SearchStartDate.AddSeconds(-SearchStartDate.Second);
                SearchStartDate = SearchStartDate.AddMinutes(1);
            }

            // should start at a round time, acccording to the sys configuration
            int calendar_increment_bar_interval = mConf.CalendarIncrementBarInterval;
            // Rounds up to the next multiple of the bar interval unless the caller keeps the
            // original start. With an interval of 15, 10:08 gives minInterval 0 and becomes 10:15,
            // and 10:50 gives 3 and becomes 11:00. An interval of 0 throws DivideByZeroException.
            if (SearchStartDate.Minute % calendar_increment_bar_interval != 0 && !keepOriginalStartTime)
            {
                int minInterval = SearchStartDate.Minute / calendar_increment_bar_interval;
                SearchStartDate = SearchStartDate.AddMinutes(-SearchStartDate.Minute);
                SearchStartDate = SearchStartDate.AddMinutes(calendar_increment_bar_interval * (minInterval + 1));
            }

            // Determine if scheduling templates for all studies are for the same modality
            foreach (decimal CurrModality in ModalityStudyMap.Keys)
            {
                // Fills mIsMultiTemplate for every modality before any search runs, because
                // SearchSingle reads it without a fallback.
                mIsMultiTemplate[CurrModality] = IsMultiTemplate(SchedulingGroupKey, CurrModality, dataSets.ModalityScheduleGroupSet);
            }

            DataRow[] studySeriesRows = null;
            // Series rows are loaded only when the request has a series. Otherwise studySeriesRows
            // stays null, which GetSeriesEndTime and SearchSingle treat as no series.
            bool containsASeries = containsSeries(dataSets.SPSDetailSet);
            if (containsASeries) studySeriesRows = getStudySeriesRows(dataSets.SPSDetailSet);

            // A series can need appointments after the requested end, so the signatures reach
            // its end as the template caches do.
            DateTime signatureEndDate = GetSeriesEndTime(studySeriesRows, SearchEndDate);
            // GetSeriesEndTime returns DateTime.MinValue for null rows, so this keeps the
            // requested end in that case. With a series whose largest MAXIMUM_MINUTES_AFTER is 120
            // and an end of 18:00, the signatures run to 20:00.
            if (signatureEndDate < SearchEndDate)
                signatureEndDate = SearchEndDate;
            Dictionary<DateTime, Dictionary<decimal, String>> modalitySignature =
                getModalitySignature(SearchStartDate, signatureEndDate, ModalityStudyMap.Keys.ToList());

            // The union of every requirement's persons, manual and auto. It is used for the
            // resource signature and passed down as the starting person list.
            List<decimal> personKeyList = getPersonKeysFromResources(requiredResources);
            Dictionary<DateTime, Dictionary<decimal, String>> resourceSignature =
                getResourceSignature(SearchStartDate, signatureEndDate, personKeyList);

            // Get all the scheduled studies at the patient and resource levels
            List<ScheduleAptItem> conflictingAppointments = buildConflictingAppointments(patientKey);

            //create the facilityList based on whether the user selected to search consecutive and same facility
            //if consecutive is true, then the if statement is skipped and will search all modalities at once
            //if consecutive is false and same facility is true, then the fac list is built by, "List<List<Decimal>> fac = ModalityFacilityMap.Values.ToList<List<Decimal>>();"
              List<List<Decimal>> fac = new List<List<Decimal>> { ModalityStudyMap.Keys.ToList() }; //new facility list with compatible modalities
            // Builds one group per facility, each holding all of that facility's modalities, in
            // place of the single group above. SearchEarliestTime and SearchByResourcePriority
            // then keep the earliest result among the facilities.
            if (searchConsecutive == false && sameFacilityFlag == true)
                fac = ModalityFacilityMap.Values.ToList<List<Decimal>>(); //this fac list will have all modalities in each facility within it. 

            // Stored before dispatch; GetEarliestValidTime reads it when resource priorities are
            // on.
            OriginalSearchEndDate = SearchEndDate;

            // Both flags select the combined search. Otherwise the resource flag alone selects
            // resource priority, the modality flag alone selects modality priority, and with
            // neither flag the plain earliest-time search runs.
            if (mUseStudyModalityPriorities && UseStudyResourcePriorities)
            {
                return SearchByModalityAndResourcePriority(SearchStartDate, SearchEndDate, fac, searchConsecutive, AllowedIndicators, Schema,
                            SchedulingGroupKey, AllowedOverbookings, dataSets, advancedSettings, requiredResources,
                            personKeyList, conflictingAppointments, studySeriesRows, modalitySignature, resourceSignature, cacheHelper);

            }
            else if(UseStudyResourcePriorities)
            {
                return SearchByResourcePriority(SearchStartDate, SearchEndDate, fac, searchConsecutive, AllowedIndicators, Schema,
                            SchedulingGroupKey, AllowedOverbookings, dataSets, advancedSettings, requiredResources, 
                            personKeyList, conflictingAppointments, studySeriesRows, modalitySignature, resourceSignature, cacheHelper);
            }
            else if (mUseStudyModalityPriorities)
            {
                return SearchByModalityPriority(SearchStartDate, SearchEndDate, fac, searchConsecutive, AllowedIndicators, Schema,
                            SchedulingGroupKey, AllowedOverbookings, dataSets, advancedSettings, requiredResources,
                            personKeyList, conflictingAppointments, studySeriesRows, modalitySignature, resourceSignature, cacheHelper);
            }
            else
            {
                return SearchEarliestTime(SearchStartDate, SearchEndDate, fac, searchConsecutive, AllowedIndicators, Schema,
                            SchedulingGroupKey, AllowedOverbookings, dataSets, advancedSettings, requiredResources, 
                            personKeyList, conflictingAppointments, studySeriesRows, modalitySignature, resourceSignature, cacheHelper);
            }            
        }

        /// <summary>
        /// Loops over start times. At each start it asks every facility group for its earliest full
        /// result, keeps the earliest of those, and stores it when the required persons can be
        /// allocated. It then resumes one interval after that result's start, rounded down to the
        /// interval. The loop ends at SearchEndDate, once SearchMaxResults lists are stored, or,
        /// when skip-to-end is allowed, at the first start that finds nothing. The returned lists
        /// are sorted by their earliest appointment.
        /// </summary>
        public List<List<ScheduleAptItem>> SearchEarliestTime(DateTime SearchStartDate, DateTime SearchEndDate,
                List<List<Decimal>> facilityList, bool searchConsecutive, List<int> AllowedIndicators, decimal Schema, decimal SchedulingGroupKey,
                int AllowedOverbookings, SearchDataSets dataSets, 
                Dictionary<DayOfWeek,DateTime[]> advancedSettings, List<ResourceRequirement> requiredResources, List<decimal> personKeyList,
                List<ScheduleAptItem> conflictingAppointments, DataRow[] studySeriesRows,
                Dictionary<DateTime, Dictionary<decimal, String>> modalitySignature, Dictionary<DateTime, Dictionary<decimal, String>> resourceSignature, PostFilterCacheHelper cacheHelper)
        {
            List<List<ScheduleAptItem>> listOfResultLists = new List<List<ScheduleAptItem>>();
            List<ScheduleAptItem> tmpListOfResults = new List<ScheduleAptItem>();

            int calendar_search_interval = mCalendarSearchInterval;
            int search_max_results = mSearchMaxResults;
            // False when a booking gap is configured or the request has a series. In that case a
            // failed probe only moves the start by one interval instead of ending the loop.
            bool skipToEndAllowed = isSkipToEndAllowed(dataSets, mConf);

            // going over all the lists in facilityList, and starts the search for that group only.
            while ((SearchStartDate.CompareTo(SearchEndDate) < 0))
            {
                List<ScheduleAptItem> tmpAptFinalList = new List<ScheduleAptItem>();

              // With consecutive search each group is tried as a whole, one modality at a time.
              // Otherwise each study may go to a different modality within the group.
              foreach (List<decimal> l in facilityList)
                {
                    if (searchConsecutive)
                    {
                        tmpListOfResults = SearchSingle(AllowedIndicators, SearchStartDate, SearchEndDate, Schema, SchedulingGroupKey, AllowedOverbookings,
                                                         dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments,
                                                         studySeriesRows, l, modalitySignature, resourceSignature, cacheHelper);
                    }
                    else
                    {
                        tmpListOfResults = SearchSingleNonConsecutive(AllowedIndicators, SearchStartDate, SearchEndDate, Schema, SchedulingGroupKey, AllowedOverbookings,
                                                         dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments,
                                                         studySeriesRows, l, modalitySignature, resourceSignature, cacheHelper);
                    }

                    // Keeps the result whose first appointment starts earliest, and on a tie the
                    // earlier group stays. For example, a facility found at 10:30 loses to a later
                    // facility found at 09:45.
                    if (tmpAptFinalList.Count == 0)
                        tmpAptFinalList = tmpListOfResults;
                    else if (tmpListOfResults.Count > 0 && tmpAptFinalList[0].StartTime > tmpListOfResults[0].StartTime)
                        tmpAptFinalList = tmpListOfResults;
                }


                // A first start of DateTime.MinValue marks a failed search, so only real results
                // are processed.
                if (tmpAptFinalList.Count > 0 && tmpAptFinalList[0].StartTime.CompareTo(DateTime.MinValue) != 0)
                {
                    // A result whose persons cannot be allocated is dropped. The start still moves
                    // past it, so the loop does not find the same result again.
                    bool resourceAllocated = AllocateResources(tmpAptFinalList, requiredResources, searchConsecutive, dataSets);

                    if (resourceAllocated)
                    {
                        listOfResultLists.Add(tmpAptFinalList);
                    }

                    // The start is rounded down to the interval before the step below. With an
                    // interval of 15 and a result at 10:40, the start goes to 10:30 and then to
                    // 10:45.
                    SearchStartDate = tmpAptFinalList[0].StartTime;

                    if (tmpAptFinalList[0].StartTime.Minute % calendar_search_interval != 0)
                    {
                        SearchStartDate = SearchStartDate.Subtract(new TimeSpan(0, (tmpAptFinalList[0].StartTime.Minute % calendar_search_interval), 0));
                    }


                    // Setting the start to the end, plus the step below, ends the loop once
                    // SearchMaxResults lists are stored; -1 disables the cap.
                    if (listOfResultLists.Count >= search_max_results && search_max_results != -1)
                    {
                        SearchStartDate = SearchEndDate;
                    }


                }
                else
                {
                    if (skipToEndAllowed)
                        SearchStartDate = SearchEndDate;
                }
                SearchStartDate = SearchStartDate.AddMinutes(calendar_search_interval);
            }

            // Sorted by each list's earliest appointment. In non-consecutive results every study
            // searches from the same start, so the first study need not be the earliest one.
            return listOfResultLists.OrderBy(result => result.Select(appointment => appointment.StartTime).Min()).ToList();

        }

        /// <summary>
        /// Priority search over modality combinations. Groups come in the order given by
        /// GetSortedSharedModalities or CreateModalitiesCombinations, which puts the lowest summed
        /// modality priority first. The loops run by day window, then group, then combination, then
        /// start time. Results are appended in that order and not re-sorted, so an earlier day's
        /// results come first and, within a day, those of earlier groups. The search stops as soon
        /// as SearchMaxResults lists are stored.
        /// </summary>
        public List<List<ScheduleAptItem>> SearchByModalityPriority(DateTime SearchStartDate, DateTime SearchEndDate,
                List<List<Decimal>> facilityList, bool searchConsecutive, List<int> AllowedIndicators, decimal Schema, decimal SchedulingGroupKey,
                int AllowedOverbookings, SearchDataSets dataSets,
                Dictionary<DayOfWeek, DateTime[]> advancedSettings, List<ResourceRequirement> requiredResources, List<decimal> personKeyList,
                List<ScheduleAptItem> conflictingAppointments, DataRow[] studySeriesRows,
                Dictionary<DateTime, Dictionary<decimal, String>> modalitySignature, Dictionary<DateTime, Dictionary<decimal, String>> resourceSignature, PostFilterCacheHelper cacheHelper)
        {

            if (log4netLogger.IsDebugEnabled)
                log4netLogger.Debug("FullSearch SearchPriority");
            List<List<ScheduleAptItem>> listOfResultLists = new List<List<ScheduleAptItem>>();

            //settings
            int calendar_search_interval = mCalendarSearchInterval;
            int search_max_results = mSearchMaxResults;
            bool skipToEndAllowed = isSkipToEndAllowed(dataSets, mConf);

            //prepare for pre filter (advance settings)
            DateTime searchEndTime = SearchEndDate;

            // The prefetch range reaches the series end when a series needs appointments after the
            // requested end.
            DateTime seriesEndTime = GetSeriesEndTime(studySeriesRows, SearchEndDate);
            if (seriesEndTime > SearchEndDate)
                searchEndTime = seriesEndTime;

            SPSIdentifier[] sps_codes = getSpsCodesByOrder(dataSets.SPSDetailSet, studySeriesRows);

            List<List<decimal[]>> combinationGroups;
            if (searchConsecutive)
            {
                // Consecutive search takes its groups from the subclass. Otherwise every per-study
                // modality assignment is built and grouped by summed priority.
                combinationGroups = GetSortedSharedModalities(facilityList, sps_codes, SchedulingGroupKey, dataSets.ModalityScheduleGroupSet );
            }
            else
            {
                combinationGroups = CreateModalitiesCombinations(facilityList, sps_codes, SchedulingGroupKey, dataSets);
            }

            // modsig keeps whatever the last search on this instance stored; this fetch happens
            // only while the field is still null.
            if (modsig == null)
                modsig = getModalitySignature(SearchStartDate, searchEndTime, ModalityStudyMap.Keys.ToList());
            resourceSig = resourceSignature;
            if (resourceSig == null)
                resourceSig = getResourceSignature(SearchStartDate, searchEndTime, personKeyList);

            //update the resource priorities before we start
            List<ResourceRequirement> requiredResourcesCopy = CopyResourceRequirement(requiredResources);

            // fill the modality and resource maps for the whole time range
            foreach (List<decimal[]> groupToPrefetch in combinationGroups)
            {
                foreach (decimal[] modalitiesToPrefetch in groupToPrefetch)
                {
                    for (int spsIndex = 0; spsIndex < sps_codes.Length; spsIndex++)
                    {
                        List<ResourceRequirement> spsRequirements = null;
                        if (requiredResourcesCopy != null)
                        {
                            // Requirements and persons for this study alone. personKeyList is
                            // reassigned here and by the ref call, so after the prefetch it no
                            // longer holds the caller's full list. GetEarliestValidTime recomputes
                            // its own list for each study later.
                            spsRequirements = getRelevantRequirements(requiredResourcesCopy, sps_codes[spsIndex].SPS_ID);
                            personKeyList = getPersonKeysFromResources(spsRequirements);
                        }

                        foreach (decimal modalityKey in modalitiesToPrefetch)
                        {
                            // Builds the template objects over the full range, from the start to
                            // the series end. Because the cache key holds no dates, the day-window
                            // probes later reuse objects that cover every day rather than objects
                            // built from the first window.
                            UpdateModalityDMMap(SchedulingGroupKey, sps_codes[spsIndex].SPS_CODE_KEY, modalityKey, Schema, SearchStartDate, searchEndTime, dataSets);
                            UpdateResourceDMMap(modalityKey, sps_codes[spsIndex], Schema, cacheHelper, SearchStartDate, searchEndTime, dataSets,
                                                ref personKeyList, ref spsRequirements, requiredResourcesCopy);
                            // Fresh copy for the next modality and study, because the pruning at
                            // this modality must not carry over to them.
                            requiredResourcesCopy = CopyResourceRequirement(requiredResources);
                        }
                    }
                }
            }

            // Day windows run only up to the requested end. The series tail beyond it is covered
            // by the prefetched templates, not by windows.
            List<Tuple<DateTime, DateTime>> searchIntervals = CreateDayIntervals(SearchStartDate, SearchEndDate);
            bool breakSearch = false;
            List<ScheduleAptItem> tmpListOfResults = new List<ScheduleAptItem>();
            // Lets GetEarliestValidTime stretch a window end by one study duration, up to the
            // requested end.
            SearchEndDateTime = SearchEndDate;

            foreach (Tuple< DateTime, DateTime > timeInterval in searchIntervals)
            {
                foreach (List<decimal[]> combinationGroup in combinationGroups)
                {
                    List<decimal[]> combinationList = combinationGroup;
                    DateTime searchStart = timeInterval.Item1;
                    DateTime searchEnd = timeInterval.Item2;

                    // Only for consecutive search or a single study are combinations re-ordered by
                    // earliest result, with those that have no result in this window dropped.
                    if (searchConsecutive || sps_codes.Length == 1)
                    {
                        combinationList = SortCombinationGroupByEarliestTime(combinationList, searchStart, searchEnd, searchConsecutive, AllowedIndicators, Schema,
                                                    SchedulingGroupKey, AllowedOverbookings, dataSets, advancedSettings,
                                                    requiredResources, personKeyList,
                                                    conflictingAppointments, studySeriesRows,
                                                    modalitySignature, resourceSignature, cacheHelper);
                    }

                    foreach (decimal[] combination in combinationList)
                    {
                        // Each combination starts again from the day window's start.
                        searchStart = timeInterval.Item1;
                        searchEnd = timeInterval.Item2;

                        // The second bound stops the probes once the search start reaches the
                        // requested end.
                        while ((searchStart.CompareTo(searchEnd) < 0) && (searchStart < SearchEndDate))
                        {
                            if (searchConsecutive)
                            {
                                tmpListOfResults = SearchSingle(AllowedIndicators, searchStart, searchEnd, Schema, SchedulingGroupKey, AllowedOverbookings,
                                                        dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments,
                                                        studySeriesRows,
                                                        combination, modalitySignature, resourceSignature, cacheHelper);
                            }
                            else
                            {
                                tmpListOfResults = SearchSingleByModalitySet(combination, AllowedIndicators, searchStart, searchEnd, Schema, SchedulingGroupKey, AllowedOverbookings,
                                                     dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments,
                                                     studySeriesRows, null,
                                                     modalitySignature, resourceSignature, cacheHelper);
                            }

                            // A result counts only if it is real and starts before the window end;
                            // a later start is left for the next day's window.
                            if (tmpListOfResults.Count > 0 && tmpListOfResults[0].StartTime.CompareTo(DateTime.MinValue) != 0 &&
                                tmpListOfResults[0].StartTime.CompareTo(searchEnd) < 0)
                            {
                                bool resourceAllocated = AllocateResources(tmpListOfResults, requiredResources, searchConsecutive, dataSets);
                                
                                if (resourceAllocated)
                                {
                                    listOfResultLists.Add(tmpListOfResults);
                                }

                                searchStart = tmpListOfResults[0].StartTime;

                                if (tmpListOfResults[0].StartTime.Minute % calendar_search_interval != 0)
                                {
                                    searchStart = searchStart.Subtract(new TimeSpan(0, (tmpListOfResults[0].StartTime.Minute % calendar_search_interval), 0));
                                }

                                // The cap is checked after each stored list. breakSearch then
                                // leaves the start loop, the combination loop, the group loop and
                                // the day loop in turn.
                                if (listOfResultLists.Count >= search_max_results && search_max_results != -1)
                                {
                                    breakSearch = true;
                                    searchStart = SearchEndDate;
                                    if (log4netLogger.IsDebugEnabled)
                                    {
                                        log4netLogger.Debug(String.Format("FullSearch SearchPriority Reached SearchMaxResults({0}), listOfResults.Count = {1}",
                                                                            search_max_results, listOfResultLists.Count));
                                    }
                                }
                            }
                            else
                            {
                                if (skipToEndAllowed)
                                {

                                    if (log4netLogger.IsDebugEnabled)
                                        log4netLogger.Debug("FullSearch SearchPriority searchStart = searchEnd");
                                    searchStart = searchEnd;
                                }
                            }
                            searchStart = searchStart.AddMinutes(calendar_search_interval);
                        }
                        if (breakSearch)
                            break;
                    }

                    // Once SearchMaxResults is reached, no later group or day is searched.
                    if (breakSearch)
                    {
                        break;
                    }
                }

                if (breakSearch)
                {
                    break;
                }
            }

            // Cleared so that searches which do not set it do not stretch their windows.
            SearchEndDateTime = DateTime.MinValue;
            return listOfResultLists;
        }


        //sorts the combination group for better finding the earliest result
        private List<decimal[]> SortCombinationGroupByEarliestTime(List<decimal[]> group, DateTime searchStart, DateTime searchEnd,
                 bool searchConsecutive, List<int> AllowedIndicators, decimal Schema, decimal SchedulingGroupKey, int AllowedOverbookings, SearchDataSets dataSets, 
                Dictionary<DayOfWeek, DateTime[]> advancedSettings, List<ResourceRequirement> requiredResources, List<decimal> personKeyList,
                List<ScheduleAptItem> conflictingAppointments, DataRow[] studySeriesRows,
                Dictionary<DateTime, Dictionary<decimal, String>> modalitySignature, Dictionary<DateTime, Dictionary<decimal, String>> resourceSignature, PostFilterCacheHelper cacheHelper)
        {
            // Probes each combination for its earliest full result in the window, then returns the
            // combinations ordered by that start. Combinations with no full result are left out,
            // so the returned list can be shorter than the group or empty, and the caller then
            // searches only what is returned for that day.
            List<Tuple<decimal[], List<ScheduleAptItem>>> groupToAppointmentsMap = new List<Tuple<decimal[], List<ScheduleAptItem>>>();
            List<decimal[]> sortedCombinationGroup = new List<decimal[]>();
            List<ScheduleAptItem> tmpListOfResults = new List<ScheduleAptItem>();

            foreach (decimal[] combination in group)
            {
                if (searchConsecutive)
                {
                    // Only the first modality of the combination is searched here, as a single
                    // facility group, through the earliest-time search.
                    List<List<decimal>> facilityList = new List<List<decimal>>();
                    facilityList.Add(new List<decimal>() { combination[0] });
                    int tmpSearchMaxResults = mSearchMaxResults;
                    // Limits the nested search to one result list; the field is restored right
                    // after the call.
                    mSearchMaxResults = 1;
                    List<List<ScheduleAptItem>> results = SearchEarliestTime( searchStart, searchEnd, facilityList, 
                                            searchConsecutive, AllowedIndicators, Schema, SchedulingGroupKey, AllowedOverbookings, 
                                            dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments, 
                                            studySeriesRows, modalitySignature, resourceSignature, cacheHelper);
                    mSearchMaxResults = tmpSearchMaxResults;

                    // Reset so that a combination without results is not judged by the previous
                    // combination's list.
                    tmpListOfResults = null;

                    if (results.Count > 0)
                    {
                        tmpListOfResults = results[0];
                    }
                }
                else
                {
                    // Steps the start by the search interval until one probe places every study.
                    // With an interval of 15, the probes start at 08:00, 08:15, 08:30 and so on
                    // within the window.
                    DateTime tempSearchStart = searchStart;
                    while (tempSearchStart < searchEnd)
                    {
                        tmpListOfResults = SearchSingleByModalitySet(combination, AllowedIndicators, tempSearchStart, searchEnd, Schema, SchedulingGroupKey, AllowedOverbookings,
                                                     dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments,
                                                     studySeriesRows, null, modalitySignature, resourceSignature, cacheHelper);

                        if (tmpListOfResults != null && tmpListOfResults.Count == combination.Length && tmpListOfResults[0].StartTime.CompareTo(DateTime.MinValue) != 0)
                        {
                            break;
                        }
                        else
                            tempSearchStart = tempSearchStart.AddMinutes(mCalendarSearchInterval);
                    }
                }

                // A full result has one appointment per modality position and a real first start.
                if (tmpListOfResults != null && tmpListOfResults.Count == combination.Length &&
                    tmpListOfResults[0].StartTime.CompareTo(DateTime.MinValue) != 0)
                {
                    groupToAppointmentsMap.Add(new Tuple<decimal[], List<ScheduleAptItem>>(combination, tmpListOfResults));
                }
            }

            // OrderBy is stable, so combinations with equal first starts keep their group order.
            groupToAppointmentsMap = groupToAppointmentsMap.OrderBy(a => a.Item2[0].StartTime).ToList();
            sortedCombinationGroup = groupToAppointmentsMap.Select(item => item.Item1).ToList();
            
            return sortedCombinationGroup;
        }

        /// <summary>
        /// Splits the range into day windows. The first window starts at the search start, later
        /// ones at midnight, and each ends at 23:59:59 of its day, the last at the requested end.
        /// Example: Mon 10:00 to Wed 08:00 gives Mon 10:00–23:59:59, Tue 00:00–23:59:59 and Wed
        /// 00:00–08:00. A start at or after the end gives an empty list.
        /// </summary>
        private List<Tuple< DateTime, DateTime >> CreateDayIntervals(DateTime SearchStartDate, DateTime SearchEndDate)
        {
            List< Tuple < DateTime, DateTime > > dayIntervals = new List< Tuple< DateTime, DateTime > >();
            
            DateTime tmpStart = SearchStartDate;
            DateTime tmpEnd = (tmpStart.Date).Add(new TimeSpan(23, 59, 59));
            while (tmpStart < SearchEndDate)
            {
                dayIntervals.Add(Tuple.Create(tmpStart, tmpEnd < SearchEndDate ? tmpEnd : SearchEndDate));
                // Later windows start at midnight even when the first one started mid-day. The
                // loop ends once the next midnight reaches the requested end, so an end exactly at
                // midnight adds no empty window.
                tmpStart = (tmpStart.Date).AddDays(1);
                tmpEnd = (tmpStart.Date).Add(new TimeSpan(23, 59, 59));
            }

            return dayIntervals;
        }

        // Creates lists of all possible combinations of modalities given a temporal facility modality map
        // each combination is sorted by the modality indicator priority
        private List<List<decimal[]>> CreateModalitiesCombinations(List<List<Decimal>> facilityList, SPSIdentifier[] spsCodes, decimal SchedulingGroupKey, SearchDataSets dataSets)
        {
            if (log4netLogger.IsDebugEnabled)
                log4netLogger.Debug("FullSearch CreateModalitiesCombinations");

            List<ModalityIdentifier[]> combinations = new List<ModalityIdentifier[]>();

            foreach (List<decimal> modalitiesInFacility in facilityList)
            {
                List<decimal> spsMissingModalities = new List<decimal>();
                Dictionary<decimal, ModalityIdentifier[]> spsToModalities = new Dictionary<decimal, ModalityIdentifier[]>();
                for (int i = 0; i < spsCodes.Length; i++)
                {
                    SPSIdentifier spsCode = spsCodes[i];
                    // The ModalityStudyMap keys that lie in this facility, kept in the map's
                    // order.
                    decimal[] currentFacilityCompatibleModalitiesKeys = ModalityStudyMap.Where(val => modalitiesInFacility.Contains(val.Key)).Select(val => val.Key).ToArray();
                    // Keyed by the study's SPS_ID. The positions in each combination follow this
                    // dictionary's enumeration order, which SearchSingleByModalitySet matches
                    // against getSpsCodesByOrder.
                    spsToModalities[spsCode.SPS_ID] = GetModalities(SchedulingGroupKey, currentFacilityCompatibleModalitiesKeys, spsCode.SPS_CODE_KEY, dataSets.ModalityScheduleGroupSet);
                    // A study with no modality in this facility is logged. If the array is empty,
                    // this facility yields no combinations, because that study's counter never
                    // reaches a valid index.
                    if (spsToModalities[spsCode.SPS_ID] == null || spsToModalities[spsCode.SPS_ID].Length == 0)
                    {
                        spsMissingModalities.Add(spsCode.SPS_CODE_KEY);
                        log4netLogger.Error(String.Format("FullSearch CreateModalitiesCombinations, no modalities for sps {0}", spsCode.SPS_CODE_KEY));
                        continue;
                    }
                }

                List<ModalityIdentifier[]> combinationsPerFacility = CreateModalitiesCombinations(spsToModalities);
                combinations.AddRange(combinationsPerFacility);
            }

            if (combinations.Count == 0 )
            {
                log4netLogger.Error("FullSearch CreateModalitiesCombinations no combinations found ");
            }

            // Groups combinations by the sum of their modality priorities, and ordering by key
            // puts lower sums first. A combination with priorities 1 and 1 (sum 2) sits in a group
            // ahead of one with 1 and 2 (sum 3).
            var groupedCombinations = combinations.GroupBy(a => a.Select(b => b.Priority).ToArray().Sum());
            groupedCombinations = groupedCombinations.OrderBy(a => a.Key).ToList();


            PrintCombinationsToLog(groupedCombinations, dataSets.ModalitySet);

            List<List<decimal[]>> result = new List<List<decimal[]>>();

            foreach (var c in groupedCombinations)
            {
                // Each group becomes a list of modality key arrays, with one key per study
                // position.
                List<decimal[]> keys = c.Select(combination => combination.Select(modalityIdentifier => modalityIdentifier.Key).ToArray()).ToList();
                
                //sorts the group by the least modality change
                keys = keys.OrderBy(x => CountKeyChanges(x)).ToList();

                result.Add(keys);
            }

            return result;
        }

        /// <summary>
        /// Counts the positions where the key differs from the one before, so [3, 3, 4, 3] gives 2.
        /// Staying on one modality gives 0, which sorts those combinations first within a priority
        /// group.
        /// </summary>
        private int CountKeyChanges(Decimal[] keys)
        {
            if (keys.Length == 0) return 0;

            int count = 0;

            for (int i = 1; i < keys.Length; i++ )
            {
                count += (keys[i] != keys[i - 1]) ? 1 : 0;
            }

            return count;
        }

        //returns TRUE if all sps results were allocated
        private bool AllocateResources(List<ScheduleAptItem> CurrRes, List<ResourceRequirement> requiredResources, bool searchConsecutive, SearchDataSets dataSets)
        {
            // Items without requirements for their study are skipped. The first item that cannot
            // be allocated returns false, and the items before it keep the allocations already
            // written to them.
            foreach (ScheduleAptItem item in CurrRes)
            {
                List<ResourceRequirement> filteredRequirements = getRelevantRequirements(requiredResources, item.SPS_ID);
                if (filteredRequirements.Count > 0)
                {
                    item.SelectedResourceAllocation = AllocateResources(item, filteredRequirements, dataSets);

                    if (item.SelectedResourceAllocation == null)
                        return false;
                }
            }

            return true;
        }

        //returns the allocation, or null if not all resources could be allocated
        private Dictionary<decimal, decimal> AllocateResources(ScheduleAptItem item, List<ResourceRequirement> filteredRequirements, SearchDataSets dataSets)
        {
            // Candidates are limited to the persons that the search found valid at this
            // appointment's time.
            List<decimal> resourcesPool = item.ValidResources;
            foreach (ResourceRequirement requirement in filteredRequirements)
            {
                // Shuffles the candidate order in place. These requirement objects are the
                // caller's own, filtered by study, so equally valid persons are chosen at random
                // and the new order stays on those objects.
                if (requirement.SubsetPersonKeys.Count > 1)
                {
                    SearchHelper.Shuffle<decimal>(requirement.SubsetPersonKeys);
                }
            }
            return AllocateResources(resourcesPool, filteredRequirements, 0, new List<decimal>(), new Dictionary<decimal, decimal>());
        }

        //recursive function that tries and allocate resources for the required resources in the list
        //returns null if not all required resources could be allocated for the current appointment
        private Dictionary<decimal, decimal> AllocateResources(List<decimal> resourcesPool, List<ResourceRequirement> requiredResources, int currentRequirement, List<decimal> usedResources, Dictionary<decimal, decimal> currentAllocation)
        {
            // Depth-first backtracking. At each depth it tries that requirement's persons in
            // order, skipping any person used at a shallower depth or missing from the pool. The
            // last depth returns a new one-entry dictionary, and each level adds its own entry on
            // the way back. Example: R1 {A, B}, R2 {A}, pool {A, B}. R1 takes A and R2 finds A
            // used, returning null. R1 frees A and takes B, then R2 takes A, giving {R2: A, R1:
            // B}.
            ResourceRequirement currReq = requiredResources[currentRequirement];
            foreach (decimal resource in currReq.SubsetPersonKeys)
            {
                if (usedResources.Contains(resource))
                {
                    continue;
                }
                //if the resource is not valid for the current appointment, skip it
                if (!resourcesPool.Contains(resource))
                {
                    continue;
                }
                //if this is the last requirement, then we already know that the first appointment is operational for resource.PersonKey
                if ((currentRequirement + 1) == requiredResources.Count)
                {
                    Dictionary<decimal, decimal> newAllocation = new Dictionary<decimal, decimal>();
                    newAllocation.Add(currReq.RequirementKey, resource);
                    return newAllocation;
                }
                // the function compares the resources arrays rather then assigned resources 1 by 1
                // therefore, the order is essential - to handle priorities
                usedResources.Add(resource);
                currentAllocation = AllocateResources(resourcesPool, requiredResources, currentRequirement + 1, usedResources, currentAllocation);
                // if this the selected resource raises a conflict in the next requirement, try another combination
                if (currentAllocation == null)
                {
                    usedResources.Remove(resource);
                    continue;
                }
                currentAllocation.Add(currReq.RequirementKey, resource);
                return currentAllocation;
            }
            
            // No person fits this requirement given the choices above it, so the caller
            // backtracks.
            return null;
        }

        private bool IsConsecutiveSeries(DataRow[] studySeriesRows)
        {
            decimal minimumMinutesBefore = new decimal();
            foreach (DataRow row in studySeriesRows)
            {
                if (row["MINIMUM_MINUTES_BEFORE"] != null)
                {
                    minimumMinutesBefore = (decimal)row["MINIMUM_MINUTES_BEFORE"];
                    if (minimumMinutesBefore == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Skip-to-end means a failed probe ends the current window at once. It is off when a
        /// booking gap is configured or the request contains a series; in both cases
        /// GetEarliestValidTime reshapes each probe's window around the appointments already
        /// placed.
        /// </summary>
        private bool isSkipToEndAllowed(SearchDataSets dataSets, SystemConfiguration mConf)
        {
            if (mConf.AllowedBookingTimeSpanGap > 0)
                return false;

            if (containsSeries(dataSets.SPSDetailSet))
                return false;

            return true;
        }

        // this search should try to schedule all the studies for a modality group, in a sequence
        public List< ScheduleAptItem > SearchSingle( List<int> AllowedIndicators,
                DateTime SearchStartDate, DateTime SearchEndDate,
                decimal Schema, 
                decimal SchedulingGroupKey,
                int AllowedOverbookings,
                SearchDataSets dataSets,
                Dictionary<DayOfWeek,DateTime[]> advancedSettings,
                List<ResourceRequirement> requiredResources,
                List<decimal> personKeyList, //ids of people to be used in this search priority order
                List<ScheduleAptItem> conflictingAppointments, //already scheduled appointments that must be considered for the search criteria
                DataRow[] studySeriesRows,
                IEnumerable<decimal> modalitySubset, //modality to target
                PostFilterCacheHelper cacheHelper)
        {
            // A direct call has not been through SearchMulti, which sets the template flags.
            foreach (decimal CurrModality in ModalityStudyMap.Keys)
                mIsMultiTemplate[CurrModality] = IsMultiTemplate(SchedulingGroupKey, CurrModality, dataSets.ModalityScheduleGroupSet);
            // Passing null signatures makes the private overload fetch them for exactly this
            // range.
            return SearchSingle(AllowedIndicators, SearchStartDate, SearchEndDate, Schema, SchedulingGroupKey, AllowedOverbookings, dataSets, advancedSettings,
                    requiredResources, personKeyList, conflictingAppointments, studySeriesRows, modalitySubset, null, null, cacheHelper);
        }

        /// <summary>
        /// Consecutive search, with every study on one modality. Modalities are tried with the most
        /// studies first. For each, one or more study orderings go through SearchPemutation, and
        /// the result whose first appointment starts earliest wins. A result that starts exactly at
        /// SearchStartDate ends the search, since none can be earlier.
        /// </summary>
        private List< ScheduleAptItem > SearchSingle(List<int> AllowedIndicators,
                DateTime SearchStartDate, DateTime SearchEndDate,
                decimal Schema,
                decimal SchedulingGroupKey,
                int AllowedOverbookings,
                SearchDataSets dataSets,
                Dictionary<DayOfWeek, DateTime[]> advancedSettings,
                List<ResourceRequirement> requiredResources,
                List<decimal> personKeyList, //ids of people to be used in this search priority order
                List<ScheduleAptItem> conflictingAppointments, //already scheduled appointments that must be considered for the search criteria
                DataRow[] studySeriesRows,
                IEnumerable<decimal> modalitySubset, //modality to target
                Dictionary<DateTime, Dictionary<decimal, String>> modalitySignatureSet,
                Dictionary<DateTime, Dictionary<decimal, String>> resourceSignatureSet,
                PostFilterCacheHelper cacheHelper)
        {
            List<ScheduleAptItem> resultList = new List<ScheduleAptItem>();
            List<ScheduleAptItem> finalResultList = new List<ScheduleAptItem>();

            // Overwrites the shared signature fields, and fetches new ones for this range when
            // none were passed.
            resourceSig = resourceSignatureSet;
            modsig = modalitySignatureSet;
            if (modsig == null)
                modsig = getModalitySignature(SearchStartDate, SearchEndDate, ModalityStudyMap.Keys.ToList());
            if (resourceSig == null)
                resourceSig = getResourceSignature(SearchStartDate, SearchEndDate, personKeyList);

            //get modality order
            IEnumerable<decimal> modalityOrder = GetSortedModalities(modalitySubset);

            SPSIdentifier[] sps_codes = getSpsCodesByOrder(dataSets.SPSDetailSet, studySeriesRows);
            foreach (decimal CurrModality in modalityOrder)
            {
                
                // access each field
                if (ModalityStudyMap[CurrModality].Count != sps_codes.Length)
                {
                    // With three studies, a modality whose study list has two entries is skipped.
                    continue;
                }

                // going over all the permutations of the sps codes, as defined in the schedule template
                // this is for a case that the same template was scheduled for multiple studies in this modality group
                Facet.Combinatorics.Permutations< SPSIdentifier > permutations = new Permutations< SPSIdentifier >( sps_codes );

                // Only modalities with more than one template get more than the first ordering.
                bool checkAllPermutations = mIsMultiTemplate[CurrModality];
                // Read from configuration, with 50 as the default. The counter is checked after
                // each search and before it is incremented, so a limit of 50 lets up to 52
                // orderings run. A limit of 1 lets up to 3 run, all with the unpermuted order.
                int maxPermutations = mConf.getInt("MaxSearchPermutationCount", 50);
                // limit total ordering permutations to 50.
                if (mConf.KeepSPSOrderInSearch || studySeriesRows != null)
                    maxPermutations = 1;
                
                int permutationCounter = 0;
                foreach ( IList< SPSIdentifier > permutation in permutations ) {
                    SPSIdentifier[] p_sps_codes;
                    // With a fixed order or a series, every iteration searches the original study
                    // order.
                    if (mConf.KeepSPSOrderInSearch || studySeriesRows != null)
                    {
                        p_sps_codes = sps_codes;
                    }
                    else
                    {
                        p_sps_codes = permutation.ToArray();
                    }

                    // Passes the best start found so far, and SearchPemutation re-anchors a chain
                    // at a later start only while that start is still before it. DateTime.MaxValue
                    // sets no bound.
                    if (finalResultList.Count > 0)
                    {
                        resultList = SearchPemutation(AllowedIndicators, SearchStartDate, SearchEndDate, p_sps_codes, CurrModality, Schema,
                            SchedulingGroupKey, AllowedOverbookings, finalResultList[0].StartTime, dataSets, advancedSettings, requiredResources, personKeyList,
                            conflictingAppointments, studySeriesRows, cacheHelper);
                    }
                    else
                    {
                        resultList = SearchPemutation(AllowedIndicators, SearchStartDate, SearchEndDate, p_sps_codes, CurrModality, Schema,
                            SchedulingGroupKey, AllowedOverbookings, DateTime.MaxValue, dataSets, advancedSettings, requiredResources, personKeyList,
                            conflictingAppointments, studySeriesRows, cacheHelper);
                    }

                    if (resultList.Count > 0 && resultList[0].StartTime.CompareTo(DateTime.MinValue) != 0)
                    {
                        if (finalResultList.Count == 0)
                        {
                            finalResultList = resultList; // no results so far, take what we have_
                            if (finalResultList[0].StartTime.CompareTo(SearchStartDate) == 0) // no need to look further
                            {
                                break;
                            }
                        }
                        else
                        {
                            // A later ordering replaces the best only with a strictly earlier
                            // first start, so on a tie the first one found stays.
                            if (finalResultList[0].StartTime.CompareTo(resultList[0].StartTime) > 0)
                            {
                                finalResultList = resultList;
                                if (finalResultList[0].StartTime.CompareTo(SearchStartDate) == 0) // no need to look further
                                {
                                    break;
                                }
                            }
                        }
                        resultList = new List<ScheduleAptItem>();
                    }

                    if (checkAllPermutations == false)
                    {
                        break;
                    }

                    if (permutationCounter > maxPermutations)
                    {
                        break;
                    }
                    permutationCounter++;
                }

                if (finalResultList.Count > 0)
                {
                    if (finalResultList[0].StartTime.CompareTo(SearchStartDate) == 0) // no need to look further
                    {
                        break;
                    }
                }
            }

            return finalResultList;
        }

        /// <summary>
        /// Orders modalities by most studies first, then by lowest key: for {7: 2 studies, 3: 2
        /// studies, 9: 1 study} the order is 3, 7, 9. The subset filter keeps that order, and the
        /// query is evaluated lazily when the caller enumerates it.
        /// </summary>
        private IEnumerable<decimal> GetSortedModalities(IEnumerable<decimal > modalitySubset)
        {
            IEnumerable<decimal> sortedModalities = ModalityStudyMap.OrderByDescending(val => val.Value.Count).ThenBy(val => val.Key).Select(val => val.Key);
            if (modalitySubset != null)
                sortedModalities = sortedModalities.Where(val => modalitySubset.Contains(val));
            return sortedModalities; 
        }

        public List<ScheduleAptItem> SearchSingleNonConsecutive(List<int> AllowedIndicators,
                DateTime SearchStartDate, DateTime SearchEndDate,
                decimal Schema,
                decimal SchedulingGroupKey,
                int AllowedOverbookings,
                SearchDataSets dataSets,
                Dictionary<DayOfWeek, DateTime[]> advancedSettings,
                List<ResourceRequirement> requiredResources,
                List<decimal> personKeyList, //ids of people to be used in this search priority order
                List<ScheduleAptItem> conflictingAppointments, //already scheduled appointments that must be considered for the search criteria
                DataRow[] studySeriesRows,
                IEnumerable< decimal > modalitySubset,
                PostFilterCacheHelper cacheHelper)
        {
            return SearchSingleNonConsecutive(AllowedIndicators, SearchStartDate, SearchEndDate, Schema, SchedulingGroupKey, AllowedOverbookings,
                dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments, studySeriesRows, modalitySubset, null, null, cacheHelper);
        }

        /// <summary>
        /// Non-consecutive search. It places studies one at a time in getSpsCodesByOrder order,
        /// each on the allowed modality where it starts earliest. Every study searches from
        /// SearchStartDate, or from the end of the previous study when KeepSPSOrderInSearch is on,
        /// so studies can come back out of time order. A placement that overlaps a conflicting or
        /// already placed appointment is searched again after that appointment. If any study cannot
        /// be placed, the result is empty.
        /// </summary>
        private List<ScheduleAptItem> SearchSingleNonConsecutive(List<int> AllowedIndicators,
                DateTime SearchStartDate, DateTime SearchEndDate,
                decimal Schema,
                decimal SchedulingGroupKey,
                int AllowedOverbookings,
                SearchDataSets dataSets,
                Dictionary<DayOfWeek, DateTime[]> advancedSettings,
                List<ResourceRequirement> requiredResources,
                List<decimal> personKeyList, //ids of people to be used in this search priority order
                List<ScheduleAptItem> conflictingAppointments, //already scheduled appointments that must be considered for the search criteria
                DataRow[] studySeriesRows,
                IEnumerable< decimal > modalitySubset,
                Dictionary<DateTime, Dictionary<decimal, String>> modalitySignatureSet,
                Dictionary<DateTime, Dictionary<decimal, String>> resourceSignatureSet,
                PostFilterCacheHelper cacheHelper)
        {
            List<ScheduleAptItem> resultList = new List<ScheduleAptItem>();
            List<ScheduleAptItem> finalResultList = new List<ScheduleAptItem>();

            modsig = modalitySignatureSet;
            resourceSig = resourceSignatureSet;
            if (modsig == null)
                modsig = getModalitySignature(SearchStartDate, SearchEndDate, ModalityStudyMap.Keys.ToList());
            if (resourceSig == null)
                resourceSig = getResourceSignature(SearchStartDate, SearchEndDate, personKeyList);

            // Modalities in ModalityStudyMap's order, limited to the subset when one is given.
            IEnumerable< decimal > modalityOrder = ModalityStudyMap.Select(val => val.Key);
            decimal[] modalities;
            if (modalitySubset != null)
            {
                modalities = modalityOrder.Where(mod => modalitySubset.Contains(mod)).ToArray();
            }
            else
            {
                modalities = modalityOrder.ToArray();
            }

            SPSIdentifier[] sps_codes = getSpsCodesByOrder(dataSets.SPSDetailSet, studySeriesRows);

            // A copy, so the studies placed here can be added as conflicts without changing the
            // caller's list.
            List<ScheduleAptItem> conflictsList =  new List<ScheduleAptItem>(conflictingAppointments);

            //for each study
            int preparationTimeout = 0;
            // The preparation state carried from one placed study to the next through
            // SearchInModalities.
            for ( int i = 0; i < sps_codes.Length; i++ )
            {
                SPSIdentifier spsCode = sps_codes[i];
                // Placeholder built from SearchStartDate; only its EndTime is read, as the start
                // of the first probe.
                ScheduleAptItem currentSearchResult = new ScheduleAptItem(SearchStartDate,SearchStartDate,"",0,0,0);
                if (mConf.KeepSPSOrderInSearch && resultList.Count > 0)
                {
                    currentSearchResult = new ScheduleAptItem(resultList.Last().EndTime, resultList.Last().EndTime, "", 0, 0, 0);
                }
                ScheduleAptItem currentStudyResult = null;
                int preparationTimeoutBeforeCurrentSearch = preparationTimeout;
                //search while there are conflicts
                while ( currentSearchResult != null ) {
                    // Restores the state held before this study, so a placement rejected for
                    // overlap leaves no state behind.
                    preparationTimeout = preparationTimeoutBeforeCurrentSearch;
                    // Each retry starts at the end of the overlapping appointment found on the
                    // previous pass. Example: a result at 10:00–10:30 that overlaps both
                    // 09:50–10:20 and 10:10–10:40 is searched again from 10:40.
                    DateTime currentStudySearchStart = currentSearchResult.EndTime;
                    DateTime currentStudySearchEnd = SearchEndDate;
                    decimal[] modalitiesCopy = modalities;
                    
                    if (!IncludeManualOnlyModalities)
                    {
                        modalitiesCopy = FilterManualOnly(modalities, spsCode.SPS_CODE_KEY, dataSets.ModalityScheduleGroupSet, SchedulingGroupKey);
                    }
                    // Passes the studies placed so far as the scheduled appointments. They feed
                    // the same-modality preparation check and the booking-gap window.
                    currentStudyResult = SearchInModalities(AllowedIndicators, currentStudySearchStart, currentStudySearchEnd, spsCode, modalitiesCopy, Schema, SchedulingGroupKey, AllowedOverbookings,
                                                            dataSets, studySeriesRows, advancedSettings, requiredResources, personKeyList, resultList, cacheHelper, ref preparationTimeout);

                    if (currentStudyResult != null)
                    {
                        currentSearchResult = findLatestConflictingAppointment(currentStudyResult, conflictsList);
                    }
                    else
                    {
                        // One study that cannot be placed fails the whole request: the partial
                        // list is cleared and the outer loop stops below.
                        resultList.Clear();
                        conflictsList = new List<ScheduleAptItem>(conflictingAppointments);
                        break;
                    }
                }
                if (currentStudyResult == null)
                {
                    break;
                }

                // The placed study becomes a conflict for the studies after it, so two studies of
                // one request cannot overlap.
                resultList.Add(currentStudyResult);
                conflictsList.Add(currentStudyResult);
            }

            return resultList;
        }

        /// <summary>
        /// Batch variant of SearchMulti. It rounds the start the same way, then runs the
        /// non-consecutive earliest-time search over every compatible modality with no patient
        /// conflicts, persons, series or weekday settings. It sets mCalendarSearchInterval from
        /// conf for this search and for later ones on the instance, and it uses the instance's
        /// SearchMaxResults. mIsMultiTemplate is not filled, and the non-consecutive path does not
        /// read it.
        /// </summary>
        public List<List<ScheduleAptItem>> SearchMultiForBatch(List<int> AllowedIndicators, DateTime SearchStartDate, DateTime SearchEndDate, decimal Schema, decimal SchedulingGroupKey, int AllowedOverbookings,
                                                                DataSet modalityScheduleGroupSet, DataSet scheduleTemplateSet, DataSet spsDetailSet, DataSet spsCodesSet,
                                                                DataSet modalityDurationSet, DataSet modalitySet, DataSet holidaySet, SystemConfiguration conf)
        {
            List<List<ScheduleAptItem>> tmpRes = new List<List<ScheduleAptItem>>();

            if (SearchStartDate.Second > 0)
            {
                SearchStartDate = SearchStartDate.AddSeconds(-SearchStartDate.Second);
                SearchStartDate = SearchStartDate.AddMinutes(1);
            }

            int calendar_increment_bar_interval = conf.CalendarIncrementBarInterval;
            int calendar_search_interval = conf.CalendarSearchInterval;

            // Same rounding as SearchMulti, without the option to keep the original start.
            if (SearchStartDate.Minute % calendar_increment_bar_interval != 0)
            {
                int minInterval = SearchStartDate.Minute / calendar_increment_bar_interval;
                SearchStartDate = SearchStartDate.AddMinutes(-SearchStartDate.Minute);
                SearchStartDate = SearchStartDate.AddMinutes(calendar_increment_bar_interval * (minInterval + 1));
            }

            // SearchMulti's earliest-time search over every compatible modality, with no patient,
            // staff requirements, series or weekday settings.
            mCalendarSearchInterval = calendar_search_interval;
            List<decimal> noPersons = new List<decimal>();
            // The SearchDataSets holds the given sets and nulls for the rest, and the empty person
            // list gives a resource signature with no persons.
            tmpRes = SearchEarliestTime(SearchStartDate, SearchEndDate, new List<List<decimal>> { ModalityStudyMap.Keys.ToList() }, false, AllowedIndicators, Schema,
                SchedulingGroupKey, AllowedOverbookings, new SearchDataSets(modalityScheduleGroupSet, scheduleTemplateSet, spsDetailSet, spsCodesSet,
                modalityDurationSet, modalitySet, holidaySet, null, null, null, null, null, null, null, null), null, new List<ResourceRequirement>(), noPersons,
                new List<ScheduleAptItem>(), null, getModalitySignature(SearchStartDate, SearchEndDate, ModalityStudyMap.Keys.ToList()),
                getResourceSignature(SearchStartDate, SearchEndDate, noPersons), new PostFilterCacheHelper());
            return tmpRes;


        }


        // this search will return options for a single SPS
        // in the patient auto - this search will be executed multiple times.
        private List<ScheduleAptItem> SearchPemutation(List<int> AllowedIndicators, DateTime SearchStartDate, DateTime SearchEndDate,
                            SPSIdentifier[] SPSList, decimal CurrModality, decimal Schema, decimal SchedulingGroupKey,
                            int AllowedOverbookings, DateTime PrevResult, SearchDataSets dataSets,
                            Dictionary<DayOfWeek, DateTime[]> advancedSettings,
                            List<ResourceRequirement> requiredResources,
                            List<decimal> personKeyList, //ids of people to be used in this search priority order
                            List<ScheduleAptItem> conflictingAppointments, //already scheduled appointments that must be considered for the search criteria
                            DataRow[] studySeriesRows,
                            PostFilterCacheHelper cacheHelper)
        {
            // Chains the studies back to back on one modality in the given order, where each study
            // after the first must start exactly at the previous end. When one starts later, the
            // chain is thrown away and rebuilt from that later start by a recursive call, provided
            // that start is before PrevResult and SearchEndDate. Example: A is placed 09:00–09:30
            // and B is found at 10:00, so the chain is rebuilt with A searched from 10:00.
            List<ScheduleAptItem> tmpResultList = new List<ScheduleAptItem>();
            DateTime tmpSearchStartDate = SearchStartDate;

            int preparationTimeout = 0;
            // for each sps...
            for ( int i = 0; i < SPSList.Length; i++ ) {
            	SPSIdentifier spsIdentinfier = SPSList[i];
            	ScheduleAptItem tmpAppItem = new ScheduleAptItem(tmpSearchStartDate, tmpSearchStartDate,"",0,0,0);
                ScheduleAptItem tmpResultApp = null;

                // Searches until the slot overlaps no conflicting appointment, each time starting
                // from the end of the latest overlap. A failed search becomes a DateTime.MinValue
                // item, which overlaps none of the conflicts and so ends the loop.
                while (tmpAppItem != null)
                {
                    // A modality that cannot take the study (null) counts as no slot.
                    tmpResultApp = GetEarliestValidTime(AllowedIndicators, tmpAppItem.EndTime, SearchEndDate, spsIdentinfier, Schema, SchedulingGroupKey,
                                        AllowedOverbookings, dataSets, studySeriesRows, tmpResultList, CurrModality, advancedSettings,
                                        requiredResources, personKeyList, cacheHelper, ref preparationTimeout) ?? new ScheduleAptItem(DateTime.MinValue, DateTime.MinValue, "", 0, 0, 0);
                    tmpAppItem = findLatestConflictingAppointment(tmpResultApp, conflictingAppointments);
                }

                // True until the chain has moved tmpSearchStartDate, which for positive durations
                // means the first study.
                if (tmpSearchStartDate.CompareTo(SearchStartDate) == 0)
                {
                    if (tmpResultApp.StartTime == DateTime.MinValue)
                    {
                        // failure to find result for first STS, stop search..
                        break;
                    }

                    tmpSearchStartDate = tmpResultApp.EndTime;
                    tmpResultList.Add(tmpResultApp);
                }
                else
                {
                    // The next study fits only if it starts exactly at the previous end; any gap
                    // breaks the chain.
                    if (tmpSearchStartDate.CompareTo(tmpResultApp.StartTime) == 0)
                    {
                        // next STS works
                        tmpSearchStartDate = tmpResultApp.EndTime;
                        tmpResultList.Add(tmpResultApp);
                    }
                    else
                    {
                        // next sts should begin after the previous one ended - recursive call to the previous sts to push ahead.
                        tmpResultList.Clear();
                        // Rebuilds only from a real start that is before both the best start so
                        // far and the search end. Otherwise the chain is dropped and the list
                        // stays empty.
                        if (PrevResult.CompareTo(tmpResultApp.StartTime) > 0 &&
                            tmpResultApp.StartTime.CompareTo(SearchEndDate) < 0 && tmpResultApp.StartTime.CompareTo(DateTime.MinValue) > 0)
                        {
                            tmpResultList.AddRange(SearchPemutation(AllowedIndicators, tmpResultApp.StartTime, SearchEndDate, SPSList,
                                CurrModality, Schema, SchedulingGroupKey, AllowedOverbookings, PrevResult,
                                dataSets, advancedSettings, requiredResources, personKeyList,
                                conflictingAppointments, studySeriesRows, cacheHelper));
                            break;
                        }
                        else
                        {
                            break; // we passed what has been scheluded to this modality...
                        }
                    }
                }
            }

            return tmpResultList;
        }

        
        // New version of this function that will try and find the earliest possible modality time across mutliple modalities. not only its own one.
        //
        // This function can search on a specific sets of modalities instead of the given modality key that dictates the availbe modalities
        private ScheduleAptItem SearchInModalities(List<int> AllowedIndicators, DateTime SearchStartDate, DateTime SearchEndDate,
                            SPSIdentifier spsIdentifier, decimal[] modalities, decimal Schema, decimal SchedulingGroupKey,
                            int AllowedOverbookings, SearchDataSets dataSets, DataRow[] studySeriesRows,
                            Dictionary<DayOfWeek, DateTime[]> advancedSettings,
                            List<ResourceRequirement> requiredResources,
                            List<decimal> personKeyList, //ids of people to be used in this search priority order
                            List<ScheduleAptItem> scheduledAppointments, //already scheduled appointments that must be considered for the search criteria
                            PostFilterCacheHelper cacheHelper, ref int prevPreparationTime)
        {
            // Runs GetEarliestValidTime on each modality, keeps the earliest start, and returns at
            // once on a start equal to SearchStartDate. On a tie the earlier modality stays.
            // Example: modality 4 gives 10:15 and modality 9 gives 10:00, so 9 wins and its
            // preparation state is handed back. Returns null when no modality gives a slot,
            // leaving prevPreparationTime unchanged.
            ScheduleAptItem tmpRes = null;
            //iterate over all the appropriate modalities
            int preparationTimeBeforeSearch = prevPreparationTime;
            foreach (decimal CurrModality in modalities)
            {
                // Each modality starts from the caller's state; the chosen one's state is handed back.
                int preparationTimeout = preparationTimeBeforeSearch;
                // call old function for each case, return the minimum time that was found
                ScheduleAptItem potentialResult = GetEarliestValidTime(AllowedIndicators, SearchStartDate, SearchEndDate, spsIdentifier, Schema, SchedulingGroupKey, 
                                                                       AllowedOverbookings, dataSets, studySeriesRows, scheduledAppointments,
                                                                       CurrModality, advancedSettings, requiredResources, personKeyList, cacheHelper, ref preparationTimeout);

                //if we didn't find a valid result, we move on
                if (potentialResult == null || potentialResult.StartTime == DateTime.MinValue)
                {
                    continue;
                }
                //check for best possible result
                if (potentialResult.StartTime == SearchStartDate)
                {
                    prevPreparationTime = preparationTimeout;
                    return potentialResult;
                }
                //find the minimum among all possible results
                if (tmpRes == null || tmpRes.StartTime > potentialResult.StartTime)
                {
                    prevPreparationTime = preparationTimeout;
                    tmpRes = potentialResult;
                }
            }

            // if a very low result was found in the loop, we would have found it and returned it, so not the result is the earliest possible
            return tmpRes;
        }

        // this search should try to schedule a single study (single SPS code)
        private ScheduleAptItem GetEarliestValidTime(  List<int> AllowedIndicators,
                                                                    DateTime SearchStartDate, DateTime SearchEndDate,
                                                                    SPSIdentifier spsIdentifier, decimal Schema,
                                                                    decimal SchedulingGroupKey,
                                                                    int AllowedOverbookings,
                                                                    SearchDataSets dataSets, DataRow[] studySeriesRows,
                                                                    List<ScheduleAptItem> previosulyScheduledAppointments,
                                                                    decimal CurrModality, Dictionary<DayOfWeek,DateTime[]> advancedSettings,
                                                                    List<ResourceRequirement> requiredResources,
                                                                    List<decimal> personKeyList, //ids of people to be used in this search priority order
                                                                    PostFilterCacheHelper cacheHelper, ref int prevPreparationTime)
        {
            // A copy, because UpdateResourceDMMap prunes the subsets of the requirements it
            // receives.
            List<ResourceRequirement> requiredResourcesCopy = CopyResourceRequirement(requiredResources);
            decimal sps_code_key = spsIdentifier.SPS_CODE_KEY;

            List<ResourceRequirement> filteredRequirements = null;
            if (requiredResourcesCopy != null)
            {
                filteredRequirements = getRelevantRequirements(requiredResourcesCopy, spsIdentifier.SPS_ID);
                // personKeyList is replaced by this study's persons; a study without requirements
                // gets an empty list and so no person search objects.
                personKeyList = getPersonKeysFromResources(filteredRequirements);
            }
            
            // Stays -1 unless the series logic sets a sequence key.
            decimal sequence_key = -1;
            decimal series_sequence_number = spsIdentifier.SPS_SERIES_SEQUENCE_ID;
            bool skipWeekend = false;
            List<DayOfWeek> daysToExclude = new List<DayOfWeek>();

            // Duration in minutes. The search object may change it by ref, and a negative value is
            // rejected after the search.
            int Duration = getStudyDuration(sps_code_key, null, decimal.MinValue, CurrModality, MinimumStudyDuration, StudyDurationPercentModifier,
                                            dataSets.SPSDetailSet, dataSets.SPSCodesSet, dataSets.ModalityDurationSet);
            
            Dictionary<decimal, ResourceTemplateDM> resourceSearchMap = new Dictionary<decimal, ResourceTemplateDM>();

            // Within a modality priority search, a window that ends before the overall end is
            // stretched by one study duration, so that a study starting near the window end can
            // still fit, but never past SearchEndDateTime. Example: a window end of 23:59:59, a
            // 30-minute study and an overall end two days later give 00:29:59. A window end
            // already before the start becomes the start plus the duration.
            if (mUseStudyModalityPriorities && SearchEndDate.CompareTo(SearchEndDateTime) < 0)
            {
                if (SearchEndDate.CompareTo(SearchStartDate) < 0)
                {
                    SearchEndDate = SearchStartDate.AddMinutes(Duration);
                }
                else
                {
                    SearchEndDate = SearchEndDate.AddMinutes(Duration);
                }

                if (SearchEndDate.CompareTo(SearchEndDateTime) > 0)
                {
                    SearchEndDate = SearchEndDateTime;
                }
            }

            // Determine the end boundary for the search using the study series rows
            DateTime searchEndDate = SearchEndDate;
            if (UseStudyResourcePriorities)
            {
                // The resource priority search passes day windows, so the series boundary is
                // measured from the full request end.
                searchEndDate = OriginalSearchEndDate;
            }
            // A series that needs appointments after the end pushes the template range out by its
            // largest allowed delay.
            DateTime seriesEndTime = GetSeriesEndTime(studySeriesRows, searchEndDate);
            if (seriesEndTime > searchEndDate)
                searchEndDate = seriesEndTime;

            // Prefetch the resource schedule if we have resource requirements
            if (requiredResourcesCopy != null)
            {
                // Person search objects for this study at the modality's location, with the pruned
                // persons and requirements written back by ref.
                resourceSearchMap = UpdateResourceDMMap(CurrModality, spsIdentifier, Schema, cacheHelper, SearchStartDate, searchEndDate, dataSets,
                                                        ref personKeyList, ref filteredRequirements, requiredResourcesCopy);
            }

            // Attempt to build a modality search object using the given paramters
            ModalityTemplateDM searchDM = UpdateModalityDMMap(SchedulingGroupKey, sps_code_key, CurrModality, Schema,
                                                              SearchStartDate, searchEndDate, dataSets);

            // The object comes from the cache when one exists for this group, study code, modality
            // and schema, and then keeps the range it was built with.
            if (searchDM == null)
                return null; // failure to build a template for that modality, return null - this modality is incompatible with the sps/schema etc.

            // Modify search parameters if the study is a series
            bool scheduleOnWorkDaysOnly = false;

            // Series requests search on work days only and let the subclass move the window. Other
            // requests with a booking gap keep the window within the gap around the studies
            // already placed.
            if (containsSeries(dataSets.SPSDetailSet))
            {
                scheduleOnWorkDaysOnly = true;
                ModifySearchParametersBySeries(studySeriesRows, previosulyScheduledAppointments, sps_code_key, Duration, ref SearchStartDate, ref SearchEndDate, ref sequence_key,
                                                ref series_sequence_number, ref skipWeekend);
            }
            else
            {
                if (mConf.AllowedBookingTimeSpanGap > 0)
                {
                    ModifySearchParametersByTimeSpanGap(previosulyScheduledAppointments, Duration, mConf.AllowedBookingTimeSpanGap, ref SearchStartDate, ref SearchEndDate);
                }
            }
            // Weekend days are excluded only when the series logic sets skipWeekend; otherwise the
            // list stays empty.
            if (skipWeekend)
                daysToExclude = mWeekendDays;

            #region Search for the slot

            // Determine the preparation timeouts, while we are at it
            int preparation_timeout = getSPSPreparationTime(spsIdentifier.SPS_CODE_KEY, dataSets.SPSCodesSet);

            // Check for back-to-back preparation timeouts
            decimal lastModality = -1;
            DateTime lastEndTime = DateTime.MinValue;
            // Back-to-back preparation applies only when the last placed study is on this
            // modality. Otherwise lastModality stays -1 and lastEndTime stays MinValue, and the
            // same-modality flag below is false unless the modality key is itself -1.
            if (previosulyScheduledAppointments.Count > 0 && CurrModality == previosulyScheduledAppointments[previosulyScheduledAppointments.Count - 1].Modality)
            {
                lastModality = previosulyScheduledAppointments[previosulyScheduledAppointments.Count - 1].Modality;
                lastEndTime = previosulyScheduledAppointments[previosulyScheduledAppointments.Count - 1].EndTime;
            }

            int maxResources;
          
            // maxResources and the valid persons come back with the suggestion, and
            // prevPreparationTime is updated by ref.
            Suggestion result = searchDM.SearchSingle(AllowedIndicators, SearchStartDate, SearchEndDate, ref Duration,
                        AllowedOverbookings, resourceSearchMap, filteredRequirements, out maxResources, scheduleOnWorkDaysOnly,
                        CurrModality == lastModality, lastEndTime, preparation_timeout, ref prevPreparationTime);

            // Repeats while the suggestion falls on an excluded day or outside that weekday's
            // allowed hours. Each pass moves the start to the suggestion and then on to the next
            // allowed time, and pulls the end back to the last allowed time. A DateTime.MinValue
            // suggestion means no slot and ends the loop. Example: only Monday 08:00–12:00 allowed
            // and a suggestion on Monday at 13:00, so the start moves day by day to the next
            // Monday at 08:00.
            while (( !resultvalidated(result.SuggestionTime, advancedSettings, daysToExclude) ) && (result.SuggestionTime != DateTime.MinValue ))
            {
                // update search window boundaries
                SearchStartDate = result.SuggestionTime;
                ModifySearchParameteresByAdvancedSettings(advancedSettings, daysToExclude, ref SearchStartDate, ref SearchEndDate);

                // repeat search for next slot
                result = searchDM.SearchSingle(AllowedIndicators, SearchStartDate, SearchEndDate, ref Duration,
                        AllowedOverbookings, resourceSearchMap, filteredRequirements, out maxResources, scheduleOnWorkDaysOnly,
                        CurrModality == lastModality, lastEndTime, preparation_timeout, ref prevPreparationTime);
            } 
            
            #endregion

            // Checked after the search because the search object can change Duration; a negative
            // value raises NegativeDurationException.
            if (Duration < 0)
            {
                string message = String.Format("Duration of {0} is incorrect", Duration);
                log4netLogger.Error(message);
                throw new NegativeDurationException(message, Duration);
            }

            // With no slot, the item starts at DateTime.MinValue, which the callers treat as
            // failure.
            return new ScheduleAptItem( result.SuggestionTime, Duration, String.Empty, sps_code_key, CurrModality, maxResources, sequence_key,
                series_sequence_number, spsIdentifier.SPS_ID, result.ValidResources);
        }


        /// <summary>
        /// Returns, for each candidate person at this modality's location, the cached
        /// ResourceTemplateDM, building any missing one over the given range. It also removes the
        /// persons that getPersonKeysToDelete rules out from personKeyList and from the requirement
        /// subsets, and passes both lists back by ref. The pruned lists are cached in cacheHelper
        /// per location and study, so later calls in the same search skip the pruning.
        /// </summary>
        private Dictionary<decimal, ResourceTemplateDM> UpdateResourceDMMap(decimal CurrModality, SPSIdentifier spsIdentifier, decimal Schema,
            PostFilterCacheHelper cacheHelper, DateTime SearchStartDate, DateTime SearchEndDate, SearchDataSets dataSets,
            ref List<decimal> personKeyList, ref List<ResourceRequirement> requirements, List<ResourceRequirement> requiredResourcesCopy)
        {
            if (log4netLogger.IsDebugEnabled)
            {
                log4netLogger.Debug(String.Format("UpdateResourceDMMap Schema = {0}, SPS_CODE_KEY = {1}, CurrModality = {2}", Schema, spsIdentifier.SPS_CODE_KEY, CurrModality));
                log4netLogger.Debug(String.Format("UpdateResourceDMMap SearchStartDate = {0}, SearchEndDate = {1}", SearchStartDate, SearchEndDate));
            }
            decimal sps_code_key = spsIdentifier.SPS_CODE_KEY;

            Dictionary<decimal, ResourceTemplateDM> resourceSearchMap = new Dictionary<decimal, ResourceTemplateDM>();
            ResourceTemplateAdapter rta = getResourceTemplateAdapter();

            // Modalities at one location share the cached persons and person search objects for a
            // study, since both keys use the location rather than the modality.
            decimal modalityResLocation = getModalityResourceLocation(CurrModality, dataSets.ModalitySet);

            // Keyed by the study, as the requirements are, so two studies of one code keep their
            // own person lists.
            KeyValuePair<decimal, decimal> cacheKey = new KeyValuePair<decimal,decimal>(modalityResLocation, spsIdentifier.SPS_ID);

            //if the cache is filled already, update the needed parameters from cache
            if ( (cacheHelper.PersonKeys.ContainsKey(cacheKey)) && (cacheHelper.ResourceRequirements.ContainsKey(spsIdentifier)) && (cacheHelper.ResourceRequirements[spsIdentifier].ContainsKey(cacheKey)))
            {
                // Full cache hit: the pruned persons and requirements come from this search's
                // cache, and the pruning below is skipped.
                personKeyList = cacheHelper.PersonKeys[cacheKey];
                requirements = cacheHelper.ResourceRequirements[spsIdentifier][cacheKey];
            }
            else
            {
                // Persons are cached but this study object has no requirements entry: the cached
                // persons are reused, the requirements passed in are kept, and both are pruned and
                // cached again.
                if (cacheHelper.PersonKeys.ContainsKey(cacheKey))
                {
                    personKeyList = cacheHelper.PersonKeys[cacheKey];
                }
                else
                {
                    // First visit: takes this study's requirements and persons from the copy.
                    if (requiredResourcesCopy != null)
                    {
                        requirements = getRelevantRequirements(requiredResourcesCopy, spsIdentifier.SPS_ID);
                        personKeyList = getPersonKeysFromResources(requirements);
                    }
                }

                // The subclass decides which persons cannot serve this study code at this
                // location.
                List<decimal> personKeysToDelete = getPersonKeysToDelete(modalityResLocation, sps_code_key, personKeyList, dataSets.ResourceScheduleSet, dataSets.ResourceLocation,
                                                            dataSets.ResourceScheduleForResourcesToDelete);

                // Each excluded person is removed from the person list and from every requirement
                // in the copy, not only this study's; the prefetch loops hand in a new copy after
                // each call.
                foreach (decimal keyToDelete in personKeysToDelete)
                {
                    if (personKeyList.Contains(keyToDelete))
                    {
                        personKeyList.Remove(keyToDelete);
                        foreach (ResourceRequirement currReq in requiredResourcesCopy)
                        {
                            if (currReq.SubsetPersonKeys.Contains(keyToDelete))
                            {
                                currReq.SubsetPersonKeys.Remove(keyToDelete);
                            }
                        }
                    }
                }

                // A copy is cached, so later changes to personKeyList leave the cache as it is.
                cacheHelper.PersonKeys[cacheKey] = new List<decimal>(personKeyList);
                

                if (!cacheHelper.ResourceRequirements.ContainsKey(spsIdentifier))
                {
                    cacheHelper.ResourceRequirements.Add(spsIdentifier, new Dictionary<KeyValuePair<decimal, decimal>, List<ResourceRequirement>>());
                }
                
                // Dictionary.Add throws ArgumentException if this key is already present for the
                // study object.
                cacheHelper.ResourceRequirements[spsIdentifier].Add(cacheKey, requirements);
            }

            // Builds a missing person object over this call's range with the shared resourceSig.
            // For study code 12, person 40, schema 1 and location 3, the key is "12;40;1;3".
            foreach (decimal perKey in personKeyList)
            {
                if (!mResourceDMMap.ContainsKey(sps_code_key + ";" + perKey + ";" + Schema + ";" + modalityResLocation))
                {
                    ResourceTemplateDM resSearchDM = rta.GetSearchDM(SearchStartDate, SearchEndDate, perKey, sps_code_key,
                                                                        modalityResLocation, dataSets, resourceSig, getCurrentlyScheduledAppointments(), mConf);
                    mResourceDMMap.Add(sps_code_key + ";" + perKey + ";" + Schema + ";" + modalityResLocation, resSearchDM);
                }

                // Add throws on a repeated person key, but the lists built by
                // getPersonKeysFromResources hold each person once.
                resourceSearchMap.Add(perKey, mResourceDMMap[sps_code_key + ";" + perKey + ";" + Schema + ";" + modalityResLocation]);
            }

            return resourceSearchMap;
        }


        /// <summary>
        /// Returns the cached modality search object for this group, study code, modality and
        /// schema. On the first request it builds the object with this call's range, the shared
        /// modsig and the currently scheduled appointments. A null result is cached too, so the
        /// same key returns null later without asking the adapter again.
        /// </summary>
        private ModalityTemplateDM UpdateModalityDMMap(decimal SchedulingGroupKey, decimal SPScode, decimal CurrModality, decimal Schema,
                                                       DateTime SearchStartDate, DateTime SearchEndDate, SearchDataSets dataSets)
        {
            if (log4netLogger.IsDebugEnabled)
            {
                log4netLogger.Debug(String.Format("UpdateModalityDMMap SchedulingGroupKey = {0}, SPScode = {1}, CurrModality = {2}", SchedulingGroupKey, SPScode, CurrModality));
                log4netLogger.Debug(String.Format("UpdateModalityDMMap SearchStartDate = {0}, SearchEndDate = {1}", SearchStartDate, SearchEndDate));
            }

            ModalityTemplateDM searchDM;

            ModalityTemplateAdapter mta = getModalityTemplateAdapter();
            if (!mModalityDMMap.ContainsKey(SchedulingGroupKey + ";" + SPScode + ";" + CurrModality + ";" + Schema))
            {
                searchDM = mta.GetSearchDM(SearchStartDate, SearchEndDate, SchedulingGroupKey, SPScode, CurrModality,
                       Schema, dataSets, modsig, mConf, getCurrentlyScheduledAppointments());
                mModalityDMMap.Add(SchedulingGroupKey + ";" + SPScode + ";" + CurrModality + ";" + Schema, searchDM);
            }
            else
            {
                searchDM = mModalityDMMap[SchedulingGroupKey + ";" + SPScode + ";" + CurrModality + ";" + Schema];
            }
            return searchDM;
        }



        //Copys the list of resource requirements to not destroy the original list
        private List<ResourceRequirement> CopyResourceRequirement(List<ResourceRequirement> requiredResources)
        {
            // A null list stays null, which the callers read as no resource handling.
            if (requiredResources == null)
            {
                return null;
            }

            List<ResourceRequirement> requiredResourcesCopy = new List<ResourceRequirement>();
            foreach (ResourceRequirement requirement in requiredResources)
            {
                ResourceRequirement reqCopy = new ResourceRequirement(requirement);
                requiredResourcesCopy.Add(reqCopy);
            }

            return requiredResourcesCopy;
        }

        //returns the requirements that belong to the given sps
        private List<ResourceRequirement> getRelevantRequirements(List<ResourceRequirement> requiredResources, decimal spsID)
        {
            // A new list holding the same requirement objects, so changes to an element reach the
            // original list.
            return requiredResources.Where(requirement => requirement.SPSID == spsID).ToList();
        }

        // This funtion adds or substracts ranges of time for appointments that have predefined back to back workflow. (for example, study followed by an interpetation)
        private void ModifySearchParametersByTimeSpanGap(List<ScheduleAptItem> scheduledAppointments, int Duration, int allowedTimeSpanGap, ref DateTime SearchStartDate, ref DateTime SearchEndDate)
        {
            // With nothing placed yet, the window is left unchanged.
            if (scheduledAppointments.Count == 0)
                return;

            DateTime earliestStartTime = DateTime.MaxValue;
            DateTime latesteEndTime = DateTime.MinValue;

            foreach (ScheduleAptItem tA in scheduledAppointments)
            {
                if (tA.StartTime < earliestStartTime)
                    earliestStartTime = tA.StartTime;

                if (tA.EndTime > latesteEndTime)
                    latesteEndTime = tA.EndTime;
            }

            // Widens the span of the placed studies by the duration plus the gap on each side, and
            // clamps the window to that span. Example: studies placed 10:00–11:00 with a duration
            // of 20 and a gap of 15 give 09:25 to 11:35.
            earliestStartTime = earliestStartTime.Subtract(TimeSpan.FromMinutes(Duration+allowedTimeSpanGap));

            latesteEndTime = latesteEndTime.Add(TimeSpan.FromMinutes(Duration+allowedTimeSpanGap));

            if (SearchStartDate < earliestStartTime)
                SearchStartDate = earliestStartTime;

            if (SearchEndDate > latesteEndTime)
                SearchEndDate = latesteEndTime;

        }





        // same template if ALL studies are scheduled at the same modality, or there is 1 or more differet templates scheduled in the same modality.
        // if there is 2 templates, they will be taken in both directions in different iterations....
        private bool IsMultiTemplate(decimal SchedulingGroupKey, decimal CurrModality, DataSet modalityScheduleGroupSet)
        {
            // Needs at least one study key; with none, the Remove call gets a negative index and
            // throws. Keys 12 and 15 give "(12, 15)".
            decimal[] studyCodes = ModalityStudyMap[CurrModality].ToArray();
            StringBuilder listOfIds = new StringBuilder("(");
            foreach (decimal item in studyCodes)
            {
                listOfIds.Append(item.ToString() + ", ");
            }
            //remove last coma
            listOfIds.Remove(listOfIds.Length - 2, 2);
            listOfIds.Append(")");
            String sps_code_keys = listOfIds.ToString();

            IEnumerable<object> templates = getTemplates(modalityScheduleGroupSet, sps_code_keys, SchedulingGroupKey, CurrModality);

            // Distinct uses the default equality of the returned objects. Only exactly one
            // distinct template counts as a single template; zero, two or more all count as
            // multi-template.
            templates = templates.Distinct();
            return !(templates.Count() == 1);
        }

        private void ModifySearchParameteresByAdvancedSettings(Dictionary<DayOfWeek, DateTime[]> advancedSettings, 
            List<DayOfWeek> daysToExclude, ref DateTime SearchStartDate, ref DateTime SearchEndDate) 
        {
            // Moves the start forward until it lies on an allowed day and inside that day's hours.
            // It goes to the weekday's allowed start when that is later on the same day, and
            // otherwise to the next midnight. Example: Tuesday allowed 08:00–17:00 and a start of
            // Tuesday 06:00 gives Tuesday 08:00.
            while (!resultvalidated(SearchStartDate, advancedSettings, daysToExclude))
            {
                if (advancedSettings != null && advancedSettings.ContainsKey(SearchStartDate.DayOfWeek) &&
                    advancedSettings[SearchStartDate.DayOfWeek][(int)AdvancedSchedulingDateComponents.DateAndTime_StartDateAndTime].TimeOfDay >
                        SearchStartDate.TimeOfDay)
                {
                    SearchStartDate = SearchStartDate.Date +
                        advancedSettings[SearchStartDate.DayOfWeek][(int)AdvancedSchedulingDateComponents.DateAndTime_StartDateAndTime].TimeOfDay;
                }       
                else
                {
                    SearchStartDate = SearchStartDate.Date + new TimeSpan(1, 0, 0, 0);
                }
            }
            
            // Moves the end back to the weekday's allowed end when that is earlier on the same
            // day, and otherwise to 23:59:59 of the previous day. Example: Wednesday allowed until
            // 17:00 and an end of Wednesday 19:00 gives Wednesday 17:00.
            while (!resultvalidated(SearchEndDate,advancedSettings, daysToExclude))
            {
                if (advancedSettings != null && advancedSettings.ContainsKey(SearchEndDate.DayOfWeek) &&
                    advancedSettings[SearchEndDate.DayOfWeek][(int)AdvancedSchedulingDateComponents.DateAndTime_EndDateAndTime].TimeOfDay <
                        SearchEndDate.TimeOfDay)
                {
                    SearchEndDate = SearchEndDate.Date +
                        advancedSettings[SearchEndDate.DayOfWeek][(int)AdvancedSchedulingDateComponents.DateAndTime_EndDateAndTime].TimeOfDay;
                }       
                else
                {
                    SearchEndDate = SearchEndDate.Date - new TimeSpan(0, 0, 0, 1);
                }
            }
        }

        /// <summary>
        /// A date passes when its weekday is not excluded and, if settings exist, that weekday has
        /// an entry whose start and end times of day bound it, both ends included. With null
        /// settings, only the excluded days fail. Each entry is an array indexed by
        /// AdvancedSchedulingDateComponents values.
        /// </summary>
        private bool resultvalidated(DateTime ResDate, Dictionary<DayOfWeek, DateTime[]> advancedSettings, List<DayOfWeek> daysToExclude)
        {
            bool onOK;

            if (daysToExclude.Contains(ResDate.DayOfWeek))
            {
                onOK = false;
            }
            else if (advancedSettings == null)
            {
                onOK = true;
            }
            else
            {
                onOK = false;
                if (advancedSettings.ContainsKey(ResDate.DayOfWeek))
                {
                    DateTime startAdvOK = advancedSettings[ResDate.DayOfWeek][(int)AdvancedSchedulingDateComponents.DateAndTime_StartDateAndTime];
                    DateTime endAdvOK = advancedSettings[ResDate.DayOfWeek][(int)AdvancedSchedulingDateComponents.DateAndTime_EndDateAndTime];
                    if ((ResDate.TimeOfDay >= startAdvOK.TimeOfDay) && (ResDate.TimeOfDay <= endAdvOK.TimeOfDay))
                        onOK = true;
                }
            }

            return onOK;
        }

        /// <summary>
        /// Of all appointments that overlap the result, returns the one that ends last, or null
        /// when none overlap; the callers search again from its EndTime.
        /// </summary>
        private ScheduleAptItem findLatestConflictingAppointment(ScheduleAptItem result, List<ScheduleAptItem> scheduledAppointments)
        {
            ScheduleAptItem retVal = null;

            foreach (ScheduleAptItem aptItem in scheduledAppointments)
            {
                if (isOverlapping(aptItem, result))
                {
                    if (retVal == null || retVal.EndTime < aptItem.EndTime )
                        retVal = aptItem;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Overlap uses strict bounds. Appointments that only touch, such as 10:00–10:30 and
        /// 10:30–11:00, do not overlap, while identical intervals do.
        /// </summary>
        private bool isOverlapping(ScheduleAptItem appt1, ScheduleAptItem appt2)
        {
            if (appt1.StartTime < appt2.EndTime && appt1.StartTime >= appt2.StartTime)
                return true;
            else if (appt1.EndTime <= appt2.EndTime && appt1.EndTime > appt2.StartTime)
                return true;
            else if (appt1.StartTime <= appt2.StartTime && appt1.EndTime > appt2.EndTime)
                return true;
            else
                return false;
        }



        /// <summary>
        /// Persons in first-seen order, without repeats. A Manual requirement adds its
        /// RequiredPersonKey, an Auto one adds its whole subset, and other selection types add
        /// nothing. A null list throws NullReferenceException.
        /// </summary>
        private List<decimal> getPersonKeysFromResources(List<ResourceRequirement> requiredResources)
        {
            List<decimal> retList = new List<decimal>();

            foreach (ResourceRequirement requirement in requiredResources)
            {
                switch (requirement.ResourceSelectionType)
                {
                    case ResourceSelectionType.Manual:
                        if (!retList.Contains(requirement.RequiredPersonKey))
                            retList.Add(requirement.RequiredPersonKey);
                        break;
                    case ResourceSelectionType.Auto:
                        foreach (decimal key in requirement.SubsetPersonKeys)
                        {
                            if (!retList.Contains(key))
                            {
                                retList.Add(key);
                            }
                        }
                        break;
                }

            }
            return retList;
        }



        /// <summary>
        /// Searches a single studies on the given set of modalities. 
        /// The order and priority of the modalities is set externally
        /// </summary>
        /// <param name="modalityPerStudy">Set of modalities that can be used to perform the requested studies</param>
        private List<ScheduleAptItem> SearchSingleByModalitySet(decimal[] modalityPerStudy, List<int> AllowedIndicators,
                DateTime SearchStartDate, DateTime SearchEndDate,
                decimal Schema,
                decimal SchedulingGroupKey,
                int AllowedOverbookings,
                SearchDataSets dataSets,
                Dictionary<DayOfWeek, DateTime[]> advancedSettings,
                List<ResourceRequirement> requiredResources,
                List<decimal> personKeyList, //ids of people to be used in this search priority order
                List<ScheduleAptItem> conflictingAppointments, //already scheduled appointments that must be considered for the search criteria
                DataRow[] studySeriesRows,
                IEnumerable<decimal> modalitySubset,
                Dictionary<DateTime, Dictionary<decimal, String>> modalitySignatureSet,
                Dictionary<DateTime, Dictionary<decimal, String>> resourceSignatureSet,
                PostFilterCacheHelper cacheHelper)
        {
            if (log4netLogger.IsDebugEnabled)
            {
                string modalitiesStr = String.Join(", ", modalityPerStudy);
                log4netLogger.Debug(String.Format("FullSearch SearchSingleByModalitySet, searching on modalities {0}", modalitiesStr));
            }
            List<ScheduleAptItem> resultList = new List<ScheduleAptItem>();
            List<ScheduleAptItem> finalResultList = new List<ScheduleAptItem>();


            modsig = modalitySignatureSet;
            if (modsig == null)
                modsig = getModalitySignature(SearchStartDate, SearchEndDate, ModalityStudyMap.Keys.ToList());

            resourceSig = resourceSignatureSet;
            if (resourceSig == null)
                resourceSig = getResourceSignature(SearchStartDate, SearchEndDate, personKeyList);


            // A single-entry array reused for every study. Position i of modalityPerStudy fixes
            // the only modality tried for study i, so it needs one entry per study, in
            // getSpsCodesByOrder order.
            decimal[] modalities = { 0 };

            SPSIdentifier[] spsIdentifiers = getSpsCodesByOrder(dataSets.SPSDetailSet, studySeriesRows);

            List<ScheduleAptItem> conflictsList = new List<ScheduleAptItem>(conflictingAppointments);

            //for each study
            int preparationTimeout = 0;
            for (int i = 0; i < spsIdentifiers.Length; i++)
            {
                SPSIdentifier spsCode = spsIdentifiers[i];
                // Each study starts from SearchStartDate, or from the previous study's end when
                // KeepSPSOrderInSearch is on.
                ScheduleAptItem currentSearchResult = new ScheduleAptItem(SearchStartDate, SearchStartDate, "", 0, 0, 0);
                if (mConf.KeepSPSOrderInSearch && resultList.Count > 0)
                {
                    currentSearchResult = new ScheduleAptItem(resultList.Last().EndTime, resultList.Last().EndTime, "", 0, 0, 0);
                }
                ScheduleAptItem currentStudyResult = null;
                int preparationTimeoutBeforeCurrentSearch = preparationTimeout;
                // iterate on other conflicting results
                while ( currentSearchResult != null ) {
                // As in SearchSingleNonConsecutive, a retry after an overlap starts from the
                // preparation state held before this study.
                preparationTimeout = preparationTimeoutBeforeCurrentSearch;
                DateTime currentStudySearchStart = currentSearchResult.EndTime;
                DateTime currentStudySearchEnd = SearchEndDate;
                modalities[0] = modalityPerStudy[i];

                currentStudyResult = SearchInModalities(AllowedIndicators, currentStudySearchStart, currentStudySearchEnd, spsCode, modalities,
                                                        Schema, SchedulingGroupKey, AllowedOverbookings,
                                                         dataSets, studySeriesRows, advancedSettings, requiredResources, personKeyList, resultList, cacheHelper, ref preparationTimeout);

                    if (currentStudyResult != null)
                    {
                        // Searches again after the latest overlap; when nothing overlaps, the loop
                        // ends with the study placed.
                        currentSearchResult = findLatestConflictingAppointment(currentStudyResult, conflictsList);
                    }
                    else
                    {
                        // A study with no slot on its assigned modality fails the whole
                        // combination.
                        resultList.Clear();
                        conflictsList = new List<ScheduleAptItem>(conflictingAppointments);
                        break;
                    }
                }

                if (currentStudyResult == null)
                {
                    break;
                }

                resultList.Add(currentStudyResult);
                conflictsList.Add(currentStudyResult);
            }
            if (log4netLogger.IsDebugEnabled)
            {
                if (resultList.Count > 0)
                {
                    log4netLogger.Debug("FullSearch SearchSingleByModalitySet suggested result:");
                    for (int i = 0; i < resultList.Count; i++)
                    {
                        ScheduleAptItem app = resultList[i];
                        log4netLogger.Debug(String.Format("FullSearch SearchSingleByModalitySet app[{0}] details: start time = {1}, modality = {2}, sps = {3}, duration = {4}",
                                            i, app.StartTime, app.Modality, app.SPS_Code_Key, app.Duration));
                    }

                    if (resultList.Count != spsIdentifiers.Length)
                    {
                        log4netLogger.Debug("FullSearch SearchSingleByModalitySet couldn't schedule all the requreted studies on the given modality combination");
                    }
                }
                else
                {
                    log4netLogger.Debug("FullSearch SearchSingleByModalitySet couldn't schedule any of the requreted studies on the given modality combination");
                }
            }

            return resultList;
        }

        // Create combinations for a single facility (all keys toghether)
        private List<ModalityIdentifier[]> CreateModalitiesCombinations(Dictionary<decimal, ModalityIdentifier[]> studyToModalityMap)
        {
            if (log4netLogger.IsDebugEnabled)
                log4netLogger.Debug("FullSearch CreateModalitiesCombinations");
            List<ModalityIdentifier[]> combinations = new List<ModalityIdentifier[]>();
            
            // Builds the Cartesian product with an odometer. counters[i] is the modality index
            // chosen for study i, and -1 means none is chosen yet. i moves right when a digit
            // takes a valid value and left when the digit runs out, and once i passes the last
            // study the combination is emitted. Example: study 1 {A, B} and study 2 {C} give [A,
            // C], then [B, C]. An empty map yields one empty combination.
            int[] counters_max = studyToModalityMap.Select(a => a.Value.Length).ToArray();
            int n = studyToModalityMap.Count;
            int[] counters = Enumerable.Repeat(-1, n).ToArray();
            List<int[]> combinationsKeyIndexes = new List<Int32[]>();
            int i = 0;
            
            while (i >= 0)
            {
                if (i >= counters_max.Length)
                {
                    combinationsKeyIndexes.Add((Int32[])counters.Clone());
                    ModalityIdentifier[] mod_combination = new ModalityIdentifier[n];
                    int j = 0;
                    foreach (KeyValuePair<decimal, ModalityIdentifier[]> study_to_mods in studyToModalityMap)
                    {
                        // The j-th study in the map's enumeration order fills position j.
                        mod_combination[j] = study_to_mods.Value[counters[j]];
                        j++;
                    }
                    combinations.Add(mod_combination);
                    i--;
                    continue;
                }
                counters[i]++;
                // An exhausted digit resets to -1, and the digit to its left advances next.
                if (counters[i] >= counters_max[i])
                {
                    counters[i] = -1;
                    i--;
                }
                else
                {
                    i++;
                }
            }

            return combinations;
        }

        //some prints for debug:
        private void PrintCombinationsToLog(IEnumerable<IGrouping<int, ModalityIdentifier[]>> groupedCombinations, DataSet modalitySet)
        {
            
            // Errors while formatting are logged rather than thrown, so debug output cannot stop
            // the search.
            if (log4netLogger.IsDebugEnabled)
            {
                try
                {
                    log4netLogger.Debug("FullSearch CreateCombinations, groupedModalities:");
                    foreach (IGrouping<int, ModalityIdentifier[]> g in groupedCombinations)
                    {
                        log4netLogger.Debug(String.Format("FullSearch CreateCombinations, group priority = {0}", g.Key));
                        foreach (ModalityIdentifier[] combination in g)
                        {
                            string combinationStr = String.Join(", ", combination.Select(m => m.Key.ToString() + "/" + m.Priority.ToString()));
                            log4netLogger.Debug(String.Format("FullSearch CreateCombinations, combination = {0}", combinationStr));
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4netLogger.Error("FullSearch CreateCombinations Error", ex);
                }
            }
        }

        private void PrintCombinations(List<ModalityIdentifier[]> combinations, DataSet modalitySet)
        {
            for (int i = 0; i < combinations.Count; i++)
            {
                for (int j = 0; j < combinations[i].Length; j++)
                {
                    decimal key = combinations[i][j].Key;
                    string name = GetModalityName(key, modalitySet);
                    Console.Write(name + ", ");
                }
                Console.Write(combinations[i].Select(c => c.Priority).ToArray().Sum());
                Console.WriteLine();
            }
        }

        //returns the result list sorted by 
        //1. By modality combination with the lowest sum of priories
        //2. By END TIME with the most front availability 
        //for each modality combination
        public List<List<ScheduleAptItem>> SearchByModalityAndResourcePriority(DateTime SearchStartDate, DateTime SearchEndDate,
                List<List<Decimal>> facilityList, bool searchConsecutive, List<int> AllowedIndicators, decimal Schema, decimal SchedulingGroupKey,
                int AllowedOverbookings, SearchDataSets dataSets,
                Dictionary<DayOfWeek, DateTime[]> advancedSettings, List<ResourceRequirement> requiredResources, List<decimal> personKeyList,
                List<ScheduleAptItem> conflictingAppointments, DataRow[] studySeriesRows,
                Dictionary<DateTime, Dictionary<decimal, String>> modalitySignature, Dictionary<DateTime, Dictionary<decimal, String>> resourceSignature, PostFilterCacheHelper cacheHelper)
        {
            // Works like SearchByModalityPriority, but each combination's results are held in a
            // SortedDictionary keyed by summed resource priority. When a combination's day is
            // done, its results are appended lowest priority first, then in the order found. The
            // search stops when one combination's day holds SearchMaxResults lists at the best
            // possible priority, or when the total stored reaches SearchMaxResults, and the final
            // list is cut to that many.
            if (log4netLogger.IsDebugEnabled)
                log4netLogger.Debug("FullSearch SearchByModalityAndResourcePriority");
            List<List<ScheduleAptItem>> listOfResultLists = new List<List<ScheduleAptItem>>();
            SortedDictionary<decimal, List<List<ScheduleAptItem>>> localResultLists;

            int resultCounter = 0;
            decimal resultPriority;
            int calendar_search_interval = mCalendarSearchInterval;
            int search_max_results = mSearchMaxResults;
            bool skipToEndAllowed = isSkipToEndAllowed(dataSets, mConf);

            //prepare for pre filter (advance settings)

            SPSIdentifier[] sps_codes = getSpsCodesByOrder(dataSets.SPSDetailSet, studySeriesRows);

            // The number of requirements is taken as the best priority value; a combination's day
            // with enough lists at exactly that value stops the search.
            decimal bestPriority = BestPossibleResourcePriority(requiredResources);

            DateTime searchEndTime = SearchEndDate;
            DateTime seriesEndTime = GetSeriesEndTime(studySeriesRows, SearchEndDate);
            if (seriesEndTime > SearchEndDate)
                searchEndTime = seriesEndTime;

            List<List<decimal[]>> combinationGroups;
            if (searchConsecutive)
            {
                combinationGroups = GetSortedSharedModalities(facilityList, sps_codes, SchedulingGroupKey, dataSets.ModalityScheduleGroupSet );                
            }
            else
            {
                combinationGroups = CreateModalitiesCombinations(facilityList, sps_codes, SchedulingGroupKey, dataSets);
            }

            if (modsig == null)
                modsig = getModalitySignature(SearchStartDate, searchEndTime, ModalityStudyMap.Keys.ToList());
            resourceSig = resourceSignature;
            if (resourceSig == null)
                resourceSig = getResourceSignature(SearchStartDate, searchEndTime, personKeyList);

            //update the resource priorities before we start
            List<ResourceRequirement> requiredResourcesCopy = CopyResourceRequirement(requiredResources);

            List<Tuple<DateTime, DateTime>> searchIntervals = CreateDayIntervals(SearchStartDate, SearchEndDate);
            bool breakSearch = false;
            List<ScheduleAptItem> tmpListOfResults = new List<ScheduleAptItem>();
            SearchEndDateTime = SearchEndDate;

            #region build maps on URIDM and MoalityDM for all studies before iteration ofver time range
            // Builds every modality and person template object over the full range before the day
            // loop, so the cached objects the probes reuse are not limited to the first window.
            foreach (List<decimal[]> combinationGroup in combinationGroups)
            {
                if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch SearchByModalityAndResourcePriority - Update the ModalityDMMap and the ResourceDMMap for all time range. ");
                foreach (decimal[] combination in combinationGroup)
                {
                    for (int i = 0; i < sps_codes.Length; i++)
                    {
                        List<ResourceRequirement> filteredRequirements = null;
                        if (requiredResourcesCopy != null)
                        {
                            filteredRequirements = getRelevantRequirements(requiredResourcesCopy, sps_codes[i].SPS_ID);
                            // As in the modality priority prefetch, personKeyList is reassigned
                            // for each study and keeps the last value.
                            personKeyList = getPersonKeysFromResources(filteredRequirements);
                        }

                        foreach (decimal currModality in combination)
                        {
                            UpdateModalityDMMap(SchedulingGroupKey, sps_codes[i].SPS_CODE_KEY, currModality, Schema, SearchStartDate, searchEndTime, dataSets);
                            UpdateResourceDMMap(currModality, sps_codes[i], Schema, cacheHelper, SearchStartDate, searchEndTime, dataSets, ref personKeyList, ref filteredRequirements, requiredResourcesCopy);
                            // Fresh copy for the next modality and study, because the pruning is per
                            // modality and study.
                            requiredResourcesCopy = CopyResourceRequirement(requiredResources);
                        }
                    }
                }
            }
            #endregion

            // Loop over search intervals for day to find result
            if ( log4netLogger.IsDebugEnabled ) log4netLogger.Debug( "FullSearch SearchByModalityAndResourcePriority starting the search" );
            foreach (Tuple< DateTime, DateTime > timeInterval in searchIntervals)
            {
                if (log4netLogger.IsDebugEnabled) log4netLogger.Debug(String.Format("FullSearch SearchByModalityAndResourcePriority searching on {0}", timeInterval));

                
                // loop over combinations
                foreach (List<decimal[]> combinationGroup in combinationGroups)
                {
                    if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch SearchByModalityAndResourcePriority searching new priority group of modalities");
                    List<decimal[]> combinationList = combinationGroup;
                    DateTime searchStart = timeInterval.Item1;
                    DateTime searchEnd = timeInterval.Item2;

                    
                    // for now this is not sorted for concecutive and more then 1 series
                    if (searchConsecutive || sps_codes.Length == 1)
                    {
                        combinationList = SortCombinationGroupByEarliestTime(combinationList, searchStart, searchEnd, searchConsecutive, AllowedIndicators, Schema,
                                                    SchedulingGroupKey, AllowedOverbookings, dataSets, advancedSettings,
                                                    requiredResources, personKeyList,
                                                    conflictingAppointments, studySeriesRows,
                                                    modalitySignature, resourceSignature, cacheHelper);
                    }


                    foreach (decimal[] combination in combinationList)
                    {
                        if ( log4netLogger.IsDebugEnabled ) {
                            string combinationStr = String.Join( ", ", combination );
                            log4netLogger.Debug( String.Format( "FullSearch SearchByModalityAndResourcePriority searching on modalities {0}", combinationStr ) );
                        }

                        searchStart = timeInterval.Item1;
                        searchEnd = timeInterval.Item2;

                        // A new map for each combination, with summed resource priorities as keys
                        // in ascending order.
                        localResultLists = new SortedDictionary<decimal, List<List<ScheduleAptItem>>>();
                        // Search while we've found results and the search window is valid: search should progress appropriately pushing window..


                        while ((searchStart.CompareTo(searchEnd) < 0) && (searchStart < SearchEndDate))
                        {
                            if (searchConsecutive)
                            {
                                // Attempt to schedule given criteria [searchStart, searchEnd)  using combination of modalities
                                tmpListOfResults = SearchSingle(AllowedIndicators, searchStart, searchEnd, Schema, SchedulingGroupKey, AllowedOverbookings,
                                                        dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments,
                                                        studySeriesRows,
                                                        combination, modalitySignature, resourceSignature, cacheHelper);
                            }
                            else
                            {
                                // Attempt to schedule given criteria [searchStart, searchEnd]  using combination of choice modalities
                                tmpListOfResults = SearchSingleByModalitySet(combination, AllowedIndicators, searchStart, searchEnd, Schema, SchedulingGroupKey, AllowedOverbookings,
                                                        dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments,
                                                        studySeriesRows, null,
                                                        modalitySignature, resourceSignature, cacheHelper);
                            }

                            // Post Filter: If resources are required, also try to find a resource allocation
                            if (tmpListOfResults.Count > 0 && tmpListOfResults[0].StartTime.CompareTo( DateTime.MinValue ) != 0 &&
                                tmpListOfResults[0].StartTime.CompareTo(searchEnd) < 0)
                            {
                                // Picks the allocation with the lowest summed priority. With no
                                // requirements, the priority is 0 and the result is accepted.
                                bool isValidAllocation = AllocateBestResources(tmpListOfResults, requiredResources, searchConsecutive, dataSets, out resultPriority);

                                if (isValidAllocation)
                                {
                                    if (!localResultLists.ContainsKey(resultPriority))
                                    {
                                        localResultLists[resultPriority] = new List< List< ScheduleAptItem > >();
                                    }
                                    if (log4netLogger.IsDebugEnabled)
                                    {
                                        string resourcesMapStr = String.Join("| ",
                                                                                //loops over spses
                                                                                from item in tmpListOfResults
                                                                                // Collapses a multi-resource SchedulingAptItem into set of decimals (singleton representing "invalid")
                                                                                select (item.SelectedResourceAllocation != null ? item.SelectedResourceAllocation.Values.ToArray() : new decimal[] { -1 })
                                                                                into x
                                                                                //join together multievel decimal 
                                                                                select String.Join(", ", x)
                                                                                );

                                        log4netLogger.Debug(String.Format("FullSearch SearchByModalityAndResourcePriority new result found with priority {0}, starting at (first app.) {1}",
                                                                                                        resultPriority, tmpListOfResults[0].StartTime));
                                        log4netLogger.Debug(String.Format("FullSearch SearchByModalityAndResourcePriority resources = {0}", resourcesMapStr));
                                    }
                                    localResultLists[resultPriority].Add(tmpListOfResults);
                                    resultCounter++;

                                    // Stops once this combination has enough lists at the best
                                    // possible priority. The break leaves the start loop, and the
                                    // lists found so far are still appended below.
                                    if (localResultLists.ContainsKey(bestPriority) && localResultLists[bestPriority].Count >= search_max_results && search_max_results != -1)
                                    {
                                        breakSearch = true;
                                        searchStart = SearchEndDate;
                                        if (log4netLogger.IsDebugEnabled)
                                        {
                                            log4netLogger.Debug("FullSearch SearchByModalityAndResourcePriority we have enough results with highest possible priority, stop search");
                                        }
                                        break;
                                    }
                                }

                                // The start moves past the result whether or not an allocation was
                                // found.
                                searchStart = tmpListOfResults[0].StartTime;

                                if (tmpListOfResults[0].StartTime.Minute % calendar_search_interval != 0)
                                {
                                    searchStart = searchStart.Subtract(new TimeSpan(0, (tmpListOfResults[0].StartTime.Minute % calendar_search_interval), 0));
                                }
                            }
                                // Search on [searchStart,searchEnd] is unsuccessful
                            else
                            {
                                if (skipToEndAllowed)
                                {

                                    if (log4netLogger.IsDebugEnabled)
                                        log4netLogger.Debug("FullSearch SearchPriority searchStart = searchEnd");
                                    searchStart = searchEnd;
                                }
                            }
                            // advance searchStart by inc. mins. to repeat search
                            searchStart = searchStart.AddMinutes(calendar_search_interval);
                        }
                        if (log4netLogger.IsDebugEnabled)
                            log4netLogger.Debug("FullSearch SearchByModalityAndResourcePriority finsihed searching the entire day for current modality combination");

                        //prepare current results for sorting and save it in the current combinations global list, this is for keeping all possible results
                        //and sorting them all by both modality and resource priorities

                        // for each priorty (i.e. all found results) group.. flatten out into list of SchedulingAptItems
                        List<List<ScheduleAptItem>> sortedCurrentCombinationResults =
                            localResultLists.Values.SelectMany(x => x).ToList<List<ScheduleAptItem>>();
                        // add into all results
                        listOfResultLists.AddRange(sortedCurrentCombinationResults);

                        // resultCounter counts every stored list across combinations and days.
                        if (resultCounter >= search_max_results && search_max_results != -1)
                        {
                            breakSearch = true;
                            searchStart = SearchEndDate;
                            if (log4netLogger.IsDebugEnabled)
                            {
                                log4netLogger.Debug("FullSearch SearchByModalityAndResourcePriority reached SearchMaxResult");
                            }
                        }

                        
                        if (breakSearch)
                        {
                            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch SearchByModalityAndResourcePriority breakSearch");
                            break;
                        }
                    } // loop on combination
                    if (breakSearch)
                    {
                        if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch SearchByModalityAndResourcePriority breakSearch");
                        break;
                    }
                    
                } // loop on combinations
                if (breakSearch)
                {
                    if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch SearchByModalityAndResourcePriority breakSearch");
                    break;
                }
            } // loop on search Intervalls

            SearchEndDateTime = DateTime.MinValue;

            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug(String.Format("FullSearch SearchByModalityAndResourcePriority finished, number of results is {0}", listOfResultLists.Count));

            // Trims the merged lists to SearchMaxResults, keeping those appended first.
            if (listOfResultLists.Count > search_max_results && search_max_results != -1)
            {
                listOfResultLists.RemoveRange(search_max_results, listOfResultLists.Count - search_max_results);
            }

            return listOfResultLists;
        }

        /// <summary>
        /// Searching optimal slot based on resources priority
        /// </summary>
        private List<List<ScheduleAptItem>> SearchByResourcePriority(DateTime SearchStartDate, DateTime SearchEndDate,
                List<List<Decimal>> facilityList, bool searchConsecutive, List<int> AllowedIndicators, decimal Schema, decimal SchedulingGroupKey,
                int AllowedOverbookings, SearchDataSets dataSets,
                Dictionary<DayOfWeek, DateTime[]> advancedSettings, List<ResourceRequirement> requiredResources, List<decimal> personKeyList,
                List<ScheduleAptItem> conflictingAppointments, DataRow[] studySeriesRows,
                Dictionary<DateTime, Dictionary<decimal, String>> modalitySignature, Dictionary<DateTime, Dictionary<decimal, String>> resourceSignature, PostFilterCacheHelper cacheHelper)
        {
            // Searches day by day. At each start it takes the earliest full result across the
            // facility groups, allocates the persons with the lowest summed priority, and files
            // the result under that priority for the day. A day's results are appended lowest
            // priority first. The search stops when a day holds SearchMaxResults lists at the best
            // priority or the total reaches SearchMaxResults, and the list is then cut to that
            // many.
            if (log4netLogger.IsDebugEnabled)
                log4netLogger.Debug("FullSearch SearchByResourcePriority");
            List<List<ScheduleAptItem>> listOfResultLists = new List<List<ScheduleAptItem>>();
            SortedDictionary<decimal, List<List<ScheduleAptItem>>> localResultLists;

            int resultCounter = 0;
            decimal resultPriority;
            int calendar_search_interval = mCalendarSearchInterval;
            int search_max_results = mSearchMaxResults;
            bool skipToEndAllowed = isSkipToEndAllowed(dataSets, mConf);

            
            // preparing for pre-filter data (advance settings) in upcoming loop
            SPSIdentifier[] sps_codes = getSpsCodesByOrder(dataSets.SPSDetailSet, studySeriesRows);

            decimal bestPriority = BestPossibleResourcePriority(requiredResources);

            DateTime searchEndTime = SearchEndDate;
            DateTime seriesEndTime = GetSeriesEndTime(studySeriesRows, SearchEndDate);
            if (seriesEndTime > SearchEndDate)
                searchEndTime = seriesEndTime;

            // Fetched only when the field is still null, so a signature left by an earlier search
            // on this instance is reused.
            if (modsig == null)
            {
                modsig = getModalitySignature(SearchStartDate, searchEndTime, ModalityStudyMap.Keys.ToList());
            }
            resourceSig = resourceSignature;
            if (resourceSig == null)
            {
                resourceSig = getResourceSignature(SearchStartDate, searchEndTime, personKeyList);
            }

            //update the resource priorities before we start
            List<ResourceRequirement> requiredResourcesCopy = CopyResourceRequirement(requiredResources);

            List<Tuple<DateTime, DateTime>> searchIntervals = CreateDayIntervals(SearchStartDate, SearchEndDate);
            List<ScheduleAptItem> tmpListOfResults = new List<ScheduleAptItem>();

            List<List<ScheduleAptItem>> sortedCurrentCombinationResults = new List<List<ScheduleAptItem>>();
            List<SortedDictionary<decimal, List<List<ScheduleAptItem>>>> currentCombinationResultLists = new List< SortedDictionary< decimal, List< List< ScheduleAptItem > > > >();
            bool breakSearch = false;

            // search progress
            if ( log4netLogger.IsDebugEnabled ) log4netLogger.Debug( "FullSearch SearchByResourcePriority starting the search" );
            foreach (Tuple< DateTime, DateTime > timeInterval in searchIntervals)
            {
                // Each day gets a fresh priority map below, so priority ordering applies within a
                // day and earlier days stay ahead in the final list.
                if (log4netLogger.IsDebugEnabled) log4netLogger.Debug(String.Format("FullSearch SearchByResourcePriority searching on {0}", timeInterval));
                
                // collection of possible results
                localResultLists = new SortedDictionary<decimal, List<List<ScheduleAptItem>>>();

                // search window end points
                DateTime searchStart = timeInterval.Item1;
                DateTime searchEnd = timeInterval.Item2;

                 
                // keep searching up tio given inc. step tio searchEnd date..
                while ((searchStart.CompareTo(searchEnd) < 0) && (searchStart < SearchEndDate))
                {
                    // the list of scheduled appts for current searchStart date
                    List<ScheduleAptItem> bestResult = new List<ScheduleAptItem>();
                    // iterate over modalities attempting to schedule studies on given modality and current date
                    foreach (List<decimal> modalityList in facilityList)
                    {
                        if (log4netLogger.IsDebugEnabled)
                        {
                            string facilityModalities = String.Join(", ", modalityList);
                            log4netLogger.Debug(String.Format("FullSearch SearchByResourcePriority modalities in current facilitiy: {0}", facilityModalities));
                        }

                        // The consecutive branch passes no modality subset, so each facility
                        // iteration searches all modalities.
                        if (searchConsecutive)
                        {
                            tmpListOfResults = SearchSingle(AllowedIndicators, searchStart, searchEnd, Schema, SchedulingGroupKey, AllowedOverbookings,
                                                    dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments,
                                                    studySeriesRows,
                                                    null, modalitySignature, resourceSignature, cacheHelper);
                        }
                        else
                        {
                            tmpListOfResults = SearchSingleNonConsecutive(AllowedIndicators, searchStart, searchEnd, Schema, SchedulingGroupKey, AllowedOverbookings,
                                                    dataSets, advancedSettings, requiredResources, personKeyList, conflictingAppointments,
                                                    studySeriesRows,
                                                    modalityList, modalitySignature, resourceSignature, cacheHelper);
                        }

                        // Keeps the earliest first start across the facilities; on a tie the
                        // earlier facility stays.
                        if (bestResult.Count == 0)
                            bestResult = tmpListOfResults;
                        else if (tmpListOfResults.Count > 0 && bestResult[0].StartTime > tmpListOfResults[0].StartTime)
                            bestResult = tmpListOfResults;
                    }

                    if (bestResult.Count > 0 && bestResult[0].StartTime.CompareTo(DateTime.MinValue) != 0)
                    {
                        bool resourceAllocated = AllocateBestResources(bestResult, requiredResources, searchConsecutive, dataSets, out resultPriority);

                        if (resourceAllocated)
                        {
                            if (!localResultLists.ContainsKey(resultPriority))
                            {
                                localResultLists[resultPriority] = new List<List<ScheduleAptItem>>();
                            }
                            if (log4netLogger.IsDebugEnabled)
                            {
                                //loops over spses
                                string resourcesMapStr = String.Join("| ",
                                                                        from item in bestResult
                                                                        // Collapses a multi-resource SchedulingAptItem into set of decimals (singleton representing "invalid")
                                                                        select (item.SelectedResourceAllocation != null ? item.SelectedResourceAllocation.Values.ToArray() : new decimal[] { -1 })
                                                                            into x
                                                                            // Collapses singleton decimal arrays into comma delim string
                                                                        select String.Join(", ", x)
                                                                        );
                                log4netLogger.Debug( String.Format( "FullSearch SearchByModalityAndResourcePriority new result found with priority {0}, starting at (first app.) {1}",
                                                                                                resultPriority, bestResult[0].StartTime ) );
                                log4netLogger.Debug(String.Format("FullSearch SearchByModalityAndResourcePriority resources = {0}", resourcesMapStr));
                            }

                            localResultLists[resultPriority].Add(bestResult);
                            resultCounter++;
                            // Enough lists at the best possible priority within this day stop the
                            // search.
                            if (localResultLists.ContainsKey(bestPriority) && localResultLists[bestPriority].Count >= search_max_results && search_max_results != -1)
                            {
                                breakSearch = true;
                                searchStart = SearchEndDate;
                                if (log4netLogger.IsDebugEnabled)
                                {
                                    log4netLogger.Debug(String.Format("FullSearch SearchByResourcePriority - we have enough results with highest possible priority({0}), stop search", bestPriority));
                                }
                            }
                        }
                        else
                        {
                            if (skipToEndAllowed)
                            {
                                searchStart = searchEnd;
                            }
                        }

                        if (breakSearch)
                        {
                            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch SearchByResourcePriority breakSearch");
                            break;
                        }
                        // Resumes one interval after the result's start rounded down to the
                        // interval. With an interval of 15 and a result at 10:40, the next probe
                        // starts at 10:45.
                        searchStart = bestResult[0].StartTime;

                        if (bestResult[0].StartTime.Minute % calendar_search_interval != 0)
                        {
                            searchStart = searchStart.Subtract(new TimeSpan(0, (bestResult[0].StartTime.Minute % calendar_search_interval), 0));
                        }
                    }
                    else
                    {
                        if (skipToEndAllowed)
                        {
                            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch SearchByResourcePriority searchStart = searchEnd");
                            // With no result from this start and skip-to-end allowed, the start
                            // jumps to the requested end, which ends this day's loop.
                            searchStart = SearchEndDate;
                        }
                    }
                    searchStart = searchStart.AddMinutes(calendar_search_interval);
                }

                //prepare current results for sorting and save it in the current combinations global list, this is for keeping all possible results
                //and sorting them all by both modality and resource priorities
                sortedCurrentCombinationResults =
                    localResultLists.Values.SelectMany(x => x).ToList<List<ScheduleAptItem>>();
                listOfResultLists.AddRange(sortedCurrentCombinationResults);

                // The total across days is checked after each day.
                if (resultCounter >= search_max_results && search_max_results != -1)
                {
                    breakSearch = true;
                    searchStart = SearchEndDate;
                    if (log4netLogger.IsDebugEnabled)
                    {
                        log4netLogger.Debug("FullSearch SearchByResourcePriority reached SearchMaxResult");
                    }
                } 


                if (breakSearch)
                {
                    if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch SearchByResourcePriority breakSearch");
                    break;
                }
            } 
            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch SearchByResourcePriority finished");

            if (listOfResultLists.Count > search_max_results && search_max_results != -1)
            {
                listOfResultLists.RemoveRange(search_max_results, listOfResultLists.Count - search_max_results);
            }

            return listOfResultLists;
        }

        /// <summary>
        /// Returns the number of requirements, which both resource priority searches use as the
        /// best summed priority a result can reach, or 0 when there are none.
        /// </summary>
        private decimal BestPossibleResourcePriority( List<ResourceRequirement> requiredResources )
        {
            return requiredResources.Count;
        }
        /// <summary>
        /// True when an equal combination is already listed, compared with SameCombination; a
        /// linear scan over the kept combinations.
        /// </summary>
        private bool CombinationAlreadyExists(List<ResourceIdentifier[]> combinations, ResourceIdentifier[] newCombination)
        {
            foreach (ResourceIdentifier[] combination in combinations)
            {
                if (SameCombination(newCombination, combination))
                {
                    return true;
                }
            }

            return false;
        }

        //compares the resourceS of the given combinations and returns true is they are alike online to the permuatations of the combinatiuos themselves are different
        private bool SameCombination(ResourceIdentifier[] combination1, ResourceIdentifier[] combination2)
        {
            // Collects the person keys per study and role for each combination, then compares the
            // sorted lists. The same persons spread differently over requirements of one study and
            // role therefore count as equal. For example, two nurse requirements on study 5 filled
            // [P1, P2] and [P2, P1] are equal. Both combinations must have the same length and the
            // same study and role keys, as they do when built from one requirement map.
            Dictionary<string, List<decimal>> combinationKeys1 = new Dictionary<String, List<decimal>>();
            Dictionary<string, List<decimal>> combinationKeys2 = new Dictionary<String, List<decimal>>();
            for (int i = 0; i < combination1.Length; i++)
            {
                string combinationIdKey1 = String.Format("{0}|{1}", combination1[i].SPSID, combination1[i].RoleTypeKey);
                string combinationIdKey2 = String.Format("{0}|{1}", combination2[i].SPSID, combination2[i].RoleTypeKey);

                if (!combinationKeys1.ContainsKey(combinationIdKey1))
                {
                    combinationKeys1[combinationIdKey1] = new List<decimal>();
                }
                combinationKeys1[combinationIdKey1].Add(combination1[i].Key);

                if (!combinationKeys2.ContainsKey(combinationIdKey2))
                {
                    combinationKeys2[combinationIdKey2] = new List<decimal>();
                }
                combinationKeys2[combinationIdKey2].Add(combination2[i].Key);
            }

            foreach (string combinationIdKey in combinationKeys1.Keys)
            {
                if (!combinationKeys1[combinationIdKey].OrderBy(t => t).SequenceEqual(combinationKeys2[combinationIdKey].OrderBy(t => t)))
                    return false;
            }
            return true;
        }

        //returns TRUE if all sps results were allocated
        private bool AllocateBestResources(List<ScheduleAptItem> CurrRes, List<ResourceRequirement> requiredResources, bool searchConsecutive,
            SearchDataSets dataSets, out decimal totalResultPriority)
        {
            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch AllocateBestResources");
            // With no requirements, the result is accepted at priority 0.
            if (requiredResources == null || requiredResources.Count == 0)
            {
                if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch AllocateBestResources not a multi resource study");
                //for a study that doesn't require resources, the resources priority is the best possible
                totalResultPriority = 0;
                return true;
            }

            Dictionary<decimal, ResourceIdentifier> requirementToResourceMap = BestResourcesCombination(CurrRes, requiredResources, dataSets, out totalResultPriority);

            // Priority -1 together with false marks a result whose persons cannot be allocated;
            // the callers then drop it.
            if (requirementToResourceMap == null || requirementToResourceMap.Count == 0)
            {
                if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch AllocateBestResources() BestResourcesCombination returned 0 results");
                totalResultPriority = -1;
                return false;
            }
            
            foreach (SchedulingDataModel.DataModel.ScheduleAptItem currRes in CurrRes)
            {
                List<ResourceRequirement> filteredRequirements = getRelevantRequirements(requiredResources, currRes.SPS_ID);
                if (filteredRequirements.Count > 0)
                {
                    //Assign the best resources allocations to the resulting appointments
                    currRes.SelectedResourceAllocation = new Dictionary<decimal, decimal>();
                    currRes.SelectedResourcesPriorities = new Dictionary<decimal, decimal>();
                    foreach (ResourceRequirement req in filteredRequirements)
                    {
                        // Every requirement of this study has an entry in the map, since the
                        // chosen combination holds one person per requirement.
                        currRes.SelectedResourceAllocation[req.RequirementKey] = requirementToResourceMap[req.RequirementKey].Key;
                        currRes.SelectedResourcesPriorities[req.RequirementKey] = requirementToResourceMap[req.RequirementKey].Priority;
                        if (log4netLogger.IsDebugEnabled)
                        {
                            log4netLogger.Debug(String.Format("Allocated resource for sps {0} and requirement key {1} is {2}", currRes.SPS_ID, req.RequirementKey, requirementToResourceMap[req.RequirementKey].Key));
                        }
                    }
                }
            }
            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch AllocateBestResources finished");
            return true;
        }


        // Main function for determining best resource when more than one is required for study(s): given a required set of resources to be allocated given custom resource subsets,
        // this function attempts to find an allocation (which of the available resources per requirement) that provides the best resource priority and returns that combination.
        private Dictionary<decimal, ResourceIdentifier> BestResourcesCombination(List<ScheduleAptItem> CurrRes, List<ResourceRequirement> requiredResources,
            SearchDataSets dataSets, out decimal totalResultPriority)
        {
            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug(String.Format("FullSearch BestResourcesCombination() started for CurrRes with start time: {0}", CurrRes[0].StartTime));
            if (CurrRes == null || CurrRes.Count == 0)
            {
                if (log4netLogger.IsErrorEnabled) log4netLogger.Error("FullSearch BestResourcesCombination() CurRes  is null or empty");
                totalResultPriority = -1;
                return null;
            }
            // Make sure there is a entry per requirement.
            Dictionary<decimal, ResourceIdentifier[]> requirementToResources = new Dictionary<decimal, ResourceIdentifier[]>();

            // For each resource requirement... 
            int[] possiblePersons = new Int32[requiredResources.Count];
            // For each requirement, the candidates are its subset persons that the matching
            // appointment found valid, and the subclass attaches priorities for the modality's
            // location. A requirement without a matching appointment or without prioritised
            // candidates fails the whole allocation with priority -1.
            for (int i = 0; i < requiredResources.Count; i++)
            {
                ResourceRequirement req = requiredResources[i];
                List<decimal> availPersonKeys = null;

                ScheduleAptItem matchingAppointment = GetMatchingAptItem(CurrRes, req.SPSID);
                if (matchingAppointment == null)
                {
                    if (log4netLogger.IsErrorEnabled) log4netLogger.Error(String.Format("FullSearch BestResourcesCombination() there is no result for requirement with key {0} for SPSID={1}", req.RequirementKey, req.SPSID));
                    totalResultPriority = -1;
                    return null;
                }
                availPersonKeys = req.SubsetPersonKeys.Intersect(matchingAppointment.ValidResources).ToList();

                // Get results for resources for the single requirement
                decimal modalityResLocation = getModalityResourceLocation(matchingAppointment.Modality, dataSets.ModalitySet);
                ResourceIdentifier[] resources = GetResourcePriorities(req.SPSCodeKey, availPersonKeys, dataSets.ResourceScheduleSet, modalityResLocation);
                if (resources == null || resources.Length == 0)
                {
                    if (log4netLogger.IsErrorEnabled){
                        log4netLogger.Error(String.Format("FullSearch BestResourcesCombination() could not find priorities for resources {0} on modality {1} with resource location {2}",
                              String.Join(", ", availPersonKeys), matchingAppointment.Modality, modalityResLocation       ));
                    }
                    totalResultPriority = -1;
                    return null;
                }

                // Attach requirement information to this resource(s)
                for (int j = 0; j < resources.Length; j++)
                {
                    // Stamps the requirement's study, key and role onto each returned identifier,
                    // which the combination builder and SameCombination read.
                    resources[j].SPSID = req.SPSID;
                    resources[j].RequirementKey = req.RequirementKey;
                    resources[j].RoleTypeKey = req.ResourceRoleTypeKey;
                }

                // Track the resources found to satisfy the current requirement and how many of them there are
                requirementToResources[req.RequirementKey] = resources;
                possiblePersons[i] = availPersonKeys.Count();
            }

            // Cache key built from the candidate person keys of each requirement, in dictionary
            // order: candidates [4, 7] and [9] give "4, 7|9".
            string cacheKey = String.Join("|", requirementToResources.Keys.Select( key => String.Join(", ", (requirementToResources[key].Select(res => res.Key )) ) ));

            if (ResourceCombinatiosCache == null)
            {
                ResourceCombinatiosCache = new Dictionary<string, Dictionary<decimal, List<ResourceIdentifier[]>>>();
            }

            int bestPriority = -1;
            Dictionary<decimal, List<ResourceIdentifier[]>> allCombinations = null;

            // Since could have searched same requirements list previously, check if new signature is in the cache, else add it
            if (ResourceCombinatiosCache.ContainsKey(cacheKey))
            {
                if (log4netLogger.IsDebugEnabled) log4netLogger.Debug(String.Format("FullSearch BestResourcesCombination() combinations are already in cache!! cacheKey = {0}", cacheKey));
                allCombinations = ResourceCombinatiosCache[cacheKey];
                // Each cached value holds a single entry, the best priority, so the first key is
                // that priority.
                bestPriority = (int)allCombinations.ElementAt(0).Key;
            }
            else
            {
                // Get all possible combinations allowed by, i.e. combinations of the results
                List<ResourceIdentifier[]> combinations = CreateResourceCombinations(requirementToResources);

                if (combinations != null)
                {
                    // Groups the complete combinations by summed priority; the first group has the
                    // lowest sum.
                    var grouppedLists = combinations.GroupBy(a => a.Select(b => b.Priority).ToArray().Sum()).OrderBy(x => x.Key);

                    var group = grouppedLists.ElementAt(0);
                    bestPriority = group.Key;

                    List<ResourceIdentifier[]> supportedCombinations = group.Select(combination => combination.Select(resourceIdentifier => resourceIdentifier).ToArray()).ToList();

                    // Within that group, keeps only the combinations with the fewest person
                    // changes between neighbouring requirements.
                    var priorityGroupedCombos = from x in supportedCombinations
                                                let r = new KeyValuePair<decimal, ResourceIdentifier[]>(CountResourceChanges(x), x)
                                                group r by r.Key into resourceKeyGroups
                                                orderby resourceKeyGroups.Key ascending
                                                select resourceKeyGroups;

                    var resourceChangeGroup = priorityGroupedCombos.ElementAt(0);
                    ResourceIdentifier[][] smallestResourceChanges = resourceChangeGroup.Select(c => c.Value).ToArray();

                    // Stores the best priority with its combinations, so later results with the
                    // same candidates reuse them.
                    ResourceCombinatiosCache[cacheKey] = new Dictionary<decimal, List<ResourceIdentifier[]>>();
                    ResourceCombinatiosCache[cacheKey][bestPriority] = smallestResourceChanges.ToList<ResourceIdentifier[]>();

                    allCombinations = ResourceCombinatiosCache[cacheKey];
                }
            }

            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug(String.Format("FullSearch BestResourcesCombination() - the best priority is {0}", bestPriority));
            if (allCombinations == null)
            {
                totalResultPriority = -1;
                if (log4netLogger.IsDebugEnabled) log4netLogger.Debug(String.Format("FullSearch BestResourcesCombination() could not find any resource combination for result that starts at {0}",
                    CurrRes[0].StartTime));
                return null;
            }

            // The shuffle just below works in place on the cached list, so among the best
            // combinations one is picked at random and the cached order changes on each call.
            Dictionary<decimal, ResourceIdentifier> requirementToResourceMap = new Dictionary<decimal, ResourceIdentifier>();
            
            // Shuffle the list of all the combinations that share the best priority, 
            SearchHelper.Shuffle(allCombinations[bestPriority]);
            
            // Record the resource for each requirement for the first item
            foreach (ResourceIdentifier r in allCombinations[bestPriority][0] )
            {
                // Maps each requirement key to the person chosen for it in the first combination.
                requirementToResourceMap[r.RequirementKey] = r;
            }

            totalResultPriority = bestPriority;

            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug(String.Format("FullSearch BestResourcesCombination() finished, bestPriority found = {0}", bestPriority));
            return requirementToResourceMap;
        }

        // Generate "all" valid combinations of resource allocations for the set of resource
        private List<ResourceIdentifier[]> CreateResourceCombinations(Dictionary<decimal, ResourceIdentifier[]> requirementToResources)
        {

            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch CreateResourceCombinations() started");
            int n = requirementToResources.Count;
            // Same odometer as the modality combinations: one candidate index per requirement,
            // with -1 meaning none chosen yet.
            int[] counters_max = requirementToResources.Values.Select(req => req.Length).ToArray();
            List<ResourceIdentifier[]> allResourceCombinations = new List<ResourceIdentifier[]>();
            int[] counters = Enumerable.Repeat(-1, n).ToArray();
            List<int[]> combinationsKeyIndexes = new List<Int32[]>();
            int i = 0;

            Dictionary<decimal, List<decimal>> resourceUsedBySps = new Dictionary<decimal, List<decimal>>();
            while (i >= 0)
            {
                if (i >= counters_max.Length)
                {
                    // this is for a single combination - one resource chosen per requirement
                    combinationsKeyIndexes.Add((Int32[])counters.Clone());
                    ResourceIdentifier[] oneResourcePerEachSPSRequirement = new ResourceIdentifier[n];
                    int j = 0;
                    // For each combination, rejects one person taking two requirements of the same
                    // study; a person may still serve requirements of different studies.
                    resourceUsedBySps.Clear();
                    bool areCompatible = true;
                    foreach (KeyValuePair<decimal, ResourceIdentifier[]> studyToResources in requirementToResources)
                    {
                        if (resourceUsedBySps.ContainsKey(studyToResources.Value[counters[j]].SPSID) && resourceUsedBySps[studyToResources.Value[counters[j]].SPSID].Contains(studyToResources.Value[counters[j]].Key))
                        {
                            areCompatible = false;
                            break;
                        }

                        if (!resourceUsedBySps.ContainsKey(studyToResources.Value[counters[j]].SPSID))
                        {
                            resourceUsedBySps[studyToResources.Value[counters[j]].SPSID] = new List<decimal>();
                        }

                        resourceUsedBySps[studyToResources.Value[counters[j]].SPSID].Add(studyToResources.Value[counters[j]].Key);
                            
                        oneResourcePerEachSPSRequirement[j] = studyToResources.Value[counters[j]];
                        j++;
                    }

                    //makes sure that the resource permutation is indeed a combination
                    //if it is not - the resource permutation doesn't get added
                    if (areCompatible && !CombinationAlreadyExists(allResourceCombinations, oneResourcePerEachSPSRequirement))
                    {
                        // Added only when no combination kept so far is equal to it under
                        // SameCombination.
                        allResourceCombinations.Add(oneResourcePerEachSPSRequirement);
                    }
                    i--;
                    continue;
                }
                counters[i]++;
                if (counters[i] >= counters_max[i])
                {
                    counters[i] = -1;
                    i--;
                }
                else
                {
                    i++;
                }
            }
            // Null rather than an empty list tells BestResourcesCombination that no valid
            // combination exists.
            if (allResourceCombinations.Count == 0)
            {
                if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearch CreateResourcesCombinations() - no valid combination found");
                return null;
            }
            log4netLogger.Debug("FullSearch CreateResourcesCombinations() - no valid combination found");
            return allResourceCombinations;
        }

        /// <summary>
        /// Returns the first appointment for the study, or null.
        /// </summary>
        private ScheduleAptItem GetMatchingAptItem(List<ScheduleAptItem> CurrRes, decimal spsID)
        {
            foreach (ScheduleAptItem curr in CurrRes)
            {
                if (curr.SPS_ID == spsID)
                {
                    return curr;
                }
            }

            return null;
        }


        /// <summary>
        /// Counts neighbouring positions with different persons, so [P1, P1, P2] gives 1. Fewer
        /// changes mean the same person serves more requirements in a row.
        /// </summary>
        private int CountResourceChanges(ResourceIdentifier[] resource)
        {
            if (resource.Length == 0) return 0;
            
            int count = 0;

            for (int i = 1; i < resource.Length; i++)
            {
                count += (resource[i].Key != resource[i - 1].Key) ? 1 : 0;
            }

            return count;
        }

        // look for the end date of the series: check if there is no minutes after shorter then the running search end date
        private DateTime GetSeriesEndTime(DataRow[] studySeriesRows, DateTime EndSearchDate)
        {
            // Null rows give DateTime.MinValue, which the callers' later-than checks never pick.
            // Otherwise the result is the end plus the largest MAXIMUM_MINUTES_AFTER, with null
            // cells skipped. The maximum starts at 0, so negative values add nothing, and the cast
            // to int drops fractional minutes. Example: values 60 and 120 with an end of 18:00
            // give 20:00.
            DateTime retVal = DateTime.MinValue;

            if (studySeriesRows == null)
                return retVal;

            decimal maxSeriesTime = new decimal();

            foreach (DataRow studySeriesRow in studySeriesRows)
            {
                decimal seriesTime = new decimal();
                if (!studySeriesRow.IsNull("MAXIMUM_MINUTES_AFTER"))
                {
                    seriesTime = (decimal)studySeriesRow["MAXIMUM_MINUTES_AFTER"];
                    maxSeriesTime = Math.Max(maxSeriesTime, seriesTime);
                }
            }
            retVal = EndSearchDate.AddMinutes((int)maxSeriesTime);

            return retVal;
        }


    }
}
