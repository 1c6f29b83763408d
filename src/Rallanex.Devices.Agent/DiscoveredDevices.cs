using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.Agent;

/// <summary>
/// O que o agente enxerga agora no computador — o parque real, não o do plano.
///
/// O pareamento não exige o parque inteiro: um driver que falta não o recusa, o sistema
/// mostra o problema e o técnico resolve. Esta é a base do que se apresenta para parear
/// (capacidade do hardware) — nunca pré‑condição de ativação.
///
/// Descoberta leve, em processo: o agente só reporta o que o hardware oferece.
/// </summary>
public sealed record DiscoveredDevices(
    IReadOnlyList<DiscoveredPrinter> Printers,
    IReadOnlyList<DiscoveredSerialPort> SerialPorts)
{
    /// <summary>
    /// A single shared empty instance, so every snapshot starts with no discovered hardware and
    /// never null. Its lists are empty arrays and cannot be added to, so code that finds hardware
    /// must build a new record.
    /// </summary>
    public static DiscoveredDevices None { get; } = new DiscoveredDevices(
        Array.Empty<DiscoveredPrinter>(), Array.Empty<DiscoveredSerialPort>());
}
