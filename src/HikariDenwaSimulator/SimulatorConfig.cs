/*
 * Holds the simulator's settings with their defaults. ValidateNetworkSettings checks the address
 * fields and the SIP domain, collecting every failing field name into one message rather than
 * stopping at the first, and returns null when nothing fails.
 */
using System.Net;
using System.Net.Sockets;

namespace HikariDenwaSimulator;

/// <summary>
/// 光電話N1シミュレーターの設定本体。
/// </summary>
public sealed class SimulatorConfig
{
    public int ListenPort { get; set; } = 5060;
    public string ListenAddress { get; set; } = "";
    public int CallDropAfterAnswerSeconds { get; set; } = 5;

    public int DhcpListenPort { get; set; } = 67;
    public string DhcpContractedNumber { get; set; } = "";
    public string[] DhcpAdditionalNumbers { get; set; } = [];
    public string DhcpSipDomain { get; set; } = "";
    public string DhcpHgwManagementUrl { get; set; } = "";
    public string DhcpOfferedClientAddress { get; set; } = "";
    public string DhcpSimulatorAddress { get; set; } = "";
    public string DhcpSubnetMask { get; set; } = "";
    /// <summary>既定では、応答する実アドレスと同じ DHCP Simulator が登録先である。</summary>
    public string DhcpSipServerAddress { get; set; } = "";
    /// <summary>
    /// Falls back to DhcpSimulatorAddress when the SIP server setting is blank or whitespace, so
    /// validation checks whichever address is in effect.
    /// </summary>
    public string EffectiveSipServerAddress =>
        string.IsNullOrWhiteSpace(DhcpSipServerAddress)
            ? DhcpSimulatorAddress
            : DhcpSipServerAddress;

    public bool Dhcpv6Enabled { get; set; } = true;
    public string Dhcpv6DelegatedPrefix { get; set; } = "";
    public int Dhcpv6DelegatedPrefixLength { get; set; } = 56;

    public string SimulatorContractedNumber { get; set; } = "";
    public string[] SimulatorAdditionalNumbers { get; set; } = [];
    public string FaxReceiveNumber { get; set; } = "";
    public string NetworkInterfaceName { get; set; } = "";
    public string RaLocalAddress { get; set; } = "";
    public int RaLocalPrefixLength { get; set; } = 64;
    public string[] DhcpClasslessStaticRoutes { get; set; } = [];
    public string[] Dhcpv6DomainSearchSuffixes { get; set; } = [];
    public int ContractedChannelCount { get; set; }
    public string NumberInfoHostName { get; set; } = "";
    public string VersionInfoHostName { get; set; } = "";

    internal string? ValidateNetworkSettings()
    {
        var invalid = new List<string>();
        void CheckIPv4(string name, string value)
        {
            // IPv4 only: an IPv6 literal parses but is still reported as invalid.
            if (!IPAddress.TryParse(value, out var address) ||
                address.AddressFamily != AddressFamily.InterNetwork)
            {
                invalid.Add(name);
            }
        }
        static bool IsValidIp(string value, AddressFamily family)
        {
            return IPAddress.TryParse(value, out var address) &&
                address.AddressFamily == family;
        }
        CheckIPv4(nameof(ListenAddress), ListenAddress);
        CheckIPv4(nameof(DhcpSimulatorAddress), DhcpSimulatorAddress);
        CheckIPv4(nameof(DhcpOfferedClientAddress), DhcpOfferedClientAddress);
        // The mask is only checked to parse as IPv4, not to be a contiguous mask.
        CheckIPv4(nameof(DhcpSubnetMask), DhcpSubnetMask);
        // Checked through the fallback, so a blank DhcpSipServerAddress is reported here only when
        // DhcpSimulatorAddress is invalid too, and then both names appear.
        CheckIPv4(nameof(EffectiveSipServerAddress), EffectiveSipServerAddress);
        // The IPv6 addresses are checked only while DHCPv6 is enabled. The prefix lengths and port
        // numbers are not checked anywhere here.
        if (Dhcpv6Enabled)
        {
            if (!IsValidIp(RaLocalAddress, AddressFamily.InterNetworkV6)) invalid.Add(nameof(RaLocalAddress));
            if (!IsValidIp(Dhcpv6DelegatedPrefix, AddressFamily.InterNetworkV6)) invalid.Add(nameof(Dhcpv6DelegatedPrefix));
        }
        if (string.IsNullOrWhiteSpace(DhcpSipDomain)) invalid.Add(nameof(DhcpSipDomain));
        // The field names are joined with the Japanese enumeration comma, for example
        // "DhcpSubnetMask、DhcpSipDomain", inside a message that tells the user how to fix the
        // settings file.
        return invalid.Count == 0
            ? null
            : $"接続先の設定が未入力、または形式が不正です: {string.Join("、", invalid)}。設定ひな形をappsettings.jsonとしてEXEの隣へ保存し、環境に合わせて編集してから再起動してください。";
    }
}
