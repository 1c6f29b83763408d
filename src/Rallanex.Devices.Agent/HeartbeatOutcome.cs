namespace Rallanex.Devices.Agent;

/// <summary>Resultado do ciclo de batimento.</summary>
public enum HeartbeatOutcome
{
    /// <summary>
    /// Result of one heartbeat: the server answered, the server could not be reached, or this
    /// machine is no longer paired.
    /// </summary>
    Alive,
    Unreachable,
    NoLongerPaired,
}
