/*
 * Identifies a scheduled procedure step by three decimal values, for use as a dictionary key and
 * in sorting. Equals and GetHashCode use all three values, while both CompareTo overloads order by
 * SPS_ID alone, so two identifiers that share SPS_ID sort as equal even when Equals tells them
 * apart.
 */
using System;

namespace Scheduling.DataModel.SearchDM
{
    public class SPSIdentifier : IComparable, IComparable<SPSIdentifier>
    {
        public decimal SPS_ID { get; set; }
        public decimal SPS_CODE_KEY { get; set; }
        public decimal SPS_SERIES_SEQUENCE_ID { get; set; }

        public SPSIdentifier(decimal id, decimal codeKey, decimal seriesSequenceID)
        {
            SPS_ID = id;
            SPS_CODE_KEY = codeKey;
            SPS_SERIES_SEQUENCE_ID = seriesSequenceID;
        }

        public int CompareTo(SPSIdentifier other)
        {
            return this.SPS_ID.CompareTo(other.SPS_ID);
        }

        public int CompareTo(object obj)
        {
            // Null or any other type fails this test and throws ArgumentException instead of
            // returning a sort order.
            if (obj is SPSIdentifier)
            {
                SPSIdentifier other = (SPSIdentifier)obj;
                return this.CompareTo(other);
            }
            else
            {
                throw new ArgumentException("Cannot compare SPSIdentifier to a different object");
            }
        }

        public override bool Equals(object obj)
        {
            if (obj is SPSIdentifier)
            {
                SPSIdentifier candidate = (SPSIdentifier)obj;
                if (candidate.SPS_ID == this.SPS_ID && candidate.SPS_CODE_KEY == this.SPS_CODE_KEY && candidate.SPS_SERIES_SEQUENCE_ID == this.SPS_SERIES_SEQUENCE_ID)
                    return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // For example, SPS_ID 5, code key 3 and sequence 2 give 500000000 + 300 + 2 =
            // 500000302.
            return (this.SPS_ID * 100000000 + this.SPS_CODE_KEY * 100 + this.SPS_SERIES_SEQUENCE_ID).GetHashCode();
        }
    }
}
