/*
 * Models caller ID in three parts. CallerIdRequest is what a dialed prefix asks for, and
 * CallerIdPresentation is how an outbound number is shown. OutboundCallerId pairs a number with
 * its presentation and prints the Japanese label in place of the number for any presentation other
 * than Notify.
 */
namespace HikariDenwaSimulator;

/// <summary>
/// 発信者番号の表示/非表示指定。既定は不問（Default）で、何も付加しない。
/// </summary>
public enum CallerIdRequest
{
    Default,
    Notify,
    Withhold,
}

public enum CallerIdPresentation
{
    Notify,
    Anonymous,
    /// <summary>公衆電話由来のため発信者番号を表示しない。</summary>
    Payphone,
    /// <summary>発信者番号の表示圏外。</summary>
    Unavailable,
}

public sealed record OutboundCallerId(string Number, CallerIdPresentation Presentation)
{
    /// <summary>
    /// True for Anonymous, Payphone and Unavailable alike, so every presentation other than Notify
    /// hides the number.
    /// </summary>
    public bool Anonymous => Presentation != CallerIdPresentation.Notify;
    public override string ToString() => Anonymous ? Presentation.Label() : Number;
}

public static class CallerIdPresentationExtensions
{
    public static string Label(this CallerIdPresentation p) => p switch
    {
        CallerIdPresentation.Notify => "通知",
        CallerIdPresentation.Anonymous => "非通知",
        CallerIdPresentation.Payphone => "公衆電話",
        CallerIdPresentation.Unavailable => "表示圏外",
        _ => p.ToString(),
    };

    /// <summary>
    /// Notify maps to an empty string, as does any value outside the enum.
    /// </summary>
    public static string DisplayName(this CallerIdPresentation p) => p switch
    {
        CallerIdPresentation.Anonymous => "Anonymous",
        CallerIdPresentation.Payphone => "Coin line/payphone",
        CallerIdPresentation.Unavailable => "Unavailable",
        _ => "",
    };
}
