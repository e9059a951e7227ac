/*
 * Mutable description of one resource requirement for a scheduled step: its role type, selection
 * mode, a required person and subset lists. It also offers a copy constructor and a readable
 * string form for diagnostics.
 */
using System.Collections.Generic;

namespace Scheduling.DataModel.SearchDM
{
    public class ResourceRequirement
    {
        public decimal RequirementKey { get; set; }
        public decimal SPSID { get; set; }
        public decimal RequiredPersonKey { get; set; }
        public ResourceSelectionType ResourceSelectionType { get; set; }
        public decimal ResourceRoleTypeKey { get; set; }
        public List<decimal> SubsetPersonKeys { get; set; }
        public List<decimal> SubsetResourcePriorities { get; set; }
        public decimal SPSCodeKey { get; set; }

        public ResourceRequirement()
        {}

        /// <summary>
        /// Scalar fields are copied by value, and SubsetPersonKeys gets a new list, so adding keys
        /// to the copy leaves the source's list unchanged.
        /// </summary>
        public ResourceRequirement(ResourceRequirement resReqToCopy)
        {
            this.RequirementKey = resReqToCopy.RequirementKey;
            this.SPSID = resReqToCopy.SPSID;
            this.RequiredPersonKey = resReqToCopy.RequiredPersonKey;
            this.ResourceSelectionType = resReqToCopy.ResourceSelectionType;
            this.ResourceRoleTypeKey = resReqToCopy.ResourceRoleTypeKey;
            // The source's SubsetPersonKeys must not be null, because List<decimal>'s copy
            // constructor throws ArgumentNullException on null.
            this.SubsetPersonKeys = new List<decimal>(resReqToCopy.SubsetPersonKeys);
            this.SPSCodeKey = resReqToCopy.SPSCodeKey;
        }

        public override string ToString()
        {
            // A null list prints as empty instead of throwing, and keys 3 and 7 print as "3, 7".
            string subsetPersonKeys = string.Join(", ", this.SubsetPersonKeys ?? new List<decimal>());
            return string.Format("RequirementKey = {0}, SPSID = {1}, ResourceSelectionType = {2}, ResourceRoleTypeKey = {3}, SPSCodeKey = {4}, SubsetPersonKeys = {5}", this.RequirementKey, this.SPSID, this.ResourceSelectionType, this.ResourceRoleTypeKey, this.SPSCodeKey, subsetPersonKeys);
        }
    }
}
