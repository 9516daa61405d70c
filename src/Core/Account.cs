/*
 * Record of account status, optional expiry date and connection counts kept as strings.
 */
using System;

namespace ObdaRix.Core
{
    public record Account(
        string Status = "",
        DateTime? ExpDate = null,
        string MaxConnections = "",
        string ActiveConnections = "");
}
