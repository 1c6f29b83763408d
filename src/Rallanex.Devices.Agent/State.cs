using System;

namespace Rallanex.Devices.Agent;

/// <summary>
/// O que o agente sabe de si, no formato em que a página o mostra.
/// </summary>
public interface IAgentState
{
    AgentSnapshot Current { get; }

    event EventHandler<AgentSnapshot>? Changed;
}

public enum PairingStage
{
    /// <summary>
    /// State when there is no pairing, and also the result of CancelPairing and Unpair.
    /// </summary>
    Unpaired,

    /// <summary>O código segue para o servidor e ainda não há resposta.</summary>
    AwaitingServer,

    /// <summary>O estabelecimento já responde; as impressoras ainda estão por confirmar.</summary>
    ConfirmingDiscovery,
    /// <summary>
    /// Set only by ConfirmDiscovery, or read from a profile that is already paired.
    /// </summary>
    Paired,
    Failed
}

public enum ActivitySource
{
    Application,
    Rallanex,
    Printer,
    Display,
    Scale
}

public enum DeviceStatus
{
    Working,
    Idle,
    Faulted,
    Unassigned,
    Unidentified
}

public enum TrayStatus
{
    Ok,
    Faulted,
    Unpaired
}
