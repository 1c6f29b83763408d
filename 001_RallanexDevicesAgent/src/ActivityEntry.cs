namespace Rallanex.Devices.Agent;

/// <summary>De onde veio a atividade, para a UI mostrar e na auditoria.</summary>
public enum ActivitySource
{
    /// <summary>Início, parada e demais eventos do próprio agente.</summary>
    Agent,
    /// <summary>O que o marketplace mandou — comando e envelope Printable.</summary>
    Marketplace,
    /// <summary>O dispositivo confirmou ou errou a execução.</summary>
    Device
}

/// <summary>Uma linha do log de atividade — o que entrou, o que disparou e o que voltou
/// (01-agent.md §1.4), rendido na UI do técnico (§1.1).</summary>
public sealed record ActivityEntry(
    DateTime AtLocal,
    ActivitySource Source,
    string Message,
    bool IsError = false);
