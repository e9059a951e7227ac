/*
 * Candidate appointment time paired with the resource keys valid at that time.
 */
using System;
using System.Collections.Generic;

namespace Scheduling.DataModel.SearchDM
{
    public class Suggestion
    {
        public DateTime SuggestionTime { get; set; }
        public List<decimal> ValidResources { get; set; }
    }
}
