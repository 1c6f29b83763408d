using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.Agent;

/// <summary>Saúde de um adapter — possível de verificar na bancada sob a política deste
/// plano (01-implementation-plan.md, meta 17), não do adapter concreto que a realiza.</summary>
public enum DeviceStatus
{
    /// <summary>O adapter concreto passou na validação dentro do deadline.</summary>
    Ready,

    /// <summary>Stub da matriz declarada — a função conecta, mas a aquisição ainda não
    /// existe (ElginI9Discovery omitido, plano 4.a). O técnico vê o estado real, não
    /// "verde" falso.</summary>
    BetaStub,

    /// <summary>Adapter da matriz ainda não construído neste executor (ex.: paridade
    /// dos 8 adapters, progresso versão‑visível na bancada).</summary>
    NotImplemented,

    /// <summary>A função não está no manifesto desta Station (01-agent.md §II: "só o que
    /// a loja declarou — o resto fica desabilitado, visivelmente, não escondido").</summary>
    NotDeclared,

    /// <summary>Provider declarado na matriz, mas o driver não está instalado no host.
    /// Estado visível e reparável (plano gslug 2287, passos 1.a/1.b) — não escondido da
    /// UI como "NotImplemented" (drift do marketplace) ou "Faulted" (falha de hardware).
    /// ErrorCode = ODP-ELGI-FW-NOT-FOUND: pasta Elgin I9 ausente, SDK acessível.</summary>
    DriverNotInstalled,

    /// <summary>Adapter tentado e a validação falhou dentro do deadline.</summary>
    Faulted
}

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
