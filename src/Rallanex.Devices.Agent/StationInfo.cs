namespace Rallanex.Devices.Agent;

/// <summary>A loja pareada, como o técnico a reconhece na tela (1.1 — exibe loja/local).
/// Vem do manifesto validado, não de digitação do técnico.</summary>
public sealed record StationInfo(
    string Name,
    string CompanyName,
    string EstablishmentName,
    DateTime PairedAtUtc);
