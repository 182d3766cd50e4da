/*
 * Defines the call states and an immutable record the UI renders. The Display property picks a
 * Japanese status phrase from the state and flags, then prefixes it with the call id and either
 * the caller or the dialed number.
 */
namespace HikariDenwaSimulator;

/// <summary>Lifecycle state of a call.</summary>
public enum InboundCallState
{
    Ringing,
    Talking,
    OnHold,
}

/// <summary>Immutable, UI-facing snapshot of a call.</summary>
public sealed record InboundCallInfo(
    int Id,
    string CallerNumber,
    string DialedNumber,
    InboundCallState State,
    bool RemoteHeld,
    bool Outbound = false,
    bool HoldPending = false,
    bool Fax = false)
{
    /// <summary>Phone-style status line for the call.</summary>
    public string Display
    {
        get
        {
            // Arms are tried in order, so HoldPending outranks Outbound while ringing and the fax
            // text applies only in Talking. For example, Outbound Ringing without HoldPending
            // gives 発信中.
            string status = State switch
            {
                InboundCallState.Ringing when HoldPending => "発信中(応答後に保留)",
                InboundCallState.Ringing => Outbound ? "発信中" : "着信中",
                InboundCallState.OnHold => "保留中",
                _ when Fax && State == InboundCallState.Talking => "FAX受信中",
                _ => RemoteHeld ? "相手保留中" : "通話中"
            };
            return Outbound ? $"#{Id} →{DialedNumber} {status}" : $"#{Id} {CallerNumber} {status}";
        }
    }
}
