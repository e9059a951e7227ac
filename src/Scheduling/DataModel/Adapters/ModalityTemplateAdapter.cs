/*
 * Abstract contract that builds a ModalityTemplateDM for one modality over a date range. It works
 * from preloaded search data sets, a per-date signature map, configuration and a list of
 * appointments to ignore.
 */
using System.Collections.Generic;
using Scheduling.DataModel.SearchDM;
using Velneto.RISr2.Configuration;
using SchedulingDataModel.DataModel.SearchDM;
using SchedulingDataModel.DataModel;

namespace Scheduling.DataModel.Adapters
{
    public abstract class ModalityTemplateAdapter
    {
        public abstract ModalityTemplateDM GetSearchDM(System.DateTime StartDateTime, System.DateTime EndDateTime, decimal SchedulingGroup, decimal SPSCode, decimal Modality, decimal Schema, SearchDataSets dataSets, Dictionary<System.DateTime, Dictionary<decimal, string>> modalitySignatureSet, SystemConfiguration conf, List<ScheduleAptItem> appointmentsToIgnore);
    }
}
