namespace Rallanex.Devices.Agent;

/// <summary>Onde o pareamento está — a máquina de estados do 08-device-pairing.mermaid,
/// reconstruída localmente para a UI do técnico (que não pode perguntar e esperar a API
/// responder, porque está atrás da rede do local).</summary>
public enum PairingStage
{
    /// <summary>Sem credencial alguma — a tela de pareamento por código é o estado de
    /// primeira execução do 01-agent.md.</summary>
    Unpaired,

    /// <summary>Manifesto buscado, credencial emitida, handshake aceito. AgentVersion e
    /// CompanyProfile são ingestão §6 (futuro, D8) e ficam fora deste estado.</summary>
    Paired,

    /// <summary>A loja retirou a autorização (pareamento revogado). O técnico precisa
    /// parear de novo — o agente nunca se auto‑reparea.</summary>
    Revoked
}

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
