// Stand-in for the SIPSorcery packages (SIP message part): URIs, headers, requests and responses,
// parsed from and written to real SIP text (RFC 3261).
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace SIPSorcery.SIP;

/// <summary>
/// Only these methods are known here; others, such as PUBLISH, parse to UNKNOWN, while SIPSorcery's
/// SIPMethodsEnum names them.
/// </summary>
public enum SIPMethodsEnum
{
    UNKNOWN,
    INVITE,
    ACK,
    BYE,
    CANCEL,
    REGISTER,
    OPTIONS,
    UPDATE,
    PRACK,
    INFO,
    NOTIFY,
    SUBSCRIBE,
    MESSAGE,
    REFER,
}

public enum SIPSchemesEnum
{
    sip,
    sips,
    tel,
}

/// <summary>
/// Only a subset of status codes is named; any other code still parses, but Reason gives "Unknown"
/// for it. SIPSorcery's enum also names codes such as 302 and 407.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    Trying = 100,
    Ringing = 180,
    SessionProgress = 183,
    Ok = 200,
    BadRequest = 400,
    Unauthorised = 401,
    Forbidden = 403,
    NotFound = 404,
    MethodNotAllowed = 405,
    RequestTimeout = 408,
    SessionIntervalTooSmall = 422,
    IntervalTooBrief = 423,
    TemporarilyUnavailable = 480,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486,
    RequestTerminated = 487,
    NotAcceptableHere = 488,
    InternalServerError = 500,
    NotImplemented = 501,
    ServiceUnavailable = 503,
    BusyEverywhere = 600,
    Decline = 603,
}

internal static class SIPText
{
    internal static string Reason(SIPResponseStatusCodesEnum status) => status switch
    {
        SIPResponseStatusCodesEnum.Trying => "Trying",
        SIPResponseStatusCodesEnum.Ringing => "Ringing",
        SIPResponseStatusCodesEnum.SessionProgress => "Session Progress",
        SIPResponseStatusCodesEnum.Ok => "OK",
        SIPResponseStatusCodesEnum.BadRequest => "Bad Request",
        SIPResponseStatusCodesEnum.Unauthorised => "Unauthorized",
        SIPResponseStatusCodesEnum.Forbidden => "Forbidden",
        SIPResponseStatusCodesEnum.NotFound => "Not Found",
        SIPResponseStatusCodesEnum.MethodNotAllowed => "Method Not Allowed",
        SIPResponseStatusCodesEnum.RequestTimeout => "Request Timeout",
        SIPResponseStatusCodesEnum.SessionIntervalTooSmall => "Session Interval Too Small",
        SIPResponseStatusCodesEnum.IntervalTooBrief => "Interval Too Brief",
        SIPResponseStatusCodesEnum.TemporarilyUnavailable => "Temporarily Unavailable",
        SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist => "Call/Transaction Does Not Exist",
        SIPResponseStatusCodesEnum.BusyHere => "Busy Here",
        SIPResponseStatusCodesEnum.RequestTerminated => "Request Terminated",
        SIPResponseStatusCodesEnum.NotAcceptableHere => "Not Acceptable Here",
        SIPResponseStatusCodesEnum.InternalServerError => "Server Internal Error",
        SIPResponseStatusCodesEnum.NotImplemented => "Not Implemented",
        SIPResponseStatusCodesEnum.ServiceUnavailable => "Service Unavailable",
        SIPResponseStatusCodesEnum.BusyEverywhere => "Busy Everywhere",
        SIPResponseStatusCodesEnum.Decline => "Decline",
        _ => "Unknown",
    };

    internal static SIPMethodsEnum ParseMethod(string text) =>
        Enum.TryParse<SIPMethodsEnum>(text, false, out var m) && m != SIPMethodsEnum.UNKNOWN ? m : SIPMethodsEnum.UNKNOWN;

