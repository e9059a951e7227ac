using System;
using System.Data;

namespace Scheduling.DataModel.SearchDM
{
    /// <summary>
    /// Container for all dataset that must be retrieved from Appointment Projection
    /// </summary>
    public class SearchDataSets
    {
        /// <summary>
        /// Modality schedule group Data
        /// </summary>
        public DataSet ModalityScheduleGroupSet { get; private set; }

        /// <summary>
        /// Schedule Template Data
        /// </summary>
        public DataSet ScheduleTemplateSet { get; private set; }

        /// <summary>
        /// SPS Detail Data
        /// </summary>
        public DataSet SPSDetailSet { get; private set; }

        /// <summary>
        /// SPS Codes Data
        /// </summary>
        public DataSet SPSCodesSet { get; private set; }

        /// <summary>
        /// Modality Duration Data
        /// </summary>
        public DataSet ModalityDurationSet { get; private set; }

        /// <summary>
        /// Modality Data
        /// </summary>
        public DataSet ModalitySet { get; private set; }

        /// <summary>
        /// Holiday Data
        /// </summary>
        public DataSet HolidaySet { get; private set; }

        /// <summary>
        /// Availability Indicator Data
        /// </summary>
        public DataSet AvailabilityIndicatorSet { get; private set; }

        /// <summary>
        /// Resource Schedule Data
        /// </summary>
        public DataSet ResourceScheduleSet { get; private set; }

        /// <summary>
        /// Resource Available Exception Data
        /// </summary>
        public DataSet ResourceAvailableException { get; private set; }

        /// <summary>
        /// Schedule Exception Data
        /// </summary>
        public DataSet ScheduleException { get; private set; }

        /// <summary>
        /// Resource Location Data
        /// </summary>
        public DataSet ResourceLocation { get; private set; }

        /// <summary>
        /// Templates for Modalities
        /// </summary>
        public DataView TemplateVersionItemForModalities { get; private set; }

        /// <summary>
        /// Templates for Resources
        /// </summary>
        public DataView TemplateVersionItemForResources { get; private set; }

        /// <summary>
        /// Resource schedule information for Resources to delete
        /// </summary>
        public DataView ResourceScheduleForResourcesToDelete { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchDataSets"/> class.
        /// </summary>
        /// <param name="modalityScheduleGroupSet">Modality Schedule Group Data</param>
        /// <param name="scheduleTemplateSet">Schedule Template Data</param>
        /// <param name="spsDetailSet">SPS Detail Data</param>
        /// <param name="spsCodesSet">SPS Codes Data</param>
        /// <param name="modalityDurationSet">Modality Duration Data</param>
        /// <param name="modalitySet">Modality Data</param>
        /// <param name="holidaySet">Holiday Data</param>
        /// <param name="availabilityIndicatorSet">Availability Indicator Data</param>
        /// <param name="resourceScheduleSet">Resource Schedule Data</param>
        /// <param name="resourceAvailableException">Resource Exception Data</param>
        /// <param name="scheduleException">Schedule Exception Data</param>
        /// <param name="resourceLocation">Resource Location Data</param>
        /// <param name="templateVersionItemForModalities">Template information for Modalities</param>
        /// <param name="templateVersionItemForResources">Template information for Resources</param>
        /// <param name="resourceScheduleForResourcesToDelete">Resource information for Resources to delete</param>
        public SearchDataSets(
            DataSet modalityScheduleGroupSet,
            DataSet scheduleTemplateSet,
            DataSet spsDetailSet,
            DataSet spsCodesSet,
            DataSet modalityDurationSet,
            DataSet modalitySet,
            DataSet holidaySet,
            DataSet availabilityIndicatorSet,
            DataSet resourceScheduleSet,
            DataSet resourceAvailableException,
            DataSet scheduleException,
            DataSet resourceLocation,
            DataView templateVersionItemForModalities,
            DataView templateVersionItemForResources,
            DataView resourceScheduleForResourcesToDelete)
            {
                // Every argument is stored as given, with no null check and no copy, so the
                // caller's DataSet and DataView objects are shared with this container.
                this.ModalityScheduleGroupSet = modalityScheduleGroupSet;
                this.ScheduleTemplateSet = scheduleTemplateSet;
                this.SPSDetailSet = spsDetailSet;
                this.SPSCodesSet = spsCodesSet;
                this.ModalityDurationSet = modalityDurationSet;
                this.ModalitySet = modalitySet;
                this.HolidaySet = holidaySet;
                this.AvailabilityIndicatorSet = availabilityIndicatorSet;
                this.ResourceScheduleSet = resourceScheduleSet;
                this.ResourceAvailableException = resourceAvailableException;
                this.ScheduleException = scheduleException;
                this.ResourceLocation = resourceLocation;
                // The three DataView members hold filtered views over data held elsewhere;
                // changing their RowFilter or Sort alters what every holder of this container
                // sees.
                this.TemplateVersionItemForModalities = templateVersionItemForModalities;
                this.TemplateVersionItemForResources = templateVersionItemForResources;
                this.ResourceScheduleForResourcesToDelete = resourceScheduleForResourcesToDelete;
            }
    }
}
