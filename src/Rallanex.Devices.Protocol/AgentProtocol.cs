namespace Rallanex.Devices.Protocol;

/// <summary>
/// Contract between the till and the local device agent.
/// </summary>
public static class AgentProtocol
{
    /// <summary>
    /// Loopback only, so the agent is reached from the same machine; the port is fixed and must
    /// match the port the agent listens on.
    /// </summary>
    public static string BaseAddress => "http://127.0.0.1:47811";
}

/// <summary>
/// Whether the agent is paired with another station and what it serves.
/// </summary>
public sealed record HelloResponse(
    int Protocol,
    string Agent,
    string MachineName,
    bool Paired,
    string? StationName,
    bool Session,
    AgentCapabilities Capabilities);

public sealed record AgentCapabilities(
    bool TillRoll,
    int TillRollWidthMillimetres,
    bool Drawer,
    bool A4,
    bool Scale,
    bool CustomerDisplay);

public sealed record SessionRequest(string Origin);

public sealed record SessionResponse(string Session, string MachineName, string StationName);

/// <summary>
/// Copies and OpenDrawer travel with each job rather than as separate commands.
/// </summary>
public sealed record PrintRequest(
    string Function,
    string Format,
    string Content,
    int Copies,
    string? JobName,
    bool OpenDrawer);

/// <summary>
/// Error is null on success; Failed always sets Ok false with a message.
/// </summary>
public sealed record CommandResponse(bool Ok, string? Error = null)
{
    public static CommandResponse Success() => new(true);

    public static CommandResponse Failed(string error) => new(false, error);
}
