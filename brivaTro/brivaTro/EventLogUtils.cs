/*
 * Writes error entries to the Windows event log under a fixed source name; LogError discards any
 * failure, so logging never throws to its caller.
 */
using System;
using System.Diagnostics;

namespace brivaTro
{
    public class EventLogUtils
    {
        public static String SourceName = "QlikView Renrebex Connector";

        public static EventInstance CreateErrorEventInstance()
        {
            return new EventInstance(0L, 0, EventLogEntryType.Error);
        }

        public static void LogError(string message)
        {
            try
            {
                EventLog.WriteEvent(SourceName, CreateErrorEventInstance(), message);
            }
            catch
            {
            }
        }
    }
}
