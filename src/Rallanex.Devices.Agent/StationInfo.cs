namespace Rallanex.Devices.Agent;

/// <summary>A loja pareada, como o técnico a reconhece na tela (exibe loja/local).
/// Vem da resposta do servidor, não de digitação do técnico.</summary>
public sealed record StationInfo(
    string Name,
    string CompanyName,
    string EstablishmentName,
    DateTime PairedAtUtc);
