/*
 * Issues a random bearer token for a local API, checks Authorization headers against it, and
 * publishes the token with the port and process id to a JSON file in the work directory's logs
 * folder for local clients. Publish makes the token discoverable, and Remove deletes that file
 * only while it still holds this instance's token. The records and exception declared alongside
 * only carry state.
 */
#pragma warning disable CA1416
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HikariDenwaSimulator;

namespace HikariDenwaSimulator.Desktop
{
    internal sealed record DesktopState(bool Running, bool Registered, string RegisteredNumber,
        SimulatorConfig Config, string Scenario, IReadOnlyList<InboundCallInfo> Calls,
        string[] Logs, string[] Scenarios, bool NetworkRunning, bool NetworkBusy,
        string FaxDocumentName, int FaxPages, bool FaxPreparing, bool FaxSending,
        AutomaticSessionState Session, CapacityTestState CapacityTest);

    internal sealed record CapacityTestState(bool Running, string Message,
        CapacityProgress? Progress, CapacityResult? Result, string ReportFile)
    { public bool SupportsCallerPresentation => true; }

    internal sealed class NetworkSessionException(string message,
        bool needsRestore, Exception? inner = null) : IOException(message, inner)
    { public bool NeedsRestore { get; } = needsRestore; }

    internal sealed class LocalApiAuth
    {
        private readonly string _path, _token;
        private int _port;

        public LocalApiAuth(string work, int port)
        {
            _port = port;
            // 32 random bytes become a 64-character uppercase hex string, which a client must send
            // after "Bearer ".
            _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _path = Path.Combine(work, "logs", $"local-api-{_port}.json");
        }

        public bool Accepts(string authorization)
        {
            if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal))
                return false;
            string actual = authorization["Bearer ".Length..];
            // Lengths are compared first, then the bytes in constant time, so response timing does
            // not show how many leading characters matched.
            return actual.Length == _token.Length &&
                CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(_token));
        }

        public void Publish()
        {
            if (!OperatingSystem.IsLinux())
                throw new PlatformNotSupportedException("Linux専用です。");
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a uniquely named temporary file and then moving it means readers see
            // either the old file or the complete new one, not a half-written token.
            string temporary = _path + "." + Guid.NewGuid().ToString("N");
            try
            {
                // CreateNew with only owner read and write permissions keeps other users from
                // reading the token file.
                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew, Access = FileAccess.Write,
                    Share = FileShare.None,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                };
                using (var stream = new FileStream(temporary, options))
                    JsonSerializer.Serialize(stream,
                        new { Token = _token, Port = _port, ProcessId = Environment.ProcessId });
                // If serialization or the move fails, the finally block deletes the leftover
                // temporary file. After a successful move, that file no longer exists.
                File.Move(temporary, _path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        public void Remove()
        {
            try
            {
                if (File.Exists(_path))
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(_path));
                    // Another instance on the same port may have replaced the file, so it is
                    // deleted only when the stored Token matches ours. Read and parse errors are
                    // ignored.
                    if (document.RootElement.GetProperty("Token").GetString() == _token)
                        File.Delete(_path);
                }
            }
            catch (IOException) { }
            catch (JsonException) { }
        }
    }
}
