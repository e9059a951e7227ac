/*
 * Holds one resource's availability bands and booking signature for the searches in
 * ModalityTemplateDM, which looks for a start in AvailabilityList and then reads Signature with a
 * limit of 1 booking. As in ModalityTemplateDM, the signature is stored split into one 4-bit count
 * per entry, with index 0 at midnight of StartDate's day. VerifyResources reads it against this
 * StartDate.
 */
using System;
using System.Collections.Generic;
using Velneto.RISr2.Configuration;


namespace SchedulingDataModel.DataModel.SearchDM
{
    public class ResourceTemplateDM
    {
        #region Members
        private byte[] mSignature;
        #endregion

        #region Public Props
        public DateTime StartDate { get; set; }
        public DateTime EndDateTime { get; set; }
        public byte[] Signature
        {
            get
            {
                return mSignature;
            }
            set
            {
                // Every assignment splits the bytes again and doubles the length, so only the
                // packed form should be assigned.
                mSignature = Convert8BitTo4BitByteArray(value);
            }
        }
        public List<ScheduleAvailibiltyIndicator> AvailabilityList { get; set; }
        public SystemConfiguration Conf { get; set; }
        #endregion

        #region Ctor & Dtor

        public ResourceTemplateDM(DateTime StartDate, DateTime EndDate, byte[] Signature, List<ScheduleAvailibiltyIndicator> AvailibiltyList, SystemConfiguration conf)
        {
            this.StartDate = StartDate;
            this.EndDateTime = EndDate;
            this.Signature = Signature;
            this.AvailabilityList = AvailibiltyList;
            this.Conf = conf;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Converts a 8 bit byte array in to 4 bit byte array.
        /// </summary>
        /// <param name="input">the array to convert</param>
        /// <returns>4 bit byte array</returns>
        private byte[] Convert8BitTo4BitByteArray(byte[] input)
        {
            // Same split as in ModalityTemplateDM: 0x3A gives 3 then 10.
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
    }
}
