/*
 * Holds two lookup tables that the constructor creates empty and the getter-only properties hand
 * out directly, so callers fill and read the same dictionary instances but cannot swap them for
 * others.
 */
using SchedulingDataModel.DataModel;
using System.Collections.Generic;

namespace Scheduling.DataModel.SearchDM
{
    public class PostFilterCacheHelper
    {
        private Dictionary<KeyValuePair<decimal, decimal>, List<decimal>> mPersonKeysAfterFiltering;
        /// <summary>
        /// Keyed by SPSIdentifier, so a lookup matches on all three of its values through its
        /// Equals and GetHashCode overrides.
        /// </summary>
        private Dictionary<SPSIdentifier, 
            Dictionary<KeyValuePair<decimal, decimal>, List<ResourceRequirement>>> mResourceRequirementsAfterFiltering;
        
        public PostFilterCacheHelper()
        {
            mPersonKeysAfterFiltering = new Dictionary<KeyValuePair<decimal, decimal>, List<decimal>>();
            mResourceRequirementsAfterFiltering = new Dictionary<SPSIdentifier, 
                Dictionary<KeyValuePair<decimal, decimal>, List<ResourceRequirement>>>();
        }

        public Dictionary<KeyValuePair<decimal, decimal>, List<decimal>> PersonKeys { get { return mPersonKeysAfterFiltering; } }
        public Dictionary<SPSIdentifier, Dictionary<KeyValuePair<decimal, decimal>, 
            List<ResourceRequirement>>> ResourceRequirements { get { return mResourceRequirementsAfterFiltering; } }
    }
}
