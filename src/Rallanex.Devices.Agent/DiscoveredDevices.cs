using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.Agent;

/// <summary>
/// O que o agente enxerga agora no computador — o parque real, não o do plano.
///
/// gslug 2287 corrigiu o plano: o handshake de pareamento conectava o parque
/// inteiro do <c>pairing-plan</c> (as 5 funções) ou recusava — e o driver da Bematech/
/// Mercado (3.b) nunca seria instalado, que é exatamente como se instala driver: o
/// sistema mostra o problema e o técnico resolve. Esta é a base do que se apresenta
/// para parear (capacidade do hardware) e que vira alvo de reconciliação com o
/// cadastro do marketplace (parque da loja) — nunca pré‑condição de ativação.
///
/// Descoberta leve, em processo, por adapter: a escolha da aresta (§4.7) é do
/// marketplace depois do pareamento — o agente só reporta o que o hardware oferece.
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
