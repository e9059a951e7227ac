/*
 * Exception that carries a message plus the offending integer duration, exposed read-only through
 * Duration.
 */
using System;

namespace Scheduling.DataModel.SearchDM
{
    public class NegativeDurationException : Exception
    {
        public NegativeDurationException(string message, int duration)
            : base(message)
        {
            this.Duration = duration;
        }

        public int Duration { get; private set; }
    }
}
