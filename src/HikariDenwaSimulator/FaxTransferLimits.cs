namespace HikariDenwaSimulator;

/// <summary>Limits of an incoming fax transfer.</summary>
internal static class FaxTransferLimits
{
    /// <summary>Maximum pages captured per incoming fax.</summary>
    internal const int MaximumPages = 50;
}
