/*
 * Holds two static string-keyed integer tables shared process-wide, null until assigned.
 */
using System.Collections.Generic;

namespace DisplayStatus.Util
{
    class Stat
    {
        internal static Dictionary<string, int> dictFPS;
		internal static Dictionary<string, int> dictMbit;
    }
}
