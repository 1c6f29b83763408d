namespace Rallanex.Devices.Agent;

/// <summary>Uma linha do log de atividade — o que entrou, o que disparou e o que voltou,
/// rendido na UI do técnico.</summary>
public sealed record ActivityEntry(
    DateTime AtLocal,
    ActivitySource Source,
    string Message,
    bool IsError = false);
