using System;

namespace DebugLog
{
    /// <summary>
    /// System log: writes each message to the console with its severity.
    /// </summary>
    public static class SysLog
    {
        public static void log(Severity severity, string msg)
        {
            Console.WriteLine("{0}: {1}", severity, msg);
        }
    }
}
