// Stand-ins for .NET Core members that net48 lacks and Polyfill does not supply:
// Environment.TickCount64, nint.Zero and StringSplitOptions.TrimEntries.
using System.Diagnostics;

namespace System;

internal static class NetCoreMembers
{
    extension(Environment)
    {
        /// <summary>Milliseconds from the system's monotonic clock, never wrapping.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(StringSplitOptions)
    {
        /// <summary>net48's Split refuses any flag past RemoveEmptyEntries, so entries are not trimmed
        /// here; the callers normalize or trim each entry themselves.</summary>
        public static StringSplitOptions TrimEntries => StringSplitOptions.None;
    }
}
