using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Rallanex.Devices.Hardware.Windows;

/// <summary>
/// Manda bytes tal como vêm para uma fila do spooler do Windows, com o tipo de dados RAW: o
/// spooler não os traduz, chegam à impressora como foram escritos (o impulso da gaveta, por
/// exemplo).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRawPrinter : IRawPrinter
{
    /// <summary>
    /// The spooler's level-1 document record: three string pointers, in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? DocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Datatype;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint printer, nint defaults);

    /// <summary>Devolve o número do trabalho, ou 0 quando o spooler o recusa.</summary>
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint StartDocPrinter(nint printer, uint level, ref DocInfo1 document);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint printer);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint printer, byte[] bytes, uint count, out uint written);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint printer);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint printer);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint printer);

    public Task<PrintResult> SendAsync(
        string printerName,
        ReadOnlyMemory<byte> bytes,
        string jobName,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Send(printerName, bytes.ToArray(), jobName), cancellationToken);

    private static PrintResult Send(string printerName, byte[] bytes, string jobName)
    {
        // Uma fila que não abre é uma impressora que este Windows não conhece.
        if (!OpenPrinter(printerName, out nint printer, nint.Zero))
        {
            return PrintResult.Failed("PRINTER_NOT_FOUND");
        }

        try
        {
            DocInfo1 document = new() { DocName = jobName, Datatype = "RAW" };
            if (StartDocPrinter(printer, 1, ref document) == 0)
            {
                return PrintResult.Failed("PRINT_FAILED");
            }

            bool sent = false;
            if (StartPagePrinter(printer))
            {
                // Uma escrita curta também é falha: a impressora receberia um comando cortado.
                sent = WritePrinter(printer, bytes, (uint)bytes.Length, out uint written) && written == bytes.Length;
                sent &= EndPagePrinter(printer);
            }
            // O documento fecha-se sempre que abriu; o & sem curto-circuito chama EndDocPrinter
            // mesmo depois de uma falha.
            sent &= EndDocPrinter(printer);

            return sent ? PrintResult.Ok() : PrintResult.Failed("PRINT_FAILED");
        }
        finally
        {
            ClosePrinter(printer);
        }
    }
}
