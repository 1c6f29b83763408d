namespace Rallanex.Devices.Agent;

/// <summary>Uma linha do log de atividade — o que entrou, o que disparou e o que voltou
/// (01-agent.md §1.4), rendido na UI do técnico (§1.1).</summary>
public sealed record ActivityEntry(
    DateTime AtLocal,
    ActivitySource Source,
    string Message,
    bool IsError = false);
