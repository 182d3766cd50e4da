/*
 * Immutable record grouping destination, caller and call-limit options for one input.
 */
namespace HikariDenwaSimulator.Desktop;

/// <summary>
/// Omitted arguments default to 50 calls, 5 seconds, false and null.
/// </summary>
internal sealed record CapacityInput(
    string Destination,
    string Caller,
    int MaxCalls = 50,
    int HoldSeconds = 5,
    bool IgnoreContractLimit = false,
    string? Presentation = null);
