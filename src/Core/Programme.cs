/*
 * Holds one guide entry and checks whether a moment falls inside its airing window.
 */
using System;

namespace ObdaRix.Core;

public record Programme(string Title, string Desc, DateTime Start, DateTime End, bool HasArchive = false)
{
    /// <summary>
    /// Start is inclusive and End exclusive; with no argument the local clock is used.
    /// </summary>
    public bool IsNow(DateTime? now = null) => (now ?? DateTime.Now) is var n && Start <= n && n < End;
}
