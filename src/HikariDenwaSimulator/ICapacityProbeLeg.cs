/*
 * Contract for a leg that is started, exposes its CapacityLegState and is disposed asynchronously.
 */
namespace HikariDenwaSimulator;

public interface ICapacityProbeLeg : IAsyncDisposable
{
    CapacityLegState State { get; }
    void Start();
}
