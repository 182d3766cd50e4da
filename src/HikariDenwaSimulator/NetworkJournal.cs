namespace HikariDenwaSimulator;

/// <summary>
/// One address on the NIC: Family is "inet" or "inet6", Address is the canonical text.
/// </summary>
public sealed record OwnedNetworkAddress(string Family, string Address, int PrefixLength);

/// <summary>
/// What an apply added to one NIC. Equality compares the address lists item by item, so a
/// journal read back from JSON equals the one that was written.
/// </summary>
public sealed record NetworkJournal(string InterfaceName, int InterfaceIndex, List<OwnedNetworkAddress> Addresses)
{
    public bool Equals(NetworkJournal? other) => other is not null && InterfaceName == other.InterfaceName &&
        InterfaceIndex == other.InterfaceIndex && Addresses.SequenceEqual(other.Addresses);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(InterfaceName); hash.Add(InterfaceIndex);
        foreach (var address in Addresses) hash.Add(address);
        return hash.ToHashCode();
    }
}
