/*
 * Holds one modality's schedule template in memory and searches it for appointment times. A search
 * first picks a start from the availability bands through SearchHelper.SearchInIndicators. It then
 * checks the per-minute booking signature through SearchHelper.CheckInSignature, and then checks
 * that the required resources, each a ResourceTemplateDM with its own bands and signature, can be
 * matched. Each check that fails gives a number of minutes to move forward, and the search repeats
 * from that point. SearchMulti chains single searches to collect several options, and every search
 * reads mConf, so it must be set before searching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velneto.RISr2.Configuration;
using Scheduling.DataModel.SearchDM;
using SchedulingDataModel.DataModel;

namespace SchedulingDataModel.DataModel.SearchDM
{
    /// <summary>
    /// Represents A modality template in the memory. i.e. in the web / service / OMC
    /// </summary>
    public class ModalityTemplateDM
    {
        #region Members
        private DateTime mStartDateTime;
        private DateTime mEndDateTime;
        /// <summary>
        /// One booking count per minute, where index 0 is midnight of StartDate's day; after the
        /// split in the Signature setter each entry is 0 to 15.
        /// </summary>
        private byte[] mSignature;
        /// <summary>
        /// SearchHelper.SearchInIndicators stops at the first band that starts after EndDate, so
        /// any band listed after that one is never examined.
        /// </summary>
        private List<ScheduleAvailibiltyIndicator> mAvailibilityList;
        #endregion

        #region Priperties
        public DateTime StartDate
        {
            get { return mStartDateTime; }
            set { mStartDateTime = value; }
        }

        public DateTime EndDateTime
        {
            get
            {
                return mEndDateTime;
            }
            set
            {
                mEndDateTime = value;
            }
        }

        public byte[] Signature
        {
            get
            {
                return mSignature;
            }
            set
            {
                // Every assignment splits the given bytes, so the stored array is twice the input
                // length; reading Signature and assigning it back would split the values a second
                // time.
                mSignature = Convert8BitTo4BitByteArray(value);
            }
        }

        public List<ScheduleAvailibiltyIndicator> AvailibilityList
        {
            get { return mAvailibilityList; }
            set { mAvailibilityList = value; }
        }

        /// <summary>
        /// Supplies DefAvailIndKey, MinimumStudyDuration and FullStudyinValidColor to the searches,
        /// which throw if it is null when they run.
        /// </summary>
        public SystemConfiguration mConf { get; set; }
        #endregion

        #region Ctor & Dtor
        public ModalityTemplateDM(DateTime StartDate, DateTime EndDate, byte[] Signature, List<ScheduleAvailibiltyIndicator> AvailibiltyList, SystemConfiguration conf)
        {
            this.StartDate = StartDate;
            this.EndDateTime = EndDate;
            this.Signature = Signature;
            this.AvailibilityList = AvailibiltyList;
            mConf = conf;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Searches with no resources and no requirements. An empty requirement list always counts
        /// as met, so only the bands and the signature decide. isSeries is false, so no time after
        /// EndDate is kept.
        /// </summary>
        public Scheduling.DataModel.SearchDM.Suggestion SearchSingle(List<int> AllowedIndicators, DateTime StartDate, DateTime EndDate, ref int Duration, int AllowedOverbookings, out int NumOfBookings,
            bool isSameModality, DateTime prevEndTime, int currentPreparationTime, ref int prevPreparationTime)
        {
            return SearchSingle(AllowedIndicators, StartDate, EndDate, ref Duration, AllowedOverbookings, new Dictionary<decimal, ResourceTemplateDM>(),
                new List<Scheduling.DataModel.SearchDM.ResourceRequirement>(), out NumOfBookings, false, isSameModality, prevEndTime, currentPreparationTime, ref prevPreparationTime);
        }
        public Scheduling.DataModel.SearchDM.Suggestion SearchSingle(List<int> AllowedIndicators, DateTime StartDate, DateTime EndDate, ref int Duration,
            int AllowedOverbookings, Dictionary<decimal, ResourceTemplateDM> resourceDMs, List<Scheduling.DataModel.SearchDM.ResourceRequirement> requiredResources, out int NumOfBookings,
            bool isSeries, bool isSameModality, DateTime prevEndTime, int currentPreparationTime, ref int prevPreparationTime)
        {
            // SearchInIndicators rewrites prevPreparationTime through ref on each call, so every
            // retry restores this value first and starts from what the caller passed.
            int origPreparationTime = prevPreparationTime;
            //Generate a list of allowed indicators in addition bring the default indicator key
            //from the server.
            List<int> FullAllowedIndicators = new List<int>();
            FullAllowedIndicators.AddRange(AllowedIndicators);
            int DefAvailIndKey = mConf.DefAvailIndKey;
            if (!FullAllowedIndicators.Contains(DefAvailIndKey))
            {
                FullAllowedIndicators.Add(DefAvailIndKey);
            }

            DateTime tmpSugg = new DateTime();
            // Stays 0 when no band fits; otherwise it holds the highest count in the slot from the
            // last signature check.
            NumOfBookings = 0;
            List<decimal> trimmedResourcesPool = new List<decimal>();

            // Floor for Duration in every band search; a Duration below it is raised to this
            // value.
            int minStudyDuration = mConf.MinimumStudyDuration;

            //Search for an interval in the entire availability list.
            DateTime Sugg = SearchHelper.SearchInIndicators(AvailibilityList, AllowedIndicators, StartDate, EndDate, ref Duration,
                mConf.FullStudyinValidColor,
                isSameModality, prevEndTime, currentPreparationTime, minStudyDuration, ref prevPreparationTime);
            // DateTime.MinValue means no band fitted. The merged list with the default key is used
            // only by the resource searches in VerifyResources; the modality's own band search
            // above uses AllowedIndicators as given.
            if (Sugg.CompareTo(DateTime.MinValue) > 0)
            {
                // Minutes to move forward because the signature is full at the proposed time; 0
                // means the slot has room within AllowedOverbookings.
                int minutesToAdd = this.CheckInSignature(Sugg,
                    Duration, AllowedOverbookings, out NumOfBookings);

                // Stays false when the signature already asks for a shift, which keeps the loop
                // below running even though resources were never checked.
                bool isValidResources = false;

                //if no minutes to add we can try to locate resources
                if (minutesToAdd == 0)
                {
                    trimmedResourcesPool = VerifyResources(Sugg, Duration,
                        EndDate, FullAllowedIndicators, AllowedOverbookings,
                        resourceDMs, requiredResources, out minutesToAdd);
                    // VerifyResources returns 0 only after its own requirement check passes;
                    // validity is then taken from the returned pool.
                    isValidResources = (minutesToAdd == 0) ? verifyResourceList(trimmedResourcesPool, requiredResources) : false;
                }

                // Each pass moves the start by the last shift found. Example: a proposal at 09:00
                // with 20 blocked minutes retries from 09:20.
                while ((minutesToAdd > 0 && Sugg.CompareTo(DateTime.MinValue) != 0) || !isValidResources)
                {
                    StartDate = Sugg.AddMinutes(minutesToAdd);

                    // A series search may pass EndDate and keep looking, but a result after
                    // EndDate is still dropped at the end of the method.
                    if (StartDate > EndDate && !isSeries)
                    {
                        Sugg = DateTime.MinValue;
                        break;
                    }
                    else
                    {
                        prevPreparationTime = origPreparationTime;

                        Sugg = SearchHelper.SearchInIndicators(AvailibilityList, AllowedIndicators, StartDate, EndDate, ref Duration,
                             mConf.FullStudyinValidColor,
                            isSameModality, prevEndTime, currentPreparationTime, minStudyDuration, ref prevPreparationTime);

                        // No later band fits, so the loop ends with Sugg at DateTime.MinValue.
                        if (!Sugg.Equals(DateTime.MinValue))
                        {
                            minutesToAdd = this.CheckInSignature(Sugg,
                                Duration, AllowedOverbookings, out NumOfBookings);
                            if (minutesToAdd == 0)
                            {
                                trimmedResourcesPool = VerifyResources(Sugg, Duration,
                                    EndDate, FullAllowedIndicators, AllowedOverbookings,
                                    resourceDMs, requiredResources, out minutesToAdd);
                                isValidResources = (minutesToAdd == 0) ? verifyResourceList(trimmedResourcesPool, requiredResources) : false;
                                if ((minutesToAdd == 0) &&
                                   (isValidResources == false))
                                {
                                    minutesToAdd = 5; //just to make sure we'll move forward inside the loop.
                                }
                            }
                        }
                        else
                            break;
                    }
                }
            }

            // DateTime.MinValue is not after EndDate, so a failed search returns MinValue, the
            // same as the default. Only a time found after EndDate, which can happen in a series,
            // is replaced by the default. The pool is the last one VerifyResources returned and
            // can come from an earlier attempt.
            if (Sugg <= EndDate)
                tmpSugg = Sugg;
            return new Scheduling.DataModel.SearchDM.Suggestion() { SuggestionTime = tmpSugg, ValidResources = trimmedResourcesPool };
        }


        /// <summary>
        /// Checks every resource at Sugg and returns the keys that are free there. Through
        /// minutesToAddRet it gives how far to move when those keys can't meet requiredResources,
        /// and 0 when they can. Duration is a value parameter here, so changes SearchInIndicators
        /// makes to it stay local.
        /// </summary>
        private List<decimal> VerifyResources(DateTime Sugg, int Duration, DateTime EndDate, List<int> AllowedIndicators, int AllowedOverbookings,
            Dictionary<decimal, ResourceTemplateDM> resourceDMs, List<Scheduling.DataModel.SearchDM.ResourceRequirement> requiredResources, out int minutesToAddRet)
        {
            minutesToAddRet = 0;
            List<decimal> validResource = new List<decimal>();
            Dictionary<decimal, int> minutesAdditionForResources = new Dictionary<decimal, int>();
            int minimumStudyDuration = mConf.MinimumStudyDuration;

            //Looking for a possible resource at the time of suggestion
            foreach (KeyValuePair<decimal, ResourceTemplateDM> res in resourceDMs)
            {
                int tmpAmountofBookings = 0; //we don't use this vars cause it's a resource signature dm.
                int tempPreparationTime = 0;
                // Searches this resource's bands from Sugg with the whole study required inside
                // valid bands and no preparation adjustment. The merged indicator list, which
                // includes the default key, applies here.
                DateTime suggForRes = SearchHelper.SearchInIndicators(res.Value.AvailabilityList, AllowedIndicators, Sugg, EndDate, ref Duration,
                    true, false, DateTime.MinValue, 0, minimumStudyDuration, ref tempPreparationTime);
                if (suggForRes == Sugg)//small check, we can easily turn this into single function. (e.g. 2 equal timestamps.)
                {
                    //we want to be able to check in the signature even if the resource available time isnt suitable for our needs 
                    //& ignore overbookings 
                    int minutesToAdd = SearchHelper.CheckInSignature(res.Value.Signature, res.Value.StartDate, Sugg,
                         Duration, 1, out tmpAmountofBookings);
                    // Only a resource with no booked minute in the slot counts as available. Its
                    // signature is read against its own StartDate with a limit of 1, since a
                    // resource is never overbooked, and its shift is recorded either way.
                    if (minutesToAdd == 0)
                    {
                        validResource.Add(res.Key);
                    }
                    minutesAdditionForResources.Add(res.Key, minutesToAdd);
                }
                else//resource is not available in the suggested time, let's see for how long is it free.
                {
                    // Minutes from Sugg to the resource's next fitting start, e.g. 30 for a
                    // resource free from 09:30 when Sugg is 09:00. When no band fits, suggForRes
                    // is DateTime.MinValue and this value is a large negative number.
                    int availabilityTimeInMinutes = (int)(suggForRes - Sugg).TotalMinutes;
                    minutesAdditionForResources.Add(res.Key, availabilityTimeInMinutes);
                }
            }
            //see if we've set up the resource requirements propaly to fulfill the suggestions
            if (!verifyResourceList(validResource, requiredResources))
            {
                // Two candidates for the shift: the largest among requirements with one possible
                // resource, and the smallest among the keys of the other requirements. Example:
                // one-key requirements with shifts 10 and 25 and a group with shifts 15 and 40
                // give 25, which wins because it is positive.
                int minutesToAddFortheLongestPool = 0;
                int fastestResourcesAvailableToFullfillRequiremenmt = Int32.MaxValue;
                foreach (ResourceRequirement req in requiredResources)
                {
                    // A one-key requirement whose shift is not above the current maximum falls to
                    // the else branch and joins the minimum instead. Its key must be in
                    // resourceDMs, or the dictionary lookup throws.
                    if ((req.SubsetPersonKeys.Count == 1) && (minutesAdditionForResources[req.SubsetPersonKeys[0]] > minutesToAddFortheLongestPool))
                        minutesToAddFortheLongestPool = minutesAdditionForResources[req.SubsetPersonKeys[0]];
                    else
                    {
                        foreach (decimal resourceKey in req.SubsetPersonKeys)
                        {
                            // A minimum of 0 can't be beaten, so the scan stops early.
                            if (fastestResourcesAvailableToFullfillRequiremenmt == 0)
                                break;
                            if (minutesAdditionForResources.ContainsKey(resourceKey))
                            {
                                if (minutesAdditionForResources[resourceKey] < fastestResourcesAvailableToFullfillRequiremenmt)
                                    fastestResourcesAvailableToFullfillRequiremenmt = minutesAdditionForResources[resourceKey];
                            }
                        }
                    }
                }
                // A minimum that is 0 or negative, the latter from a resource with no fitting
                // band, falls back to a fixed 5 minutes so the caller still moves forward.
                if (minutesToAddFortheLongestPool > 0)
                    minutesToAddRet = minutesToAddFortheLongestPool;
                else if (fastestResourcesAvailableToFullfillRequiremenmt > 0)
                    minutesToAddRet = fastestResourcesAvailableToFullfillRequiremenmt;
                else minutesToAddRet = 5;
            }
            else
                minutesToAddRet = 0;

            return validResource;
        }

        /// <summary>
        /// Empty requirements are always met, and an empty pool fails any non-empty requirement
        /// list. Otherwise a backtracking search assigns a distinct pool key to each requirement in
        /// order.
        /// </summary>
        private bool verifyResourceList(List<decimal> resourcesPool, List<ResourceRequirement> requiredResources)
        {
            if ((resourcesPool.Count == 0) && (requiredResources.Count > 0))
                return false;
            else if (requiredResources.Count == 0)
                return true;
            return verifyResourceList(resourcesPool, requiredResources, 0, new List<decimal>());
        }

        /// <summary>
        /// Tries each key of the current requirement that is in the pool and not yet used, recurses
        /// to the next requirement, and undoes the choice on failure. Example: requirements A {1,2}
        /// and B {1} with pool {1,2}: A takes 1, B finds 1 used and fails, A takes 2, B takes 1,
        /// and the result is true.
        /// </summary>
        private bool verifyResourceList(List<decimal> resourcesPool, List<ResourceRequirement> requiredResources, int currentRequirement, List<decimal> usedResources)
        {
            ResourceRequirement currentRequirementObj = requiredResources[currentRequirement];
            foreach (decimal resKey in currentRequirementObj.SubsetPersonKeys)
            {
                if (usedResources.Contains(resKey))
                    continue;
                if (!resourcesPool.Contains(resKey))
                    continue;
                if (requiredResources.Count == currentRequirement + 1)
                    return true;
                usedResources.Add(resKey);
                if (!verifyResourceList(resourcesPool, requiredResources, currentRequirement + 1, usedResources))
                    usedResources.Remove(resKey);
                else
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets a resource DM and a search state, and verifies the amount of available slots in the signature in the specific resource.
        /// If beyond this template description the signature is tilted to the right with constant of 1, returns the number of minutes the signature is tilted by.
        /// Otherwise return 0.
        /// </summary>
        /// <param name="resourceDMs">The resources' signatures</param>
        /// <param name="SearchStateDate">The suggested search start date</param>
        /// <returns></returns>
        public int CheckInSignature(DateTime SearchStateDate, int Duration, int AllowedOverbookings, List<ResourceTemplateDM> resourceDMs, out int NumOfBookings)
        {
            int tmpNumOfBookings;
            int m = SearchHelper.CheckInSignature(this.Signature, this.StartDate, SearchStateDate, Duration, AllowedOverbookings, out tmpNumOfBookings);
            NumOfBookings = tmpNumOfBookings;
            foreach (ResourceTemplateDM tmpRDM in resourceDMs)
            {
                // Resource signatures are read against this template's StartDate, not their own,
                // with a limit of 1. The result is the largest shift of all, while NumOfBookings
                // comes from the modality signature alone.
                int tmpM = SearchHelper.CheckInSignature(tmpRDM.Signature, this.StartDate, SearchStateDate, Duration, 1, out tmpNumOfBookings);
                if (tmpM > m)
                    m = tmpM;
            }
            return m;
        }

        public int CheckInSignature(DateTime SearchStateDate, int Duration, int AllowedOverbookings, out int NumOfBookings)
        {
            // Reads the modality signature only; SearchSingle uses this form.
            return SearchHelper.CheckInSignature(this.Signature, this.StartDate, SearchStateDate, Duration, AllowedOverbookings, out NumOfBookings);
        }

        /// <summary>
        /// Collects up to NumberOfOptions times, each search starting Interval minutes after the
        /// previous find, so a 09:00 result with Interval 30 retries from 09:30. isSameModality
        /// false means no preparation time is removed, and each search raises Duration to at least
        /// the configured minimum.
        /// </summary>
        public List<ScheduleAptItem> SearchMulti(List<int> AllowedIndicators, DateTime StartDate,
            DateTime EndDate, int Duration, int Interval, int NumberOfOptions, int AllowedOverbookings, decimal SPSCode, decimal Modality)
        {
            List<ScheduleAptItem> SearchResults = new List<ScheduleAptItem>();
            int NumOfBookings = 0;
            int tempCounter = 0;
            int prevPreparationTime = 0;
            DateTime prevEndTime = DateTime.MinValue;
            Scheduling.DataModel.SearchDM.Suggestion FirstSug = SearchSingle(AllowedIndicators, StartDate, EndDate, ref Duration, AllowedOverbookings, out NumOfBookings, false, prevEndTime, 0, ref prevPreparationTime);
            ScheduleAptItem FirstSuggItem = new ScheduleAptItem(FirstSug.SuggestionTime, Duration, string.Empty, SPSCode, Modality, NumOfBookings);
            // The item for a failed search, whose time is DateTime.MinValue, is built but never
            // added, because the condition is checked before the next add. StartDate is the last
            // retry start, so the loop ends once that reaches EndDate.
            while ((FirstSug.SuggestionTime != DateTime.MinValue) && (tempCounter < NumberOfOptions) && (StartDate.CompareTo(EndDate) < 0))
            {
                SearchResults.Add(FirstSuggItem);
                StartDate = FirstSug.SuggestionTime.AddMinutes(Interval);
                FirstSug = SearchSingle(AllowedIndicators, StartDate,
                    EndDate, ref Duration, AllowedOverbookings, out NumOfBookings, false, prevEndTime, 0, ref prevPreparationTime);
                FirstSuggItem = new ScheduleAptItem(FirstSug.SuggestionTime, Duration, string.Empty, SPSCode, Modality, NumOfBookings);
                tempCounter++;
            }
            return SearchResults;
        }
        #endregion
        #region Private Methods

        #region Convertions
        /// <summary>
        /// Converts 4Bits Index to a specified time in the day.
        /// OPTIMIZED
        /// </summary>
        /// <param name="TimeSlot">The time of day (in minutes)</param>
        /// <param name="Day"></param>
        /// <returns></returns>
        private DateTime Convert4BitIndexToTime(int TimeSlot, DateTime Day)
        {
            // Reverses the index rule in SearchHelper: index 510 on any day gives 08:30 that day.
            return Day.Date.AddMinutes(TimeSlot);
        }
        /// <summary>
        /// Converts a 8 bit byte array in to 4 bit byte array.
        /// </summary>
        /// <param name="input">the array to convert</param>
        /// <returns>4 bit byte array</returns>
        private byte[] Convert8BitTo4BitByteArray(byte[] input)
        {
            // Each byte becomes two entries, high nibble first: 0x3A gives 3 then 10. Every entry
            // is therefore 0 to 15, and the array is twice as long as the input.
            byte[] retVal = new byte[input.Length * 2];
            byte msbmask = 0xF0;
            byte lsbmask = 0x0F;
            int j = 0;
            foreach (byte i in input)
            {
                byte msbInput = (byte)((i & msbmask) / 0x10);
                byte lsbInput = (byte)(i & lsbmask);
                retVal[j] = msbInput;
                retVal[j + 1] = lsbInput;
                j += 2;
            }

            return retVal;
        }
        #endregion
        #endregion
    }
}
