using System;
using System.Linq;

namespace Hive.Compare.Core;

/// <summary>
/// Shortens repository paths for display in lists.
/// </summary>
public static class PathDisplay
{
    /// <summary>
    /// For a path under Metadata with more than four segments, drops the first
    /// three (Metadata/&lt;channel&gt;/&lt;version&gt;); every other path comes back unchanged.
    /// </summary>
    public static string Short(string path)
    {
        var parts = path.Split('/');
        // "Metadata/ch/1.0/x/y.txt" becomes "x/y.txt". A four-segment "Metadata/ch/1.0/y.txt"
        // stays whole.
        if (parts.Length <= 4 || parts[0] != "Metadata") return path;
        return string.Join('/', parts.Skip(3));
    }
}
