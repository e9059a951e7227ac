using Velneto.RISr2.Configuration;
using SchedulingDataModel.DataModel;
using SchedulingDataModel.DataModel.SearchDM;
using System;
using System.Collections.Generic;
using System.Data;

namespace Scheduling.DataModel.SearchDM
{
    /// <summary>
    /// Subclasses supply the modality signature and the per-modality duration lookup; SearchBatch
    /// runs the search using the signature.
    /// </summary>
    public abstract class BatchFullSearch
    {
        private Dictionary<DateTime, Dictionary<decimal, string>> modalitySignature;
        private List<decimal> mModlities;
        private decimal mSPS_Code;
        private SystemConfiguration mConf;
        private int mMinimumStudyDuration;
        private decimal mStudyDurationPercentModifier;
        private Scheduling.DataModel.Adapters.ModalityTemplateAdapter mModalityTemplateAdapter;

        /// <summary>
        /// Gets a listing of Construct Definitions by modality for an accountable day over a give date range.
        /// </summary>
        /// <param name="SearchStartDate">The start of the schedule range being searched in full.</param>
        /// <param name="SearchEndDate">The end of the schedule range being searched in full.</param>
        public abstract Dictionary<DateTime, Dictionary<decimal, string>> getModalitySignature
            (DateTime SearchStartDate, DateTime SearchEndDate, List<decimal> modalities);

        /// <summary>
        /// Gets the amount of time to book based on the study duration for the Study Plan.
        /// </summary>
        public abstract decimal getDurationForStudyByModality(decimal spsKey, decimal modalityKey, decimal MinimumStudyDuration, DataSet spsCodesSet, DataSet modalityDurationSet);

        public List<decimal> Modalities { get { return mModlities; } set { mModlities = value; } }
        public decimal SPS_Code { get { return mSPS_Code; } set { mSPS_Code = value; } }

        public Velneto.RISr2.Configuration.SystemConfiguration Conf { get { return mConf; } set { mConf = value; } }
        private int MinimumStudyDuration { get { return mMinimumStudyDuration; } set { mMinimumStudyDuration = value; } }
        private decimal StudyDurationPercentModifier { get { return mStudyDurationPercentModifier; } set { mStudyDurationPercentModifier = value; } }

        public BatchFullSearch(List<decimal> Modalities, decimal SPS_Code, SystemConfiguration conf, Scheduling.DataModel.Adapters.ModalityTemplateAdapter modalityTemplateAdapter)
        {
            // Conf is assigned first because the reads below depend on it; a null conf throws
            // here.
            mConf = conf;

            this.Modalities = Modalities;
            this.SPS_Code = SPS_Code;
            MinimumStudyDuration = mConf.MinimumStudyDuration;
            StudyDurationPercentModifier = mConf.StudyDurationPercentModifier;
            mModalityTemplateAdapter = modalityTemplateAdapter;
        }

        /// <summary>
        /// Searches each modality for available appointment items over the given date range.
        /// </summary>
        public List<ScheduleAptItem> SearchBatch(List<int> AllowedIndicators, DateTime SearchStartDate, DateTime SearchEndDate, decimal dDuration,
            decimal dRequestedBookingAmount, decimal Schema, decimal SchedulingGroupKey, int AllowedOverbookings, SearchDataSets dataSets,
            Dictionary<DayOfWeek, DateTime[]> advancedSettings)
        {

            List<ScheduleAptItem> scheduleAptItemsBySchema = new List<ScheduleAptItem>();
            //Get all the modality template information for the schema given the start and end dates specified.
            this.modalitySignature = getModalitySignature(SearchStartDate, SearchEndDate, Modalities);
            // The signature is fetched once for the whole range and every modality, before this
            // loop, and each per-modality search reuses it. A null Modalities throws here. An
            // empty list returns an empty result. A modality listed twice is searched twice, so
            // its items appear twice.
            foreach (decimal Modality in this.Modalities)
            {
                //We need to process each modality's date range first for possible data population before we can move on.
                ModalityTemplateDM modalityTemplateSearchDM = this.mModalityTemplateAdapter.GetSearchDM(SearchStartDate, SearchEndDate, SchedulingGroupKey,
                    this.SPS_Code, Modality, Schema, dataSets, this.modalitySignature, this.Conf, null);

                //Search for all available slots for this modality.
                List<ScheduleAptItem> items = modalityTemplateSearchDM.SearchMulti(AllowedIndicators, SearchStartDate, SearchEndDate, (int)dDuration,
                    (int)dDuration, (int)dRequestedBookingAmount, AllowedOverbookings, this.SPS_Code, Modality);

                // The durations were cast to int above, which truncates toward zero, so 37.9
                // becomes 37. Values outside the int range throw OverflowException. Items are
                // appended in the order of Modalities.
                scheduleAptItemsBySchema.AddRange(items);
            }
            return scheduleAptItemsBySchema;
        }
    }
}
