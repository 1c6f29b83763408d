/*
 * Lists the printers the Windows spooler knows about and the serial ports, each on a thread-pool
 * task. FindPrinters reads the default printer name, then calls EnumPrintersW twice: once to learn
 * the buffer size and once to fill it with level-2 records. It reads each record into PrinterInfo2
 * and derives a connection label, a default flag, a thermal guess, an error code and a
 * virtual-port flag. The tuple sort at the end puts physical printers before virtual ones, and the
 * default printer first within each group.
 */
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Rallanex.Devices.Hardware.Windows;

/// <summary>
/// Enumeração pela API de spooler do Windows: lista as impressoras do PC e as
/// portas seriais.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDeviceDiscovery : IDeviceDiscovery
{
    /// <summary>Status de papel acabado.</summary>
    private const uint PAPER_OUT = 0x0000_0010;
    /// <summary>Status de atolamento dentro do mecanismo.</summary>
    private const uint PAPER_JAM = 0x0000_0008;
    /// <summary>
    /// These bit masks are tested against PrinterInfo2.Status only in ErrorCodeFor.
    /// </summary>
    private const uint ERROR = 0x0000_0002;
    private const uint OFFLINE = 0x0000_0080;
    private const uint UNKNOWN_STATUS = 0x0000_1000;
    private const uint DOOR_OPEN = 0x0040_0000;
    private const uint USER_INTERVENTION = 0x0010_0000;

    /// <summary>Atributo de impressora marcada para trabalhar offline.</summary>
    private const uint WORK_OFFLINE = 0x0000_0400;
    /// <summary>Atributo de impressora de rede.</summary>
    private const uint NETWORK = 0x0000_0010;

    /// <summary>
    /// Both EnumPrinters calls pass the same flags and level, so the size from the first call fits
    /// the records the second call writes.
    /// </summary>
    private const uint FlagLocal = 0x0000_0002;
    private const uint FlagConnections = 0x0000_0004;
    private const uint Level = 2;

    /// <summary>
    /// The field order and types must match the level-2 record exactly, because records are read at
    /// a fixed stride of Marshal.SizeOf; a moved or missing field shifts every record after the
    /// first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? ServerName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? PrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ShareName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? PortName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? DriverName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Comment;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Location;
        /// <summary>
        /// DevMode and SecurityDescriptor are never read; they are kept as pointers so the offsets
        /// of the later fields stay right.
        /// </summary>
        public nint DevMode;
        [MarshalAs(UnmanagedType.LPWStr)] public string? SepFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? PrintProcessor;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Datatype;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Parameters;
        public nint SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePagesPerMinute;
    }

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, nint printers, uint bufferSize, out uint needed, out uint returned);

    [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinter(string? name, ref uint length);

    /// <summary>
    /// The token only stops the task from starting; an enumeration already running is not
    /// interrupted.
    /// </summary>
    public Task<IReadOnlyList<DiscoveredPrinter>> FindPrintersAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<DiscoveredPrinter>>(FindPrinters, cancellationToken);

    /// <summary>
    /// Duplicate names that differ only in case are dropped, and the rest are sorted without regard
    /// to case.
    /// </summary>
    public Task<IReadOnlyList<DiscoveredSerialPort>> FindSerialPortsAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<DiscoveredSerialPort>>(() =>
        [
            .. SerialPort.GetPortNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static port => port, StringComparer.OrdinalIgnoreCase)
                // Nome nativo, sem descrição.
                .Select(static port => new DiscoveredSerialPort(port, null))
        ], cancellationToken);

    /// <summary>
    /// Estado físico pelo bit de status do spooler. Ordem de severidade importa:
    /// papel acabando pode vir junto com "offline", e a loja precisa ser
    /// lembrada de trocar o rolo, não de religar o cabo.
    /// </summary>
    public static string? ErrorCodeFor(uint status, uint attributes)
    {
        // The work-offline attribute is checked before any status bit, so it wins over them. For
        // example, status PAPER_OUT|OFFLINE with no attributes gives OUT_OF_PAPER, but the same
        // status with WORK_OFFLINE set gives PRINTER_OFFLINE.
        if ((attributes & WORK_OFFLINE) != 0)
        {
            return "PRINTER_OFFLINE";
        }
        if ((status & PAPER_OUT) != 0)
        {
            return "OUT_OF_PAPER";
        }
        if ((status & PAPER_JAM) != 0)
        {
            return "PAPER_JAM";
        }
        if ((status & OFFLINE) != 0)
        {
            return "PRINTER_OFFLINE";
        }
        // An unknown status is reported the same way as offline.
        if ((status & UNKNOWN_STATUS) != 0)
        {
            return "PRINTER_OFFLINE";
        }
        if ((status & DOOR_OPEN) != 0)
        {
            return "PRINTER_DOOR_OPEN";
        }
        if ((status & USER_INTERVENTION) != 0)
        {
            return "PRINTER_NEEDS_ATTENTION";
        }
        // The generic error bit is checked last, so it only shows when no specific bit is set; a
        // status of 0 returns null.
        if ((status & ERROR) != 0)
        {
            return "PRINTER_ERROR";
        }
        return null;
    }

    private static List<DiscoveredPrinter> FindPrinters()
    {
        string? defaultName = DefaultPrinterName();
        List<DiscoveredPrinter> printers = [];

        // This call passes a zero-size buffer, so it only reports the bytes needed; needed == 0 is
        // treated as no printers.
        EnumPrinters(FlagLocal | FlagConnections, null, Level, nint.Zero, 0, out uint needed, out _);
        if (needed == 0)
        {
            return printers;
        }

        // The buffer holds both the records and the strings they point to, so it has to live until
        // every PtrToStructure is done; it is freed in finally.
        nint buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            // If the fill fails, an empty list is returned with no partial results.
            if (!EnumPrinters(FlagLocal | FlagConnections, null, Level, buffer, needed, out _, out uint count))
            {
                return printers;
            }

            int size = Marshal.SizeOf<PrinterInfo2>();
            for (int i = 0; i < count; i++)
            {
                PrinterInfo2 info = Marshal.PtrToStructure<PrinterInfo2>(buffer + (i * size));
                string? name = info.PrinterName;
                // Records without a usable name are skipped, so the list can be shorter than
                // count.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // The default match ignores case, and a null defaultName never matches.
                printers.Add(new DiscoveredPrinter(
                    name,
                    ConnectionOf(info),
                    string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
                    LooksThermal(name, info.DriverName),
                    ErrorCodeFor(info.Status, info.Attributes),
                    IsVirtualPort(info.PortName)));
            }

            // Impressora de verdade primeiro, e a padrão à frente.
            printers.Sort((left, right) => (left.IsVirtual, right.IsDefault)
                .CompareTo((right.IsVirtual, left.IsDefault)));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        return printers;
    }

    /// <summary>
    /// De que jeito a impressora chega ao aparelho, lido do nome da porta.
    /// </summary>
    private static string ConnectionOf(PrinterInfo2 info)
    {
        // A null port becomes empty, so the prefix checks below cannot throw and the method falls
        // through to "pelo spooler".
        string port = info.PortName ?? string.Empty;

        if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
        {
            return "USB pelo spooler";
        }
        // COM and LPT keep the port name, for example "COM3" gives "COM3 pelo spooler".
        if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
        {
            return port + " pelo spooler";
        }
        // The network attribute counts even without an IP_ or WSD prefix, but it is tested after
        // USB/COM/LPT, so a USB-prefixed port still reports USB.
        if (port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("WSD", StringComparison.OrdinalIgnoreCase)
            || (info.Attributes & NETWORK) != 0)
        {
            return "rede";
        }
        if (IsVirtualPort(port))
        {
            return "virtual";
        }
        return string.IsNullOrWhiteSpace(port) ? "pelo spooler" : port;
    }

    /// <summary>Porta que não é impressora de verdade — PORTPROMPT:, NUL:, FILE: e afins.</summary>
    public static bool IsVirtualPort(string? port)
    {
        // An empty or missing port is not treated as virtual.
        if (string.IsNullOrWhiteSpace(port))
        {
            return false;
        }
        // Matching is by prefix, so "NUL" also covers "NUL:".
        string[] virtuals = ["PORTPROMPT", "NUL", "FILE:", "SHRFAX", "XPSPort", "ONENOTE"];
        return virtuals.Any(candidate => port.StartsWith(candidate, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Chute a partir do nome ou do driver. "POS", "80mm" e similares.
    /// </summary>
    private static bool LooksThermal(string name, string? driver)
    {
        string[] hints = ["POS", "80MM", "80 MM", "THERMAL", "TÉRMICA", "TERMICA", "RECEIPT", "TM-", "SRP-", "RP80", "XP-"];
        // Name and driver are joined with a space and upper-cased with the invariant culture,
        // which lets the all-uppercase hints match with an ordinal Contains. For example, "Caixa
        // pos-80" becomes "CAIXA POS-80 " and matches "POS".
        string haystack = $"{name} {driver}".ToUpperInvariant();
        return hints.Any(hint => haystack.Contains(hint, StringComparison.Ordinal));
    }

    private static string? DefaultPrinterName()
    {
        // The first call passes no buffer and only returns the required length in characters; 0
        // means there is no default printer.
        uint length = 0;
        GetDefaultPrinter(null, ref length);
        if (length == 0)
        {
            return null;
        }

        string buffer = new('\0', (int)length);
        // Trailing null characters are trimmed so the name compares equal to PrinterName.
        return GetDefaultPrinter(buffer, ref length) ? buffer.TrimEnd('\0') : null;
    }
}