    /// <summary>Splits on a separator that is outside quotes and angle brackets.</summary>
    internal static List<string> SplitOutside(string text, char separator)
    {
        var parts = new List<string>();
        var quoted = false;
        var angle = 0;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"' && (i == 0 || text[i - 1] != '\\')) quoted = !quoted;
            else if (!quoted && c == '<') angle++;
            else if (!quoted && c == '>') angle--;
            else if (!quoted && angle == 0 && c == separator)
            {
                parts.Add(text[start..i].Trim());
                start = i + 1;
            }
        }
        parts.Add(text[start..].Trim());
        return parts.Where(p => p.Length > 0).ToList();
    }

    /// <summary>Finds a ;name=value parameter in a raw parameter string such as ";tag=1;lr".</summary>
    internal static string? GetParam(string parameters, string name)
    {
        foreach (var part in parameters.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = part.Split('=', 2);
            if (kv[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) return kv.Length == 2 ? kv[1].Trim() : "";
        }
        return null;
    }

    internal static string SetParam(string parameters, string name, string? value)
    {
        var parts = parameters.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => !p.Split('=', 2)[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (value is not null) parts.Add(value.Length == 0 ? name : name + "=" + value);
        return parts.Count == 0 ? "" : ";" + string.Join(";", parts);
    }

    /// <summary>
    /// Parses a name-addr or addr-spec: "Name" &lt;uri&gt;;params or uri;params. Returns the display
    /// name, the URI and the header parameters (outside the URI).
    /// </summary>
    internal static (string? Name, SIPURI Uri, string Params) ParseNameAddr(string text)
    {
        text = text.Trim();
        var open = -1;
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '"' && (i == 0 || text[i - 1] != '\\')) quoted = !quoted;
            else if (!quoted && text[i] == '<') { open = i; break; }
        }
        if (open >= 0)
        {
            var close = text.IndexOf('>', open);
            if (close < 0) throw new FormatException("Unterminated '<' in " + text);
            var name = text[..open].Trim();
            if (name.Length >= 2 && name[0] == '"' && name[^1] == '"') name = name[1..^1];
            var uri = SIPURI.ParseSIPURI(text[(open + 1)..close]);
            return (name.Length > 0 ? name : null, uri, text[(close + 1)..].Trim());
        }
        // addr-spec: parameters after the URI belong to the header.
        var semi = text.IndexOf(';');
        return semi < 0
            ? (null, SIPURI.ParseSIPURI(text), "")
            : (null, SIPURI.ParseSIPURI(text[..semi]), text[semi..]);
    }

    internal static string FormatNameAddr(string? name, SIPURI uri, string parameters)
    {
        var nameText = string.IsNullOrEmpty(name) ? "" : "\"" + name + "\" ";
        return nameText + "<" + uri + ">" + parameters;
    }

    internal static string NewTag() => Guid.NewGuid().ToString("N")[..10];
    internal static string NewBranch() => "z9hG4bK" + Guid.NewGuid().ToString("N")[..16];
    internal static string NewCallId() => Guid.NewGuid().ToString("N");
}

/// <summary>A sip:, sips: or tel: URI. ToString gives back the parsed text.</summary>
public sealed class SIPURI
{
    public SIPSchemesEnum Scheme { get; set; } = SIPSchemesEnum.sip;
    public string? User { get; set; }
    /// <summary>Host without the port (IPv6 addresses keep their brackets).</summary>
    public string Host { get; set; } = "";
    /// <summary>Port, or 0 when the URI gives none.</summary>
    public int Port { get; set; }
    /// <summary>URI parameters as written, starting with ';' (empty when none).</summary>
    public string Parameters { get; set; } = "";
    internal string Headers { get; set; } = "";

    public static SIPURI ParseSIPURI(string uri)
    {
        var text = (uri ?? throw new ArgumentNullException(nameof(uri))).Trim();
        if (text.StartsWith('<') && text.EndsWith('>')) text = text[1..^1];
        var colon = text.IndexOf(':');
        // Malformed URIs throw FormatException here; SIPSorcery reports URI parse errors with
        // SIPValidationException instead.
        if (colon <= 0) throw new FormatException("SIP URIではありません: " + uri);
        var result = new SIPURI();
        result.Scheme = text[..colon].ToLowerInvariant() switch
        {
            "sip" => SIPSchemesEnum.sip,
            "sips" => SIPSchemesEnum.sips,
            "tel" => SIPSchemesEnum.tel,
            _ => throw new FormatException("未対応のURIスキームです: " + uri),
        };
        var rest = text[(colon + 1)..];
        var question = rest.IndexOf('?');
        if (question >= 0)
        {
            result.Headers = rest[question..];
            rest = rest[..question];
        }
        var at = rest.LastIndexOf('@');
        var semi = rest.IndexOf(';', at < 0 ? 0 : at);
        if (semi >= 0)
        {
            result.Parameters = rest[semi..];
            rest = rest[..semi];
        }
        if (result.Scheme == SIPSchemesEnum.tel || (at < 0 && !LooksLikeHost(rest)))
        {
            // tel:0312345678;phone-context=... keeps the number as the user part and has no host.
            result.User = rest;
            return result;
        }
        string hostPort;
        if (at >= 0)
        {
            result.User = rest[..at];
            hostPort = rest[(at + 1)..];
        }
        else
        {
            hostPort = rest;
        }
        if (hostPort.StartsWith('['))
        {
            var close = hostPort.IndexOf(']');
            if (close < 0) throw new FormatException("IPv6アドレスが閉じていません: " + uri);
            result.Host = hostPort[..(close + 1)];
            var after = hostPort[(close + 1)..];
            if (after.StartsWith(':')) result.Port = ParsePort(after[1..], uri);
        }
        else
        {
            var portColon = hostPort.LastIndexOf(':');
            if (portColon >= 0)
            {
                result.Host = hostPort[..portColon];
                result.Port = ParsePort(hostPort[(portColon + 1)..], uri);
            }
            else
            {
                result.Host = hostPort;
            }
        }
        if (result.Host.Length == 0) throw new FormatException("SIP URIにホストがありません: " + uri);
        return result;
    }

