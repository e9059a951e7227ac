using log4net;

namespace Velneto.RISr2.Lib.LogWriter
{
    /// <summary>
    /// Hands out log4net loggers by name; log4net keeps one logger per name.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetCachedLogger(string name)
        {
            return log4net.LogManager.GetLogger(typeof(LogManager).Assembly, name);
        }
    }
}
