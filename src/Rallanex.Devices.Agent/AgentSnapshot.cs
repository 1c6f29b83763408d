using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.Agent;

/// <summary>
/// Estado do agente nativo — único por instalação: opera sempre para a única Station
/// daquela instalação.
///
/// IMUTÁVEL, por desenho: o motor publica um snapshot novo a cada transição e nunca
/// expõe estado mutável. Quem consome (UI, endpoints) não tem como divergir do motor.
/// </summary>
public sealed record AgentSnapshot(
    PairingState Pairing,
    StationInfo? Station,
    IReadOnlyList<DeviceCard> Devices,
    IReadOnlyList<ActivityEntry> Activity,
    string Version)
{
    /// <summary>O que o hardware atualmente conectado oferece de verdade — a base do
    /// escopo de pareamento. Monta o handshake com a capacidade real;
    /// o parque cadastrado vira alvo de reconciliação, não pré‑condição de ativação.</summary>
    public DiscoveredDevices Discovered { get; init; } = DiscoveredDevices.None;

    /// <summary>Hostname do Windows. A UI do técnico exibe a máquina por ele — em vez
    /// do serial técnico, mostra o nome que o técnico reconhece.</summary>
    public string MachineName { get; init; } = Environment.MachineName;

    /// <summary>Descrição legível do sistema operacional (ex.: "Microsoft Windows
    /// 10.0.26200"). Popula a Origem operacional no pareamento Direct.</summary>
    public string SystemDescription { get; init; } = string.Empty;

    /// <summary>Falha pendente que mantém o ícone da bandeja em erro; null quando não há.</summary>
    public string? PendingFailure { get; init; }

    /// <summary>Saúde resumida para o ícone da bandeja (ok / avaria / não pareado). Derivada —
    /// nunca armazenada, para não haver como o ícone e o estado divergirem.</summary>
    public TrayStatus Tray => Pairing.Stage is not PairingStage.Paired
        ? TrayStatus.Unpaired
        : PendingFailure is null && !Devices.Any(device => device.Status == DeviceStatus.Faulted)
            ? TrayStatus.Ok
            : TrayStatus.Faulted;

    /// <summary>O card de uma função; null se o snapshot não tem card para ela.</summary>
    public DeviceCard Device(DeviceFunction function) => Devices.FirstOrDefault(device => device.Function == function);
}