    private static bool LooksLikeHost(string text) => text.Length > 0 && (text.Contains('.') || text.Contains(':') || text.StartsWith('[') || char.IsLetter(text[0]));

    private static int ParsePort(string text, string uri) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is > 0 and < 65536
            ? port
            : throw new FormatException("SIP URIのポートが不正です: " + uri);

    public SIPURI CopyOf() => new()
    {
        Scheme = Scheme, User = User, Host = Host, Port = Port, Parameters = Parameters, Headers = Headers,
    };

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(Scheme).Append(':');
        if (!string.IsNullOrEmpty(User))
        {
            sb.Append(User);
            if (Host.Length > 0) sb.Append('@');
        }
        sb.Append(Host);
        if (Port > 0) sb.Append(':').Append(Port.ToString(CultureInfo.InvariantCulture));
        sb.Append(Parameters).Append(Headers);
        return sb.ToString();
    }
}

public sealed class SIPViaHeader
{
    public string Transport { get; set; } = "UDP";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    /// <summary>Parameters as written, starting with ';'.</summary>
    public string Parameters { get; set; } = "";
    public string? Branch
    {
        get => SIPText.GetParam(Parameters, "branch");
        set => Parameters = SIPText.SetParam(Parameters, "branch", value);
    }

    internal static SIPViaHeader Parse(string value)
    {
        // SIP/2.0/UDP host:port;params
        var text = value.Trim();
        var space = text.IndexOfAny([' ', '\t']);
        if (space < 0) throw new FormatException("Viaヘッダが不正です: " + value);
        var protocol = text[..space].Split('/');
        var rest = text[space..].Trim();
        var semi = rest.IndexOf(';');
        var sentBy = (semi < 0 ? rest : rest[..semi]).Trim();
        var via = new SIPViaHeader { Transport = protocol[^1].Trim(), Parameters = semi < 0 ? "" : rest[semi..].Replace(" ", "") };
        var uri = SIPURI.ParseSIPURI("sip:" + sentBy);
        via.Host = uri.Host;
        via.Port = uri.Port;
        return via;
    }

    public SIPViaHeader CopyOf() => new() { Transport = Transport, Host = Host, Port = Port, Parameters = Parameters };

    public override string ToString() => $"SIP/2.0/{Transport} {Host}{(Port > 0 ? ":" + Port : "")}{Parameters}";
}

public sealed class SIPFromHeader
{
    public SIPFromHeader(string? fromName, SIPURI fromURI, string? fromTag)
    {
        FromName = fromName;
        FromURI = fromURI;
        FromTag = fromTag;
    }

    public string? FromName { get; set; }
    public SIPURI FromURI { get; set; }
    internal string Parameters { get; set; } = "";
    public string? FromTag
    {
        get => SIPText.GetParam(Parameters, "tag");
        set => Parameters = SIPText.SetParam(Parameters, "tag", string.IsNullOrEmpty(value) ? null : value);
    }

    internal static SIPFromHeader Parse(string value)
    {
        var (name, uri, parameters) = SIPText.ParseNameAddr(value);
        return new SIPFromHeader(name, uri, null) { Parameters = parameters };
    }

    internal SIPFromHeader CopyOf() => new(FromName, FromURI.CopyOf(), null) { Parameters = Parameters };

    public override string ToString() => SIPText.FormatNameAddr(FromName, FromURI, Parameters);
}

