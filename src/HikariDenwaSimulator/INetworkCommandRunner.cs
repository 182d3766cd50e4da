/*
 * Contract for running with an argument array and returning a string asynchronously, with
 * cancellation.
 */
namespace HikariDenwaSimulator;

public interface INetworkCommandRunner
{
    Task<string> RunAsync(string[] arguments, CancellationToken token);
}
