/*
 * Holds a mutable current FaultScenario, which starts at Normal as the enum default.
 */
namespace HikariDenwaSimulator;

public enum FaultScenario
{
    Normal,
    RegisterAuthFailure,
    RegisterTimeout,
    InviteNoAnswer,
    InviteBusy,
    CallOneWayAudio,
    CallDropAfterAnswer,
}

public sealed class ScenarioState
{
    public FaultScenario Current { get; set; }
}
