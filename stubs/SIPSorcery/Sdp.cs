// Stand-in for the SIPSorcery packages (SDP part): parses and writes session descriptions and
// holds the RTCP session settings of a media session.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.Net;

public enum SdpType
{
    answer,
    offer,
}

public enum SDPMediaTypesEnum
{
    audio,
    video,
    application,
}

/// <summary>One m= section: media type, port, transport, formats and its other lines in order.</summary>
public sealed class SDPMediaAnnouncement
{
    public SDPMediaTypesEnum Media { get; set; }
    internal string MediaText { get; set; } = "audio";
    public int Port { get; set; }
    internal string Transport { get; set; } = "RTP/AVP";
    internal List<string> Formats { get; } = new();
    /// <summary>The lines after the m= line (c=, b=, a= ...) as written.</summary>
    internal List<string> Lines { get; } = new();

    internal string? Attribute(string name)
    {
        foreach (var line in Lines)
        {
            if (!line.StartsWith("a=", StringComparison.Ordinal)) continue;
            var value = line[2..];
            if (value.Equals(name, StringComparison.OrdinalIgnoreCase)) return "";
            if (value.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) return value[(name.Length + 1)..];
        }
        return null;
    }

    /// <summary>The payload type whose rtpmap (or static assignment) names the given encoding.</summary>
    internal int? PayloadTypeFor(string encoding, int clockRate)
    {
        foreach (var format in Formats)
        {
            if (!int.TryParse(format, out var pt)) continue;
            var map = Lines.FirstOrDefault(l => l.StartsWith("a=rtpmap:" + pt + " ", StringComparison.OrdinalIgnoreCase));
            if (map is not null)
            {
                var name = map[(map.IndexOf(' ') + 1)..].Trim();
                if (name.StartsWith(encoding + "/" + clockRate, StringComparison.OrdinalIgnoreCase)) return pt;
            }
            else if (pt == 0 && encoding.Equals("PCMU", StringComparison.OrdinalIgnoreCase) && clockRate == 8000)
            {
                return pt;
            }
        }
        return null;
    }
}

/// <summary>A session description.</summary>
public sealed class SDP
{
    /// <summary>Session-level lines (v=, o=, s=, c=, t= ...) as written.</summary>
    internal List<string> SessionLines { get; } = new();
    public List<SDPMediaAnnouncement> Media { get; } = new();

    /// <summary>
    /// Lines other than m= are kept as raw text, and attributes are looked up only when a member
    /// asks for them; SIPSorcery's parser reads them into typed fields such as media formats and
    /// stream status.
    /// </summary>
    public static SDP ParseSDPDescription(string sdpDescription)
    {
        if (string.IsNullOrWhiteSpace(sdpDescription)) throw new FormatException("SDPが空です。");
        var sdp = new SDP();
        SDPMediaAnnouncement? current = null;
        foreach (var raw in sdpDescription.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length < 2 || line[1] != '=') continue;
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                var parts = line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3) throw new FormatException("SDPのm行が不正です: " + line);
                current = new SDPMediaAnnouncement
                {
                    MediaText = parts[0],
                    Media = Enum.TryParse<SDPMediaTypesEnum>(parts[0], true, out var type) ? type : SDPMediaTypesEnum.application,
                    Port = int.TryParse(parts[1].Split('/')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port) ? port : 0,
                    Transport = parts[2],
                };
                current.Formats.AddRange(parts.Skip(3));
                sdp.Media.Add(current);
            }
            else if (current is not null)
            {
                current.Lines.Add(line);
            }
            else
            {
                sdp.SessionLines.Add(line);
            }
        }
        if (!sdp.SessionLines.Any(l => l.StartsWith("v=", StringComparison.Ordinal))) throw new FormatException("SDPにv行がありません。");
        return sdp;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        foreach (var line in SessionLines) sb.Append(line).Append("\r\n");
        foreach (var media in Media)
        {
            sb.Append("m=").Append(media.MediaText).Append(' ').Append(media.Port.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(media.Transport);
            foreach (var format in media.Formats) sb.Append(' ').Append(format);
            sb.Append("\r\n");
            foreach (var line in media.Lines) sb.Append(line).Append("\r\n");
        }
        return sb.ToString();
    }

    internal SDPMediaAnnouncement? Audio => Media.FirstOrDefault(m => m.Media == SDPMediaTypesEnum.audio);

    /// <summary>sendrecv, sendonly, recvonly or inactive for the audio stream (media level first).</summary>
    internal string AudioDirection
    {
        get
        {
            string[] names = ["sendonly", "recvonly", "inactive", "sendrecv"];
            var audio = Audio;
            foreach (var name in names)
                if (audio?.Attribute(name) is not null) return name;
            foreach (var name in names)
                if (SessionLines.Contains("a=" + name)) return name;
            return "sendrecv";
        }
    }

    /// <summary>Where the remote wants its audio RTP, or null when none (port 0 or no address).</summary>
    internal IPEndPoint? AudioEndPoint
    {
        get
        {
            var audio = Audio;
            if (audio is null || audio.Port == 0) return null;
            var c = audio.Lines.FirstOrDefault(l => l.StartsWith("c=", StringComparison.Ordinal))
                    ?? SessionLines.FirstOrDefault(l => l.StartsWith("c=", StringComparison.Ordinal));
            var parts = c?[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts is null || parts.Length < 3 || !IPAddress.TryParse(parts[2].Split('/')[0], out var address)) return null;
            if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return null;
            return new IPEndPoint(address, audio.Port);
        }
    }

    /// <summary>Builds a plain audio description.</summary>
    internal static SDP Build(IPAddress address, long sessionId, long version, int port, int audioPayloadType, int? eventPayloadType, string direction)
    {
        var ip = address.AddressFamily == AddressFamily.InterNetworkV6 ? "IP6" : "IP4";
        var sdp = new SDP();
        sdp.SessionLines.Add("v=0");
        sdp.SessionLines.Add($"o=- {sessionId} {version} IN {ip} {address}");
        sdp.SessionLines.Add("s=-");
        sdp.SessionLines.Add($"c=IN {ip} {address}");
        sdp.SessionLines.Add("t=0 0");
        var media = new SDPMediaAnnouncement { Media = SDPMediaTypesEnum.audio, MediaText = "audio", Port = port, Transport = "RTP/AVP" };
        media.Formats.Add(audioPayloadType.ToString(CultureInfo.InvariantCulture));
        media.Lines.Add($"a=rtpmap:{audioPayloadType} PCMU/8000");
        if (eventPayloadType is { } ev)
        {
            media.Formats.Add(ev.ToString(CultureInfo.InvariantCulture));
            media.Lines.Add($"a=rtpmap:{ev} telephone-event/8000");
            media.Lines.Add($"a=fmtp:{ev} 0-16");
        }
        media.Lines.Add("a=" + direction);
        sdp.Media.Add(media);
        return sdp;
    }
}

/// <summary>RTCP settings of a media session.</summary>
public sealed class RTCPSession
{
    /// <summary>How long the session may go without RTP before it counts as inactive.</summary>
    public int NoActivityTimeoutMilliseconds { get; set; } = 35000;
}
