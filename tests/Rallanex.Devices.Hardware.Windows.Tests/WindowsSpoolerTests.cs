/*
 * Tests for Windows printer discovery, raw printing and document printing, run against a winspool
 * stub whose printer list and spool directory come from two native environment variables. The
 * constructor writes one name|port|driver|status|attributes|default row per printer and points the
 * spool at a fresh directory. xUnit builds a new instance for every test, so each test starts from
 * these settings even after another test redirects the spool.
 */
using System.Runtime.InteropServices;
using Rallanex.Devices.Agent;

// As classes são só do Windows, mas aqui correm sobre o substituto do winspool.drv.
#pragma warning disable CA1416

namespace Rallanex.Devices.Hardware.Windows.Tests;

/// <summary>
/// Corre sobre o substituto de stubs/winspool, que lê as impressoras e escreve os trabalhos onde as
/// variáveis de ambiente dizem; estas são do processo, por isso os testes não correm em paralelo.
/// </summary>
[Collection("winspool")]
public class WindowsSpoolerTests
{
    private readonly string spool = Directory.CreateTempSubdirectory("spool").FullName;

    public WindowsSpoolerTests()
    {
        var printers = Path.GetTempFileName();
        File.WriteAllLines(printers,
        [
            "Microsoft Print to PDF|PORTPROMPT:|Microsoft Print To PDF|0|0|0",
            "|USB002|Sem nome|0|0|0",
            "Caixa|USB001|EPSON TM-T20 ReceiptE4|0x90|0|0",
            "POS-80|COM3|Generic / Text Only|0|0x400|0",
            @"Escritório|\\servidor\hp|HP Universal|0x400000|0x10|0",
            "HP LaserJet|IP_127.0.0.1|HP Universal|0|0|1",
            "Genérica||Generic|0x2|0|0",
        ]);
        // O substituto lê o ambiente nativo, que Environment.SetEnvironmentVariable não muda.
        setenv("WINSPOOL_PRINTERS", printers, 1);
        setenv("WINSPOOL_SPOOL", spool, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public async Task Discovery_reads_the_spooler_with_the_default_first_and_virtual_printers_last()
    {
        var found = await new WindowsDeviceDiscovery().FindPrintersAsync();

        DiscoveredPrinter[] expected =
        [
            new("HP LaserJet", "rede", true, false),
            new("Caixa", "USB pelo spooler", false, true, "OUT_OF_PAPER"),
            new("POS-80", "COM3 pelo spooler", false, true, "PRINTER_OFFLINE"),
            new("Escritório", "rede", false, false, "PRINTER_DOOR_OPEN"),
            new("Genérica", "pelo spooler", false, false, "PRINTER_ERROR"),
            new("Microsoft Print to PDF", "virtual", false, false, IsVirtual: true),
        ];
        // Comparison is element by element, so order matters: the default printer (last field 1)
        // comes first, the virtual PORTPROMPT: one comes last, the rest follow file order, and the
        // unnamed USB002 row is absent.
        Assert.Equal(expected, found);
    }

    [Fact]
    public async Task The_drawer_kick_reaches_the_spool_as_five_raw_bytes()
    {
        // Unused throws on every member, so the drawer kick must touch only the raw printer.
        var unused = new Unused();
        var runtime = new AgentRuntime(new AgentProfile { TillRollPrinter = "Caixa" }, unused, new WindowsRawPrinter(), unused, unused);

        Assert.True((await runtime.OpenDrawerAsync()).Ok);

        // Exactly one job file must appear, and it must hold the kick bytes unchanged.
        var job = Assert.Single(Directory.GetFiles(spool));
        Assert.Equal(DrawerCommand.Kick.ToArray(), File.ReadAllBytes(job));
    }

    [Theory]
    [InlineData("Fantasma", false, "PRINTER_NOT_FOUND")]
    [InlineData("Caixa", true, "PRINT_FAILED")]
    public async Task A_job_that_does_not_reach_the_spool_says_why(string printer, bool spoolIsAFile, string code)
    {
        // A spool path that is a file rather than a directory lets the printer be found but the
        // job not be written, giving PRINT_FAILED instead of PRINTER_NOT_FOUND.
        if (spoolIsAFile)
        {
            setenv("WINSPOOL_SPOOL", Path.GetTempFileName(), 1);
        }

        var result = await new WindowsRawPrinter().SendAsync(printer, DrawerCommand.Kick, "teste");

        Assert.Equal(PrintResult.Failed(code), result);
    }

    // O PrintDocument corre sobre o libgdiplus e o CUPS, sem nenhuma fila: o desenho chega ao fim e
    // só a impressora falta.
    [Theory]
    [InlineData(false, "Caixa", "BAD_DOCUMENT")]
    [InlineData(true, "Fantasma", "PRINTER_NOT_FOUND")]
    public async Task A_document_that_cannot_be_printed_says_why(bool isPdf, string printer, string code)
    {
        // The Fantasma case uses a real PDF so that only the missing printer can fail it; the
        // Caixa printer exists but gets bytes that are not a PDF.
        byte[] content = isPdf ? TestPage.A4(null, "Empresa · Loja", "PC-01", printer, "1.0.0") : "não é um PDF"u8.ToArray();
        var job = new PrintJob(printer, DeviceFunction.A4, PrintFormat.Pdf, content, 1, "teste");

        Assert.Equal(PrintResult.Failed(code), await new WindowsDocumentPrinter().PrintAsync(job));
    }

    /// <summary>
    /// Rows that combine values show the ranking: 0x100002 contains 0x2, which alone gives
    /// PRINTER_ERROR, yet yields PRINTER_NEEDS_ATTENTION, and 0x401000 contains the door-open value
    /// 0x400000 yet yields PRINTER_OFFLINE. The attribute 0x10 on its own gives null.
    /// </summary>
    [Theory]
    [InlineData(0x90u, 0u, "OUT_OF_PAPER")]
    [InlineData(0x18u, 0u, "OUT_OF_PAPER")]
    [InlineData(0x88u, 0u, "PAPER_JAM")]
    [InlineData(0x10u, 0x400u, "PRINTER_OFFLINE")]
    [InlineData(0x401000u, 0u, "PRINTER_OFFLINE")]
    [InlineData(0x500000u, 0u, "PRINTER_DOOR_OPEN")]
    [InlineData(0x100002u, 0u, "PRINTER_NEEDS_ATTENTION")]
    [InlineData(0x2u, 0u, "PRINTER_ERROR")]
    [InlineData(0u, 0x10u, null)]
    public void Error_codes_follow_the_order_of_severity(uint status, uint attributes, string? code) =>
        Assert.Equal(code, WindowsDeviceDiscovery.ErrorCodeFor(status, attributes));

    /// <summary>
    /// PORTPROMPT: and nul: count as virtual, while a real port name or a null port does not.
    /// </summary>
    [Theory]
    [InlineData("PORTPROMPT:", true)]
    [InlineData("nul:", true)]
    [InlineData("USB001", false)]
    [InlineData(null, false)]
    public void Virtual_ports_are_known_by_their_name(string? port, bool isVirtual) =>
        Assert.Equal(isVirtual, WindowsDeviceDiscovery.IsVirtualPort(port));

    /// <summary>
    /// One object stands in for the document printer, scale and display arguments of AgentRuntime.
    /// </summary>
    private sealed class Unused : IDocumentPrinter, IScale, ICustomerDisplay
    {
        public Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ScaleReading?> ReadAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<string>> ListenAsync(TimeSpan duration, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task ShowAsync(string firstLine, string secondLine, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
