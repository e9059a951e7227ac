/*
 * Abstract contract that builds a ResourceTemplateDM for one resource and location over a date
 * range. It works from preloaded search data sets, a per-date signature map, configuration and a
 * list of appointments to ignore.
 */
using System.Collections.Generic;
using Scheduling.DataModel.SearchDM;
using Velneto.RISr2.Configuration;
using SchedulingDataModel.DataModel.SearchDM;
using SchedulingDataModel.DataModel;

namespace Scheduling.DataModel.Adapters
{
    public abstract class ResourceTemplateAdapter
    {
        public abstract ResourceTemplateDM GetSearchDM(System.DateTime StartDateTime, System.DateTime EndDateTime, decimal resourceKey, decimal spsKey, decimal modalityResourceLocation, SearchDataSets dataSets, Dictionary<System.DateTime, Dictionary<decimal, string>> resourceSignatureSet, List<ScheduleAptItem> appointmentsToIgnore, SystemConfiguration conf);
    }
}
