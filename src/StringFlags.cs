using System;

/// <summary>
/// How StringResolver's type initializer classed its caller. Decrypt keeps its state only when
/// Verified, the bit its mask of 16 selects, was set.
/// </summary>
[Flags]
internal enum StringFlags
{
    Reflected = 4,
    Unverified = 8,
    Verified = 16
}
