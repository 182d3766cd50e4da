using System.Net.NetworkInformation;

// HikariDenwaSimulator.Linux: SIPコンソールとrootで動くネットワーク用コマンドの入口。
internal static class Program
{
    private const string Usage = "使い方: sip <設定ファイル> | interfaces";

    public static async Task<int> Main(string[] args)
    {
        switch (args)
        {
            case ["sip", var config]:
                return await SipConsole.RunAsync(config);
            case ["interfaces"]:
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    Console.WriteLine($"{nic.Name} {string.Join(' ', nic.GetIPProperties().UnicastAddresses.Select(a => a.Address))}");
                return 0;
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }
}