public sealed class SIPToHeader
{
    public SIPToHeader(string? toName, SIPURI toURI, string? toTag)
    {
        ToName = toName;
        ToURI = toURI;
        ToTag = toTag;
    }

    public string? ToName { get; set; }
    public SIPURI ToURI { get; set; }
    internal string Parameters { get; set; } = "";
    public string? ToTag
    {
        get => SIPText.GetParam(Parameters, "tag");
        set => Parameters = SIPText.SetParam(Parameters, "tag", string.IsNullOrEmpty(value) ? null : value);
    }

    internal static SIPToHeader Parse(string value)
    {
        var (name, uri, parameters) = SIPText.ParseNameAddr(value);
        return new SIPToHeader(name, uri, null) { Parameters = parameters };
    }

    internal SIPToHeader CopyOf() => new(ToName, ToURI.CopyOf(), null) { Parameters = Parameters };

    public override string ToString() => SIPText.FormatNameAddr(ToName, ToURI, Parameters);
}

public sealed class SIPContactHeader
{
    public SIPContactHeader(string? contactName, SIPURI contactURI)
    {
        ContactName = contactName;
        ContactURI = contactURI;
    }

    internal string? ContactName { get; set; }
    public SIPURI ContactURI { get; set; }
    internal string Parameters { get; set; } = "";
    /// <summary>The contact's expires parameter in seconds, or -1 when absent.</summary>
    public int Expires
    {
        get => int.TryParse(SIPText.GetParam(Parameters, "expires"), NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : -1;
        set => Parameters = SIPText.SetParam(Parameters, "expires", value < 0 ? null : value.ToString(CultureInfo.InvariantCulture));
    }

    internal static SIPContactHeader Parse(string value)
    {
        var (name, uri, parameters) = SIPText.ParseNameAddr(value);
        return new SIPContactHeader(name, uri) { Parameters = parameters };
    }

    public override string ToString() => SIPText.FormatNameAddr(ContactName, ContactURI, Parameters);
}

/// <summary>
/// The headers of a SIP message. Known headers have properties; every other header line is kept
/// as "Name: value" in UnknownHeaders and written back in order.
/// </summary>
public sealed class SIPHeader
{
    public List<SIPViaHeader> Vias { get; set; } = new();
    public SIPFromHeader From { get; set; } = new(null, new SIPURI(), null);
    public SIPToHeader To { get; set; } = new(null, new SIPURI(), null);
    public string CallId { get; set; } = "";
    public int CSeq { get; set; }
    public SIPMethodsEnum CSeqMethod { get; set; }
    internal string CSeqMethodText { get; set; } = "";
    public List<SIPContactHeader> Contact { get; set; } = new();
    public string? ContentType { get; set; }
    public int ContentLength { get; set; }
    /// <summary>
    /// The default is -1, so a header built in code writes no Max-Forwards line unless one is set;
    /// SIPSorcery's SIPHeader starts this at 70.
    /// </summary>
    public int MaxForwards { get; set; } = -1;
    /// <summary>Expires header in seconds, or -1 when absent.</summary>
    public int Expires { get; set; } = -1;
    public string? Allow { get; set; }
    public string? Supported { get; set; }
    public string? Require { get; set; }
    /// <summary>Record-Route entries (one name-addr each) in message order.</summary>
    public List<string> RecordRoutes { get; set; } = new();
    /// <summary>Route entries (one name-addr each) in message order.</summary>
    public List<string> Routes { get; set; } = new();
    public List<string> UnknownHeaders { get; set; } = new();

    private static readonly Dictionary<string, string> CompactNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "Via", ["f"] = "From", ["t"] = "To", ["i"] = "Call-ID", ["m"] = "Contact",
        ["l"] = "Content-Length", ["c"] = "Content-Type", ["k"] = "Supported",
    };

