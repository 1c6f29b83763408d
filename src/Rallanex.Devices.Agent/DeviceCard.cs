using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.Agent;

/// <param name="DeviceName">O nome físico do aparelho — o que o SDK da impressora devolve
/// (11.3); nulo antes da validação, e a UI segue mostrando só a função.</param>
/// <param name="ErrorCode">Chain code legível pelo técnico (ex.: <c>ODP-DRV-FW-VERSION</c>).
/// Null quando não aplicável — todo estado exceto Faulted com mismatch de firmware ou
/// driver ausente.</param>
public sealed record DeviceCard(
    DeviceFunction Function,
    string? DeviceName,
    string Connection,
    DeviceStatus Status,
    string Note,
    string? ErrorCode = null);
