/*
 * Immutable records for a weight reply and a two-line display request.
 */
namespace Rallanex.Devices.Protocol;

/// <summary>
/// Error defaults to null when omitted.
/// </summary>
public sealed record WeightResponse(bool Ok, decimal Kilograms, bool Stable, string? Error = null);
public sealed record DisplayRequest(string FirstLine, string SecondLine);
