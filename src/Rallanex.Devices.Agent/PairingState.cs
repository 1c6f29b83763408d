namespace Rallanex.Devices.Agent;

/// <summary>O pareamento do agente — imutável, como todo o snapshot (a UI só lê).</summary>
/// <param name="EnteredCode">O código de 8 dígitos digitado, em memória até o handshake
/// que o consome (08-device-pairing.mermaid §2c → §4 — nunca persiste, nunca vai a log).</param>
/// <param name="FailureCode">O Code do último envelope recusado: <c>invalid_pairing_payload</c>
/// (manifesto inválido — 2c.1) ou <c>pairing_validation_failed</c> (payload recusado — §4b;
/// 08-device-pairing.mermaid).</param>
public sealed record PairingState(
    PairingStage Stage,
    string? EnteredCode = null,
    string? FailureCode = null);
