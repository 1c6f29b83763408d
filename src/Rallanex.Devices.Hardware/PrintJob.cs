namespace Rallanex.Devices.Hardware;

/// <summary>The kind of document a print job carries.</summary>
public enum PrintFormat
{
    /// <summary>A whole PDF document.</summary>
    Pdf = 0,
}

/// <summary>One print request: named printer, job name, copies, and the document bytes.</summary>
public sealed record PrintJob(
    string PrinterName,
    DeviceFunction Function,
    PrintFormat Format,
    ReadOnlyMemory<byte> Content,
    int Copies,
    string JobName,
    IReadOnlyList<int>? Pages = null);

/// <summary>What came back from a print attempt.</summary>
public sealed record PrintResult(bool Succeeded, string? ErrorCode = null)
{
    /// <summary>
    /// A successful result always has a null ErrorCode.
    /// </summary>
    public static PrintResult Ok() => new(true);
    /// <summary>
    /// A failed result always has Succeeded false and carries the given code, which this method
    /// does not check.
    /// </summary>
    public static PrintResult Failed(string errorCode) => new(false, errorCode);
}
