using System;
using System.Globalization;
using System.IO;

namespace Streplay;

internal static class Disk
{
    /// <summary>2 GB of free space.</summary>
    public const long Floor = 2L << 30;

    /// <summary>5 GB of free space.</summary>
    public const long Low = 5L << 30;

    /// <summary>Test hook: free space to report instead of asking the OS (-1 = ask).</summary>
    internal static long TestFree = -1;

    /// <summary>Bytes free on the drive that holds 'dir', or -1 when it can't be asked.</summary>
    public static long Free(string dir)
    {
        // A value of 0 or more always wins, so 0 can fake a full drive.
        if (TestFree >= 0) { return TestFree; }
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            // Any failure to query the drive, such as a network path, is reported as -1 and not
            // thrown.
            return string.IsNullOrEmpty(root) ? -1 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch { return -1; }
    }

    /// <summary>The drive part of a path, for the warning text ("C:", or "the drive" when unknown).</summary>
    public static string Drive(string dir)
    {
        // On a path without a root GetPathRoot may return null, which throws here and yields the
        // fallback text.
        try { return Path.GetPathRoot(Path.GetFullPath(dir)).TrimEnd('\\'); }
        catch { return "the drive"; }
    }

    /// <summary>Bytes as gigabytes a sentence can use ("3.4 GB", "12 GB").</summary>
    public static string Gb(long bytes)
    {
        double gb = bytes / (double)(1L << 30);
        // One decimal below 10 GB, whole numbers from 10 GB up; e.g. 3650722201 bytes gives "3.4
        // GB".
        return gb.ToString(bytes < 10L << 30 ? "0.0" : "0", CultureInfo.InvariantCulture) + " GB";
    }
}
