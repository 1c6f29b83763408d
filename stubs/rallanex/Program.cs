// Faz as vezes do servidor Rallanex: responde às duas chamadas do RallanexClient
// (src/Rallanex.Devices.Agent), POST api/v1/public/pairing e POST api/v1/devices/heartbeat, em JSON
// camelCase. Estado só em memória: ao reiniciar esquece todas as máquinas.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

const string Usage = "uso: RallanexStandIn --port PORTA --code \"CÓDIGO=Terminal|Estabelecimento|Empresa\" [--code ...]";
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
var lifetime = TimeSpan.FromMinutes(5);

int port = 0;
var codes = new Dictionary<string, IssuedCode>();
// O mesmo trio terminal|estabelecimento|empresa em dois códigos é o mesmo terminal: é assim que
// o PAIR-409 se alcança, com o segundo código pedido de outra máquina.
var terminals = new Dictionary<string, Terminal>();
var tokens = new Dictionary<string, Terminal>();

for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port" && int.TryParse(args[i + 1], out int p))
    {
        port = p;
    }
    else if (args[i] == "--code" && args[i + 1].Split('=', 2) is [var code, var key] && key.Split('|') is [var name, var establishment, var company])
    {
        if (!terminals.TryGetValue(key, out var terminal))
        {
            terminal = new Terminal(Guid.NewGuid(), $"T{terminals.Count + 1:000}", name, establishment, company);
            terminals[key] = terminal;
        }
        codes[code] = new IssuedCode(terminal, DateTime.UtcNow);
    }
    else
    {
        Console.Error.WriteLine(Usage);
        return 2;
    }
}
if (port == 0 || codes.Count == 0)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Rallanex (stand-in) à escuta em http://127.0.0.1:{port}");
foreach (var (code, issued) in codes)
{
    Console.WriteLine($"  código {code} -> {issued.Terminal.Code} {issued.Terminal.Name} · {issued.Terminal.Establishment} · {issued.Terminal.Company} (válido {lifetime.TotalMinutes:0} min)");
}

// Um pedido de cada vez: o estado não precisa de trinco.
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var route = $"{request.HttpMethod} {request.Url!.AbsolutePath}";
    (int status, object? body, string detail) answer;
    try
    {
        answer = route switch
        {
            "POST /api/v1/public/pairing" => Claim(JsonSerializer.Deserialize<ClaimBody>(request.InputStream, json)),
            "POST /api/v1/devices/heartbeat" => Heartbeat(request.Headers["X-Device-Token"], JsonSerializer.Deserialize<HeartbeatBody>(request.InputStream, json)),
            _ => (404, null, "rota desconhecida"),
        };
    }
    catch (JsonException)
    {
        answer = (400, new Refusal("HTTP-400", "O corpo do pedido não é JSON válido."), "corpo inválido");
    }

    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {route} {answer.detail} -> {answer.status}");
    context.Response.StatusCode = answer.status;
    if (answer.body is not null)
    {
        context.Response.ContentType = "application/json; charset=utf-8";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(answer.body, answer.body.GetType(), json);
        await context.Response.OutputStream.WriteAsync(bytes);
    }
    context.Response.Close();
}

(int, object?, string) Claim(ClaimBody? claim)
{
    var detail = $"código {claim?.Code} máquina {claim?.MachineName}";
    if (claim?.Code is null || !codes.TryGetValue(claim.Code, out var issued))
    {
        return (404, new Refusal("PAIR-404", "Código desconhecido."), detail);
    }
    if (issued.Used || DateTime.UtcNow - issued.IssuedAt > lifetime)
    {
        return (410, new Refusal("PAIR-410", "O código já foi usado ou passaram mais de cinco minutos."), detail);
    }
    var terminal = issued.Terminal;
    // Só outra máquina com um token vivo para o terminal o ocupa; a mesma máquina troca de token.
    if (terminal.Token is not null && !string.Equals(terminal.Machine, claim.MachineName, StringComparison.OrdinalIgnoreCase))
    {
        return (409, new Refusal("PAIR-409", $"O terminal já está ligado à máquina {terminal.Machine}."), detail);
    }

    if (terminal.Token is not null)
    {
        tokens.Remove(terminal.Token);
    }
    issued.Used = true;
    terminal.Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    terminal.Machine = claim.MachineName;
    tokens[terminal.Token] = terminal;
    return (200, new ClaimedPairing(terminal.Token, terminal.Id, terminal.Code, terminal.Name, terminal.Establishment, terminal.Company),
        $"{detail} · terminal {terminal.Code}");
}

(int, object?, string) Heartbeat(string? token, HeartbeatBody? beat)
{
    var functions = string.Join(" ", (beat?.Functions ?? []).Select(f => $"{f.Function}:{f.Status}"));
    if (token is null || !tokens.TryGetValue(token, out var terminal))
    {
        return (200, new HeartbeatReply(false, null, null, null), $"token desconhecido {functions}".TrimEnd());
    }
    return (200, new HeartbeatReply(true, terminal.Id, terminal.Name, terminal.Establishment), $"terminal {terminal.Code} {functions}".TrimEnd());
}

sealed class Terminal(Guid id, string code, string name, string establishment, string company)
{
    public Guid Id { get; } = id;
    public string Code { get; } = code;
    public string Name { get; } = name;
    public string Establishment { get; } = establishment;
    public string Company { get; } = company;
    public string? Token { get; set; }
    public string? Machine { get; set; }
}

sealed class IssuedCode(Terminal terminal, DateTime issuedAt)
{
    public Terminal Terminal { get; } = terminal;
    public DateTime IssuedAt { get; } = issuedAt;
    public bool Used { get; set; }
}

record ClaimBody(string? Code, string? MachineName, string? SystemDescription, string? AgentVersion);
record ReportedFunction(string? Function, string? Device, string? Connection, string? Status);
record HeartbeatBody(ReportedFunction[]? Functions, string? AgentVersion, string? SystemDescription);
record Refusal(string Code, string Message);
record ClaimedPairing(string AgentToken, Guid TerminalId, string TerminalCode, string TerminalName, string EstablishmentName, string CompanyName);
record HeartbeatReply(bool Paired, Guid? TerminalId, string? TerminalName, string? EstablishmentName);