    /// <summary>
    /// Reads one header line into the matching property, or into UnknownHeaders. Used for parsing
    /// and for the custom header lines that callers hand to the user agent.
    /// </summary>
    internal void AddLine(string line)
    {
        var colon = line.IndexOf(':');
        if (colon <= 0) throw new FormatException("ヘッダ行が不正です: " + line);
        var name = line[..colon].Trim();
        var value = line[(colon + 1)..].Trim();
        if (CompactNames.TryGetValue(name, out var full)) name = full;
        switch (name.ToLowerInvariant())
        {
            case "via":
                Vias.AddRange(SIPText.SplitOutside(value, ',').Select(SIPViaHeader.Parse));
                break;
            case "from":
                From = SIPFromHeader.Parse(value);
                break;
            case "to":
                To = SIPToHeader.Parse(value);
                break;
            case "call-id":
                CallId = value;
                break;
            case "cseq":
                var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var cseq))
                    throw new FormatException("CSeqヘッダが不正です: " + value);
                CSeq = cseq;
                CSeqMethodText = parts[1];
                CSeqMethod = SIPText.ParseMethod(parts[1]);
                break;
            case "contact" when value != "*":
                Contact.AddRange(SIPText.SplitOutside(value, ',').Select(SIPContactHeader.Parse));
                break;
            case "content-type":
                ContentType = value;
                break;
            case "content-length":
                ContentLength = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var length) ? length : 0;
                break;
            case "max-forwards":
                MaxForwards = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var mf) ? mf : -1;
                break;
            case "expires":
                Expires = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var ex) ? ex : -1;
                break;
            case "allow":
                Allow = Allow is null ? value : Allow + ", " + value;
                break;
            case "supported":
                Supported = Supported is null ? value : Supported + ", " + value;
                break;
            case "require":
                Require = Require is null ? value : Require + ", " + value;
                break;
            case "record-route":
                RecordRoutes.AddRange(SIPText.SplitOutside(value, ','));
                break;
            case "route":
                Routes.AddRange(SIPText.SplitOutside(value, ','));
                break;
            default:
                // Headers with no case above, such as Authorization and WWW-Authenticate, are kept
                // only as raw text here, while SIPSorcery's SIPHeader parses authentication
                // headers into typed properties.
                UnknownHeaders.Add(name + ": " + value);
                break;
        }
    }

    internal void Write(StringBuilder sb, int contentLength)
    {
        void Line(string name, string? value)
        {
            if (!string.IsNullOrEmpty(value)) sb.Append(name).Append(": ").Append(value).Append("\r\n");
        }
        foreach (var via in Vias) Line("Via", via.ToString());
        foreach (var route in Routes) Line("Route", route);
        foreach (var route in RecordRoutes) Line("Record-Route", route);
        Line("From", From.ToString());
        Line("To", To.ToString());
        Line("Call-ID", CallId);
        Line("CSeq", CSeq.ToString(CultureInfo.InvariantCulture) + " " + (CSeqMethod == SIPMethodsEnum.UNKNOWN && CSeqMethodText.Length > 0 ? CSeqMethodText : CSeqMethod.ToString()));
        foreach (var contact in Contact) Line("Contact", contact.ToString());
        if (MaxForwards >= 0) Line("Max-Forwards", MaxForwards.ToString(CultureInfo.InvariantCulture));
        if (Expires >= 0) Line("Expires", Expires.ToString(CultureInfo.InvariantCulture));
        Line("Allow", Allow);
        Line("Supported", Supported);
        Line("Require", Require);
        Line("Content-Type", ContentType);
        foreach (var header in UnknownHeaders) sb.Append(header).Append("\r\n");
        Line("Content-Length", contentLength.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Copy for a new message: Via list, From, To, Call-ID and CSeq.</summary>
    internal SIPHeader CopyForResponse() => new()
    {
        Vias = Vias.Select(v => v.CopyOf()).ToList(),
        From = From.CopyOf(),
        To = To.CopyOf(),
        CallId = CallId,
        CSeq = CSeq,
        CSeqMethod = CSeqMethod,
        CSeqMethodText = CSeqMethodText,
        RecordRoutes = new List<string>(RecordRoutes),
    };
}

/// <summary>Common parts of requests and responses.</summary>
public abstract class SIPMessage
{
    private string _body = "";

    public SIPHeader Header { get; set; } = new();

    [AllowNull]
    public string Body
    {
        get => _body;
        set => _body = value ?? "";
    }

    /// <summary>Where a received message came from, and the channel end point it arrived on.</summary>
    internal SIPEndPoint? RemoteSIPEndPoint { get; set; }
    internal SIPEndPoint? LocalSIPEndPoint { get; set; }

    protected abstract string FirstLine();

    /// <summary>Writes the message; Content-Length always follows the body as it is now.</summary>
    public override string ToString()
    {
        var body = Body;
        var sb = new StringBuilder();
        sb.Append(FirstLine()).Append("\r\n");
        var length = Encoding.UTF8.GetByteCount(body);
        Header.ContentLength = length;
        Header.Write(sb, length);
        sb.Append("\r\n").Append(body);
        return sb.ToString();
    }

    internal byte[] ToBytes() => Encoding.UTF8.GetBytes(ToString());

    /// <summary>Parses a datagram into a request or a response.</summary>
    internal static SIPMessage Parse(byte[] buffer, int count)
    {
        var text = Encoding.UTF8.GetString(buffer, 0, count);
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var splitLength = 4;
        if (split < 0)
        {
            split = text.IndexOf("\n\n", StringComparison.Ordinal);
            splitLength = 2;
        }
        var head = split < 0 ? text : text[..split];
        var body = split < 0 ? "" : text[(split + splitLength)..];
        var lines = new List<string>();
        foreach (var raw in head.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;
            // Folded continuation lines join the previous header.
            if ((line[0] == ' ' || line[0] == '\t') && lines.Count > 0) lines[^1] += " " + line.Trim();
            else lines.Add(line);
        }
        if (lines.Count == 0) throw new FormatException("空のSIPメッセージです。");
        var first = lines[0].Split(' ', 3);
        if (first.Length < 2) throw new FormatException("SIPの開始行が不正です: " + lines[0]);
        SIPMessage message;
        if (first[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
        {
            if (!int.TryParse(first[1], NumberStyles.None, CultureInfo.InvariantCulture, out var code) || code < 100 || code > 699)
                throw new FormatException("ステータスコードが不正です: " + lines[0]);
            message = new SIPResponse(code, first.Length > 2 ? first[2] : "");
        }
        else
        {
            if (first.Length < 3 || !first[2].StartsWith("SIP/2.0", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("SIPの開始行が不正です: " + lines[0]);
            message = new SIPRequest(SIPText.ParseMethod(first[0]), SIPURI.ParseSIPURI(first[1])) { MethodText = first[0] };
        }
        var header = new SIPHeader();
        foreach (var line in lines.Skip(1)) header.AddLine(line);
        message.Header = header;
        // A datagram's body ends at Content-Length bytes when the header gives a shorter length.
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        if (header.ContentLength < bodyBytes.Length) body = Encoding.UTF8.GetString(bodyBytes, 0, header.ContentLength);
        message.Body = body;
        return message;
    }
}

public sealed class SIPRequest : SIPMessage
{
    public SIPRequest(SIPMethodsEnum method, SIPURI uri)
    {
        Method = method;
        URI = uri;
    }

    public SIPMethodsEnum Method { get; set; }
    internal string? MethodText { get; set; }
    public SIPURI URI { get; set; }
    /// <summary>The local end point (channel) this request should be sent from.</summary>
    internal SIPEndPoint? SendFromHint { get; private set; }

    public void SetSendFromHints(SIPEndPoint localEndPoint) => SendFromHint = localEndPoint;

    protected override string FirstLine() =>
        $"{(Method == SIPMethodsEnum.UNKNOWN && MethodText is not null ? MethodText : Method.ToString())} {URI} SIP/2.0";
}

public sealed class SIPResponse : SIPMessage
{
    /// <summary>
    /// Internal and keyed by an int in this stub; SIPSorcery's SIPResponse has a public constructor
    /// that takes the status enum and a reason phrase.
    /// </summary>
    internal SIPResponse(int statusCode, string reasonPhrase)
    {
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase;
    }

    public int StatusCode { get; set; }
    public SIPResponseStatusCodesEnum Status
    {
        get => (SIPResponseStatusCodesEnum)StatusCode;
        set => StatusCode = (int)value;
    }
    public string ReasonPhrase { get; set; }

    /// <summary>
    /// A response to the request: Via, From, To, Call-ID and CSeq are copied, and it is sent back
    /// to where the request came from.
    /// </summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var response = new SIPResponse((int)status, string.IsNullOrEmpty(reasonPhrase) ? SIPText.Reason(status) : reasonPhrase)
        {
            Header = request.Header.CopyForResponse(),
            RemoteSIPEndPoint = request.RemoteSIPEndPoint,
            LocalSIPEndPoint = request.LocalSIPEndPoint,
        };
        // Record-Route is echoed only in responses that can make a dialog.
        if (request.Method != SIPMethodsEnum.INVITE && request.Method != SIPMethodsEnum.SUBSCRIBE) response.Header.RecordRoutes.Clear();
        return response;
    }

    protected override string FirstLine() => $"SIP/2.0 {StatusCode} {ReasonPhrase}";
}
