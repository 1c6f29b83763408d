using System.Net.Http.Json;
using System.Text.Json;

namespace Rallanex.Devices.Agent;

/// <summary>The device's conversation with Rallanex — written against the published contract only.</summary>
public sealed class RallanexClient : IDisposable
{
    // Short, deliberately. On timeout the reply (or its absence) is routed like any other
    // unreachable heartbeat.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    private readonly HttpClient http;

    public RallanexClient(string baseAddress)
    {
        http = new HttpClient
        {
            BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/"),
            Timeout = Timeout
        };
    }

    /// <summary>
    /// The client owns its HttpClient; after Dispose every call fails.
    /// </summary>
    public void Dispose() => http.Dispose();

    /// <summary>
    /// Claim the code. Any Rallanex error arrives as an ordinary reply — <c>{ "code": ..., "message": ... }</c>
    /// with a non-2xx status — and is surfaced as <see cref="PairingOutcome.ErrorCode"/>, never thrown: a
    /// wrongly keyed code is the most likely thing a technician does.
    ///
    /// The transport's <c>TaskCanceledException</c> is caught deliberately. <see cref="HttpClient.Timeout"/>
    /// cancels the request; it surfaces as <c>NET-000</c> ("could not be reached"), and so does a success
    /// status whose body is not JSON, such as a proxy's page.
    /// </summary>
    public async Task<PairingOutcome> ClaimAsync(string code, string machineName, string systemDescription,
        string agentVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await http.PostAsJsonAsync("api/v1/public/pairing",
                new ClaimRequest(code, machineName, systemDescription, agentVersion), WireJson.Default.ClaimRequest, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var pairing = await response.Content.ReadFromJsonAsync<ClaimedPairing>(WireJson.Default.ClaimedPairing, cancellationToken);
                // A success status with a JSON null body still ends as a refusal, so Accepted
                // never carries a null pairing.
                return pairing is null ? PairingOutcome.Refused("PAIR-500") : PairingOutcome.Accepted(pairing);
            }

            Refusal? refusal;
            try
            {
                // Only JsonException is swallowed here; a network failure or timeout while reading
                // the body still reaches the outer catch and becomes NET-000.
                refusal = await response.Content.ReadFromJsonAsync<Refusal>(WireJson.Default.Refusal, cancellationToken);
            }
            catch (JsonException)
            {
                refusal = null;
            }
            // A reply body that is empty, not JSON or lacks a code falls back to the status, e.g.
            // a bare 502 becomes "HTTP-502", so the caller always gets a non-null error code.
            return PairingOutcome.Refused(refusal?.Code ?? $"HTTP-{(int)response.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return PairingOutcome.Refused("NET-000");
        }
    }

    /// <summary>
    /// One heartbeat. Posted as an <em>explicit</em> request because the <c>X-Device-Token</c>
    /// header is part of the published contract.
    /// </summary>
    public async Task<HeartbeatOutcome> HeartbeatAsync(string agentToken, ReportedFunction[] functions,
        string agentVersion, string systemDescription, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/devices/heartbeat")
            {
                Content = JsonContent.Create(new HeartbeatRequest(functions, agentVersion, systemDescription), WireJson.Default.HeartbeatRequest)
            };
            // The token goes on this request alone, not on the shared client's default headers, so
            // a claim never carries it.
            request.Headers.Add("X-Device-Token", agentToken);

            // The response is not disposed here, so its connection is released only once the
            // content is read or collected.
            var response = await http.SendAsync(request, cancellationToken);

            // Anything but a success status means "not now": a 4xx from a misrouted request and a 5xx from
            // Rallanex are the same to us — an answer that does not arrive.
            if (!response.IsSuccessStatusCode)
            {
                return HeartbeatOutcome.Unreachable;
            }

            var reply = await response.Content.ReadFromJsonAsync<HeartbeatReply>(WireJson.Default.HeartbeatReply, cancellationToken);
            // A missing or null reply counts as NoLongerPaired, not Unreachable: the service answered
            // with a success status, so only Paired set to true keeps the device paired.
            return reply?.Paired == true ? HeartbeatOutcome.Alive : HeartbeatOutcome.NoLongerPaired;
        }
        // Same shape as ClaimAsync: HttpClient.Timeout cancels the request, and a body that is not
        // JSON did not come from Rallanex.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return HeartbeatOutcome.Unreachable;
        }
    }
}

/// <summary>
/// What a pairing claim can conclude. A <em>value</em> rather than an exception on purpose: every
/// refusal has its own Rallanex code, and the caller decides what each one means.
/// </summary>
public sealed record PairingOutcome(bool Ok, ClaimedPairing? Pairing, string? ErrorCode)
{
    /// <summary>
    /// Ok is true only with a pairing and no error code; Refused is the reverse, so callers can
    /// branch on Ok alone.
    /// </summary>
    public static PairingOutcome Accepted(ClaimedPairing pairing) => new(true, pairing, null);

    public static PairingOutcome Refused(string errorCode) => new(false, null, errorCode);
}

/// <summary>
/// The reply to a successful claim — exactly the six published fields, nothing else.
/// </summary>
public sealed record ClaimedPairing(
    string AgentToken,
    Guid TerminalId,
    string TerminalCode,
    string TerminalName,
    string EstablishmentName,
    string CompanyName);

/// <summary>The `POST /api/v1/public/pairing` body, exactly as published.</summary>
internal sealed record ClaimRequest(string Code, string? MachineName, string SystemDescription, string? AgentVersion);

/// <summary>The heartbeat body, exactly as published.</summary>
internal sealed record HeartbeatRequest(ReportedFunction[] Functions, string? AgentVersion, string? SystemDescription);

/// <summary>Every Rallanex failure: `{ "code": "PAIR-200", "message": "..." }`.</summary>
internal sealed record Refusal(string Code, string? Message);

/// <summary>The heartbeat's answer. Only `Paired` is required — everything else is extra.</summary>
internal sealed record HeartbeatReply(bool Paired, Guid? TerminalId, string? TerminalName, string? EstablishmentName);
