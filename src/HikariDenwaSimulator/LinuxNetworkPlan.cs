/*
 * Validates a simulator configuration into a plan of ip address commands for one test NIC, and
 * hosts the provisioning services on that NIC. The host's Start builds the plan only as a check
 * before starting its services. Route updates raised by the DHCPv6 service run as tracked tasks,
 * and Dispose awaits them before reverting the delegated route.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
namespace HikariDenwaSimulator;
public sealed record NetworkCommand(string Executable,string[] Arguments);
public sealed record LinuxNetworkPlan(string InterfaceName,IReadOnlyList<NetworkCommand> Commands,bool RequiresRouterAdvertisement,string? DelegatedPrefix)
{
 public static LinuxNetworkPlan Build(SimulatorConfig config)
 { var errors=ConfigurationCheck.Validate(config); if(errors.Count>0)throw new ArgumentException(string.Join(Environment.NewLine,errors)); var nic=config.NetworkInterfaceName;
  if(string.IsNullOrEmpty(nic)||!Regex.IsMatch(nic,"\\A[a-zA-Z0-9][a-zA-Z0-9_.:-]{0,14}\\z")||nic=="lo")throw new ArgumentException("試験専用NIC名を指定してください。1～15文字の英数字・_・.・:・-に対応しています。loは指定できません。");
  var server=System.Net.IPAddress.Parse(config.DhcpSimulatorAddress);var client=System.Net.IPAddress.Parse(config.DhcpOfferedClientAddress);var listen=System.Net.IPAddress.Parse(config.ListenAddress); if(new[]{server,client,listen}.Any(IPAddress.IsLoopback))throw new ArgumentException("NIC設定の計画にはループバックアドレスを指定できません。"); int prefix=System.Net.IPAddress.Parse(config.DhcpSubnetMask).GetAddressBytes().Sum(b=>System.Numerics.BitOperations.PopCount(b));if(prefix==0)throw new ArgumentException("試験用サブネットに/0は指定できません。");if(prefix<=30){uint mask=(uint)((1L<<(32-prefix))-1); foreach(var address in new[]{server,client}){uint value=address.GetAddressBytes().Aggregate(0u,(current,part)=>(current<<8)|part)&mask;if(value==0||value==mask)throw new ArgumentException("ネットワークアドレスとブロードキャストアドレスは自局・払い出し先に指定できません。");}}
  if(Network(server,prefix)!=Network(client,prefix)||server.Equals(client))throw new ArgumentException("自局と払い出しアドレスは、同じサブネットの異なるアドレスにしてください。");
  // Builds ip -4 or -6 address replace ADDR/LEN dev NIC, which adds the address or updates an
  // existing one.
  var commands=new List<NetworkCommand>();void Add(System.Net.IPAddress address,int length,bool v6=false)=>commands.Add(new("ip",new[]{v6?"-6":"-4","address","replace",$"{address}/{length}","dev",nic}));
  // The server address carries the real prefix so the kernel gets the on-link route. A separate
  // listen address only needs /32.
  if(!listen.Equals(server))Add(listen,32);Add(server,prefix);string? delegated=null;
  if(config.Dhcpv6Enabled){var ra=System.Net.IPAddress.Parse(config.RaLocalAddress);var route=System.Net.IPAddress.Parse(config.Dhcpv6DelegatedPrefix);
   if(ra.Equals(IPAddress.IPv6Any)||ra.IsIPv6Multicast||ra.IsIPv6LinkLocal||IPAddress.IsLoopback(ra)||ra.ScopeId!=0)throw new ArgumentException("RA配信元にはスコープ指定のないユニキャストIPv6アドレスを指定してください。");
   if(route.Equals(IPAddress.IPv6Any)||route.IsIPv6Multicast||route.IsIPv6LinkLocal||IPAddress.IsLoopback(route)||route.ScopeId!=0)throw new ArgumentException("委譲プレフィックスにはユニキャストIPv6アドレスを指定してください。");
   // The delegated prefix is stored reduced to its network form, as Network returns it.
   if(config.RaLocalPrefixLength!=64||config.Dhcpv6DelegatedPrefixLength==0)throw new ArgumentException("現在の試験網計画はRA配信元/64、委譲プレフィックス/1～/128に対応しています。");Add(ra,64,true);delegated=Network(route,config.Dhcpv6DelegatedPrefixLength);}
  return new(nic,commands,config.Dhcpv6Enabled,delegated);
 }
 /// <summary>
 /// Keeps the first prefix bits of the address and zeroes the rest. For each byte, Math.Clamp gives
 /// how many leading bits survive. For prefix 20, byte 0 keeps 0xFF, byte 2 keeps 0xFF&lt;&lt;4
 /// cast to byte, which is 0xF0, and byte 3 keeps 0xFF&lt;&lt;8 cast to byte, which is 0.
 /// </summary>
 internal static string Network(System.Net.IPAddress address,int prefix)
 {var bytes=address.GetAddressBytes();if(prefix<0||prefix>bytes.Length*8)throw new ArgumentOutOfRangeException(nameof(prefix));for(int i=0;i<bytes.Length;i++)bytes[i]&=(byte)(0xff<<(8-Math.Clamp(prefix-i*8,0,8)));return$"{new System.Net.IPAddress(bytes)}/{prefix}";}
}
public sealed class LinuxProvisioningHost:IDisposable
{
 /// <summary>
 /// _routeOperations is both the list of pending route updates and the lock that guards it and
 /// _stopping. This means no update is queued once Dispose has taken its snapshot.
 /// </summary>
 readonly SimulatorConfig _config;readonly DhcpProvisioningSimulator _v4;readonly Dhcpv6ProvisioningSimulator _v6;readonly NumberInfoProvisioningSimulator _numberInfo;readonly RouterAdvertisementService _ra=new();readonly DelegatedRouteLease _route;readonly List<Task> _routeOperations=[];readonly object _lifecycle=new();bool _stopping;
 public event Action<string>? OnLog;public event Action<Exception>? OnFault;public bool IsRunning{get;private set;}
 public LinuxProvisioningHost(SimulatorConfig config,string routeJournal){_config=config;_v4=new(config);_v6=new(config);_numberInfo=new(config);_route=new(new IpCommandRunner(),routeJournal);
  _v4.OnLog+=Log;_v6.OnLog+=Log;_numberInfo.OnLog+=Log;_ra.OnLog+=Log;_v4.OnFault+=Fault;_v6.OnFault+=Fault;_numberInfo.OnFault+=Fault;_ra.OnFault+=Fault;
  _v6.OnClientLinkLocalObserved+=address=>{lock(_routeOperations){_routeOperations.RemoveAll(task=>task.IsCompleted);if(!_stopping)_routeOperations.Add(UpdateRouteAsync(address));}};
 }
 /// <summary>
 /// Any service fault stops the whole host. The stop runs on a pool thread, so the reporting
 /// callback returns without waiting for Dispose.
 /// </summary>
 void Log(string text)=>OnLog?.Invoke(text);void Fault(Exception error){Log("[プロビジョニング異常] "+error.Message);OnFault?.Invoke(error);_ = Task.Run(StopAfterFault);}
 /// <summary>
 /// Errors are logged and not rethrown, so Dispose's wait on this task does not throw.
 /// </summary>
 async Task UpdateRouteAsync(System.Net.IPAddress address){try{await _route.ApplyAsync(_config,address);Log("[BRU経路] 適用しました。");}catch(Exception ex){Log("[BRU経路] 適用できません: "+ex.Message);}}
 void StopAfterFault(){try{Dispose();}catch(Exception ex){Log("[停止失敗] "+ex.Message);}}
 public void Start(){lock(_lifecycle){
  if(IsRunning)return;
  // The plan is built only for its validation; its commands are not run here.
  _=LinuxNetworkPlan.Build(_config);var errors=ConfigurationCheck.ValidateInterface(_config);if(errors.Count>0)throw new InvalidOperationException(string.Join(Environment.NewLine,errors));
  _stopping=false;
  // On failure, Dispose stops whatever did start. If that cleanup also fails, both errors go into
  // an AggregateException; otherwise the start error is rethrown.
  try{
   StartService("DHCPv4",_v4.Start);
   StartService("DHCPv6",_v6.Start);
   StartService($"番号情報照会（IPv6 {_config.RaLocalAddress}）",_numberInfo.Start);
   StartService("IPv6 RA",()=>_ra.Start(_config));
   // DHCPv4 must always be running; the IPv6 services are required only when DHCPv6 is enabled.
   if(!_v4.IsRunning||(_config.Dhcpv6Enabled&&(!_v6.IsRunning||!_numberInfo.IsRunning||!_ra.IsRunning)))throw new IOException("すべてのサービスの起動を確認できません。");
   IsRunning=true;Log("[プロビジョニング] 指定NICでDHCP・番号情報照会・RAを開始しました。");
  }catch(Exception startError){Log("[プロビジョニング起動失敗] "+startError.Message);try{Dispose();}catch(Exception cleanupError){throw new AggregateException("回線サービスの起動と停止で問題が発生しました。",startError,cleanupError);}throw;}
 }}
 void StartService(string name,Action start){try{start();}catch(Exception ex){throw new IOException($"{name}を開始できません: {ex.Message}",ex);}}
 /// <summary>
 /// Blocks new route updates and captures the pending ones, then stops services in reverse start
 /// order. It awaits the pending updates and only then reverts the route, so no apply lands after
 /// the revert.
 /// </summary>
 public void Dispose(){lock(_lifecycle){Task[] pending;
  lock(_routeOperations){_stopping=true;pending=[.. _routeOperations];_routeOperations.Clear();}
  _ra.Dispose();
  _numberInfo.Stop();_v6.Stop();_v4.Stop();
  Task.WhenAll(pending).GetAwaiter().GetResult();
  _route.RevertAsync().GetAwaiter().GetResult();
  IsRunning=false;
 }}
}
