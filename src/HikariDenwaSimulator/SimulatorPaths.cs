namespace HikariDenwaSimulator;

/// <summary>Folders the simulator keeps under its working directory, next to appsettings.json and logs/.</summary>
public static class SimulatorPaths
{
    /// <summary>受信したFAXの保存先（作業フォルダの「受信FAX」）。</summary>
    public static string FaxReceiveDirectory => Path.Combine(Directory.GetCurrentDirectory(), SipCallSimulator.FaxReceiveFolderName);
}
