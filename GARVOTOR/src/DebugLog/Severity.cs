/*
 * Lists log severities from off through Emergency to debug, lower numbers more severe.
 */
using System.Windows;

namespace DebugLog
{
    public enum Severity
    {
        off = 0, Emergency = 1, Alert = 2, Critical = 3, Error = 4, Warning = 5,
        Notice = 6, Informational = 7, debug = 8
    };
}
