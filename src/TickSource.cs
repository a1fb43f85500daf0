using System;

internal static class TickSource
{
    /// <summary>
    /// Read anew on every call, so a reopened string table mixes in fresh ticks.
    /// </summary>
    internal static long GetTicks()
    {
        return DateTime.UtcNow.Ticks;
    }
}
