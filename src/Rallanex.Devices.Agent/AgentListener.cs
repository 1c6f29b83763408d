/*
 * Serves the local HTTP API that a till page in a browser on another origin calls. StartAsync
 * starts an accept loop, and the loop hands each request to its own task. That task answers CORS
 * preflights, matches a "METHOD path" string to a runtime call and writes a JSON reply. POST
 * /session issues a random token kept in a locked in-memory set. Print, drawer, weight and display
 * need that token in the session header. DisposeAsync closes the listener, which ends the loop,
 * and then awaits it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Rallanex.Devices.Protocol;

namespace Rallanex.Devices.Agent;

/// <summary>
/// A API local que a caixa (uma página no browser desta máquina) chama em
/// <see cref="AgentProtocol.BaseAddress"/>. Cada comando passa ao <see cref="AgentRuntime"/>,
/// que faz o registo e os avisos de falha.
/// </summary>
public sealed class AgentListener : IAsyncDisposable
{
    /// <summary>
    /// Carries the token from OpenSession. It is also listed in the preflight's allowed headers, so
    /// the browser lets the page send it.
    /// </summary>
    private const string SessionHeader = "X-Agent-Session";

    /// <summary>Um corpo a que falta um campo obrigatório não se lê: é um 400, como o JSON partido.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    private readonly AgentRuntime runtime;
    private readonly HttpListener http = new();
    /// <summary>
    /// Holds every token issued by OpenSession for the lifetime of this listener. Nothing here
    /// removes one, so an earlier token stays valid after a newer one is issued.
    /// </summary>
    private readonly HashSet<string> sessions = [];
    /// <summary>
    /// Requests run at the same time on thread-pool tasks, so every read and write of sessions goes
    /// through this lock.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Stays null until StartAsync, so disposing a listener that never started only closes it.
    /// </summary>
    private Task? accepting;

    public AgentListener(AgentRuntime runtime)
    {
        this.runtime = runtime;
        // HttpListener only accepts prefixes that end in a slash.
        http.Prefixes.Add(AgentProtocol.BaseAddress + "/");
    }

    public Task StartAsync()
    {
        http.Start();
        // The loop runs in the background, so StartAsync returns a completed task once the
        // listener is bound.
        accepting = AcceptAsync();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // Closing makes the pending GetContextAsync throw. The loop's filter catches that, so
        // awaiting accepting finishes instead of hanging. Requests already handed to Task.Run are
        // not awaited.
        http.Close();
        if (accepting is not null)
        {
            await accepting;
        }
    }

    private async Task AcceptAsync()
    {
        while (http.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await http.GetContextAsync();
            }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            // Cada pedido corre à parte: uma balança lenta não atrasa o /hello.
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;

        // A caixa é uma página noutra origem: cada resposta diz que essa origem pode lê-la.
        if (request.Headers["Origin"] is { } origin)
        {
            // Added before the try, so errors and preflights carry it too. Without it the browser
            // hides the reply from the page. Vary tells caches that the reply depends on the
            // caller's origin.
            response.AddHeader("Access-Control-Allow-Origin", origin);
            response.AddHeader("Vary", "Origin");
        }

        try
        {
            if (request.HttpMethod == "OPTIONS")
            {
                // This is the browser's preflight before a JSON POST or a custom header. It gets a
                // 204 with no body, and finally still closes the response. The private-network
                // header lets a page reach this local address.
                response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                response.AddHeader("Access-Control-Allow-Headers", $"Content-Type, {SessionHeader}");
                response.AddHeader("Access-Control-Allow-Private-Network", "true");
                response.StatusCode = (int)HttpStatusCode.NoContent;
                return;
            }

            // Trailing slashes are trimmed and the query is left out, so "POST /print/?x=1"
            // becomes "POST /print". A null Url gives "GET ", which falls to 404.
            var route = $"{request.HttpMethod} {request.Url?.AbsolutePath.TrimEnd('/')}";
            // The guarded arm sits above the four command arms. Without a live session, those
            // commands get 401 before their body is read. Hello and session need no session. The
            // object cast in the last arm fixes the tuple type for every arm.
            var (status, body) = route switch
            {
                "GET /hello" => (HttpStatusCode.OK, Hello(request)),
                "POST /session" => OpenSession(await ReadAsync<SessionRequest>(request)),
                "POST /print" or "POST /drawer" or "GET /weight" or "POST /display" when !HasSession(request) =>
                    (HttpStatusCode.Unauthorized, CommandResponse.Failed("NO_SESSION")),
                "POST /print" => (HttpStatusCode.OK, await PrintAsync(await ReadAsync<PrintRequest>(request))),
                "POST /drawer" => (HttpStatusCode.OK, await runtime.OpenDrawerAsync()),
                "GET /weight" => (HttpStatusCode.OK, await runtime.ReadWeightAsync()),
                "POST /display" => (HttpStatusCode.OK, await ShowAsync(await ReadAsync<DisplayRequest>(request))),
                _ => (HttpStatusCode.NotFound, (object)CommandResponse.Failed("NOT_FOUND")),
            };
            await WriteAsync(response, status, body);
        }
        catch (Exception error) when (error is JsonException or FormatException or BadRequestException)
        {
            // Covers malformed JSON, a missing required member (because of the options on Json),
            // bad base64 content and a literal null body.
            await WriteAsync(response, HttpStatusCode.BadRequest, CommandResponse.Failed("BAD_REQUEST"));
        }
        catch (Exception error)
        {
            // Only the exception's type name is recorded.
            runtime.Record(ActivitySource.Application, $"pedido local falhou · {error.GetType().Name}", isError: true);
            await WriteAsync(response, HttpStatusCode.InternalServerError, CommandResponse.Failed("AGENT_ERROR"));
        }
        finally
        {
            // Runs on every path, including the preflight's early return, so no connection is left
            // open.
            response.Close();
        }
    }

    /// <summary>
    /// Works without a session, so the page can find the agent and learn whether it is paired.
    /// Session is true only when the header holds a live token.
    /// </summary>
    private HelloResponse Hello(HttpListenerRequest request) => new(
        Protocol: 1,
        Agent: $"Pilar Dispositivos {runtime.AgentVersion}",
        MachineName: Environment.MachineName,
        Paired: runtime.Profile.IsPaired,
        StationName: runtime.Profile.StationName,
        Session: HasSession(request),
        Capabilities: runtime.Capabilities());

    /// <summary>
    /// The body must still parse even though it is not used. On a paired profile, each call adds a
    /// new token of 16 random bytes, written as 32 uppercase hex characters.
    /// </summary>
    private (HttpStatusCode, object) OpenSession(SessionRequest _)
    {
        if (!runtime.Profile.IsPaired)
        {
            return (HttpStatusCode.Forbidden, CommandResponse.Failed("NOT_PAIRED"));
        }

        var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using (gate.EnterScope())
        {
            sessions.Add(session);
        }

        // A null station name is sent as an empty string.
        return (HttpStatusCode.OK, new SessionResponse(session, Environment.MachineName, runtime.Profile.StationName ?? string.Empty));
    }

    /// <summary>
    /// Content is decoded from base64 before any device is touched. The drawer opens only when the
    /// print is Ok, OpenDrawer is true and the function is tillroll in any letter case. In that
    /// case the reply is the drawer's result. An a4 print with OpenDrawer set never opens it.
    /// </summary>
    private async Task<CommandResponse> PrintAsync(PrintRequest print)
    {
        var printed = await runtime.PrintAsync(print.Function, Convert.FromBase64String(print.Content), print.Copies, print.JobName);

        // A gaveta abre depois do talão, e só se o talão saiu.
        return printed.Ok && print.OpenDrawer && string.Equals(print.Function, "tillroll", StringComparison.OrdinalIgnoreCase)
            ? await runtime.OpenDrawerAsync()
            : printed;
    }

    private Task<CommandResponse> ShowAsync(DisplayRequest display) =>
        runtime.ShowOnDisplayAsync(display.FirstLine, display.SecondLine);

    /// <summary>
    /// A missing header gives false.
    /// </summary>
    private bool HasSession(HttpListenerRequest request)
    {
        using (gate.EnterScope())
        {
            return request.Headers[SessionHeader] is { } session && sessions.Contains(session);
        }
    }

    /// <summary>
    /// An empty body throws JsonException. A body of JSON null deserialises to null and throws
    /// BadRequestException. Both become 400.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpListenerRequest request)
    {
        return await JsonSerializer.DeserializeAsync<T>(request.InputStream, Json) ?? throw new BadRequestException();
    }

    /// <summary>
    /// Status and content type are set before the body, because headers go out with the first bytes
    /// written. The same web options make the property names camelCase.
    /// </summary>
    private static async Task WriteAsync(HttpListenerResponse response, HttpStatusCode status, object body)
    {
        response.StatusCode = (int)status;
        response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(response.OutputStream, body, body.GetType(), Json);
    }

    /// <summary>
    /// Marker type that the catch in AnswerAsync turns into a 400.
    /// </summary>
    private sealed class BadRequestException : Exception;
}
