/*
 * Declares a three-value enum of log severities: Info, Warn and Err.
 */
using System.Runtime.CompilerServices;

namespace BribeZa
{
    public enum LogType { Info, Warn, Err };
}
