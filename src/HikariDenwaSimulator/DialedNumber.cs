/*
 * Splits a leading 186 or 184 off a dialed string into a CallerIdRequest, and maps the request
 * back to its prefix and description.
 */
namespace HikariDenwaSimulator;

/// <summary>
/// ダイヤル番号先頭の 186/184 による番号通知/非通知要求の解釈。
/// </summary>
public sealed record DialedNumber(string Number, CallerIdRequest CallerId)
{
    private static readonly (string Code, CallerIdRequest Request, string Description)[] Table =
    [
        ("186", CallerIdRequest.Notify, "186（番号通知）"),
        ("184", CallerIdRequest.Withhold, "184（番号非通知）"),
    ];

    public static DialedNumber Parse(string dialed)
    {
        // 機能コード3桁より長いときだけ解釈する。3桁以下なら無変換。
        if (dialed.Length > 3)
        {
            // The two codes share no prefix, so at most one can match. For example,
            // "1840312345678" gives the number "0312345678" with Withhold.
            foreach (var (code, request, _) in Table)
            {
                if (dialed.StartsWith(code, StringComparison.Ordinal))
                {
                    return new(dialed[code.Length..], request);
                }
            }
        }

        return new(dialed, CallerIdRequest.Default);
    }

    /// <summary>
    /// For Default no entry matches, so FirstOrDefault yields a tuple with null strings and the
    /// coalesce gives an empty string; PrefixDescription works the same way.
    /// </summary>
    public string Prefix => Table.FirstOrDefault(t => t.Request == CallerId).Code ?? "";
    public bool HasPrefix => Prefix.Length > 0;
    public string PrefixDescription => Table.FirstOrDefault(t => t.Request == CallerId).Description ?? "";
}
