using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.Agent;

/// <param name="DeviceName">O nome do aparelho — a impressora do spooler, ou o que está na
/// porta série; nulo quando nada foi encontrado nem escolhido, e a UI segue mostrando só a
/// função.</param>
/// <param name="ErrorCode">Código legível pelo técnico (ex.: <c>OUT_OF_PAPER</c>,
/// <c>PORT_MISSING</c>). Null quando não há queixa do aparelho.</param>
public sealed record DeviceCard(
    DeviceFunction Function,
    string? DeviceName,
    string Connection,
    DeviceStatus Status,
    string Note,
    string? ErrorCode = null);
