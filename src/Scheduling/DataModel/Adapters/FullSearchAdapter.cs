using System;
using System.Collections.Generic;
using Scheduling.DataModel.SearchDM;
using Velneto.RISr2.Configuration;
using System.Data;
using SchedulingDataModel.DataModel;

namespace Scheduling.DataModel.Adapters
{
    /// <summary>
    /// Contract for building the full search object; the overloads add context in steps, from SPS
    /// codes alone up to modalities, future exams and priority overrides.
    /// </summary>
    public abstract class FullSearchAdapter
    {
        /// <summary>
        /// Appointment information for a patient including Startdatetime, EndDatetime, ModalityKey, ResourceRoleTypeKey and ResourceKey
        /// </summary>
        /// <returns>Full Search Business Object for the entire hospital campus</returns>
        public abstract FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, bool useStudyModalityPriorities, SystemConfiguration conf);

        /// <summary>
        /// Appointment information for a patient including Startdatetime, EndDatetime, ModalityKey, ResourceRoleTypeKey and ResourceKey. Providing Modalities are used to increase context
        /// </summary>
        /// <returns>Full Search Business Object for the entire hospital campus</returns>
        public abstract FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, decimal[] Modalities, bool useStudyModalityPriorities, SystemConfiguration conf);
        /// <summary>
        /// patientFutureExams lets an implementation take the patient's booked exams into account.
        /// </summary>
        public abstract FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, decimal[] Modalities, List<ScheduleAptItem> patientFutureExams, bool useStudyModalityPriorities, SystemConfiguration conf);
        /// <summary>
        /// This overload takes overrideSchedulingPriority and includeManualOnlyModalities instead
        /// of useStudyModalityPriorities.
        /// </summary>
        public abstract FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, decimal[] Modalities, List<ScheduleAptItem> patientFutureExams, bool overrideSchedulingPriority, bool includeManualOnlyModalities, SystemConfiguration conf);

        /// <summary>
        /// Batch variant for a single SPS code across a list of modalities.
        /// </summary>
        public abstract BatchFullSearch GetBatchFullSearch(List<decimal> Modalities, decimal SPS_Code, bool useStudyModalityPriorities, SystemConfiguration conf);
    }
}
