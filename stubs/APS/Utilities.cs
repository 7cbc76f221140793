// Stand-in for the APS library: its utility extensions.
using System;

namespace APS.Utilities
{
    public static class TimeSpanExtensions
    {
        public static string ToHumanReadableString(this TimeSpan span)
        {
            return span.Days == 1 ? "1 day" : span.Days + " days";
        }
    }
}
