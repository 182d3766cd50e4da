/*
 * Ties sockets to the configured test NIC on Linux, after checking that the NIC exists and carries
 * the simulator's IPv4 address.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation; using System.Net.Sockets; using System.Runtime.InteropServices;using System.Text;
namespace HikariDenwaSimulator;
public static class LinuxSocketBinding
{
 /// <summary>
 /// SingleOrDefault throws if two interfaces share the name.
 /// </summary>
 public static NetworkInterface FindInterface(SimulatorConfig config){var match=NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(n=>n.Name==config.NetworkInterfaceName)??throw new InvalidOperationException("試験専用NICを指定してください。");if(!match.GetIPProperties().UnicastAddresses.Any(address=>address.Address.ToString()==config.DhcpSimulatorAddress))throw new InvalidOperationException("指定したNICに試験用IPv4アドレスがありません。");return match;}
 public static void BindToInterface(Socket socket,string nic){if(!OperatingSystem.IsLinux())throw new PlatformNotSupportedException("Linux専用の処理です。");if(string.IsNullOrEmpty(nic)||nic.Contains('\0'))throw new ArgumentException("NIC名が不正です。");
  // These are the Linux SOL_SOCKET and SO_BINDTODEVICE values, and the kernel expects the
  // interface name as a NUL-terminated byte string.
  const int sol_socket=1,so_bindtodevice=25;socket.SetRawSocketOption(sol_socket,so_bindtodevice,Encoding.UTF8.GetBytes(nic+"\0"));
 }
}
