namespace Rallanex.Devices.Agent;

/// <summary>O pareamento do agente — imutável, como todo o snapshot (a UI só lê).</summary>
/// <param name="EnteredCode">O código de 6 dígitos digitado, só em memória: nunca persiste.</param>
/// <param name="FailureCode">O código da última recusa: o do Rallanex (<c>PAIR-404</c>,
/// <c>PAIR-409</c>, <c>PAIR-410</c>, ...) ou <c>NET-000</c> quando não se chegou ao servidor.</param>
public sealed record PairingState(
    PairingStage Stage,
    string? EnteredCode = null,
    string? FailureCode = null);
