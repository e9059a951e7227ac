/*
 * Value struct identifying a resource by key, optional location, priority, SPS, requirement and
 * role type.
 */
using System;

namespace Scheduling.DataModel.SearchDM
{
    public struct ResourceIdentifier
    {
        public decimal Key;
        public Nullable<decimal> ResourceLocationKey;
        public int Priority;
        public decimal SPSID;
        public decimal RequirementKey;
        public decimal RoleTypeKey;
    }
}
