/*
 * Calls AgentRuntime directly over FakeDevices. The Failed event collects the messages of the
 * failures it raises, and the Activity event collects log entries.
 */
using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.Agent.Tests;

public class AgentRuntimeTests
{
    private readonly FakeDevices devices = new();
    private readonly List<string> failures = [];

    private AgentRuntime Runtime(AgentProfile profile)
    {
        var runtime = devices.Runtime(profile);
        runtime.Failed += (_, shown) => failures.Add(shown);
        return runtime;
    }

    [Fact]
    public async Task Prints_go_to_the_printer_of_their_function()
    {
        var runtime = Runtime(new AgentProfile { TillRollPrinter = "EPSON", A4Printer = "HP" });

        // The trace shows that 50 copies are recorded as 10. The second call shows that 0 copies
        // becomes 1 and that an unknown function goes to the A4 printer.
        Assert.True((await runtime.PrintAsync("TillRoll", [1, 2, 3], 50, null)).Ok);
        Assert.True((await runtime.PrintAsync("qualquer", [1], 0, null)).Ok);

        Assert.Equal(["print EPSON TillRoll 10 3", "print HP A4 1 1"], devices.Done);
        Assert.Empty(failures);
    }

    [Fact]
    public async Task Missing_devices_give_their_failure_codes()
    {
        // With the drawer not tied to the till-roll printer, the drawer has no device.
        var runtime = Runtime(new AgentProfile { TillRollPrinter = "EPSON", DrawerOpensByTillRollPrinter = false });

        Assert.Equal("PRINTER_NOT_FOUND", (await runtime.PrintAsync("a4", [1], 1, null)).Error);
        Assert.Equal("PRINTER_NOT_FOUND", (await runtime.OpenDrawerAsync()).Error);
        Assert.Equal("SCALE_NOT_FOUND", (await runtime.ReadWeightAsync()).Error);
        Assert.Equal("DISPLAY_NOT_FOUND", (await runtime.ShowOnDisplayAsync("a", "b")).Error);
        Assert.Empty(await runtime.ListenToScaleAsync(TimeSpan.Zero));
        // Four commands fail, but Failed fires only three times.
        Assert.Equal(3, failures.Count);
        Assert.Empty(devices.Done);
        Assert.Equal(new Protocol.AgentCapabilities(true, 80, false, false, false, false), runtime.Capabilities());
    }

    [Fact]
    public async Task A_refused_print_and_a_silent_scale_are_reported()
    {
        // The printer's refusal code is passed through as the command's error.
        devices.PrintAnswer = PrintResult.Failed("OUT_OF_PAPER");
        var runtime = Runtime(new AgentProfile { TillRollPrinter = "EPSON", ScalePort = "COM3" });
        var log = new List<AgentActivity>();
        runtime.Activity += (_, activity) => log.Add(activity);

        Assert.Equal("OUT_OF_PAPER", (await runtime.PrintAsync("tillroll", [1], 1, null)).Error);
        // A scale port is set but Reading is null, so the read times out.
        Assert.Equal("SCALE_TIMEOUT", (await runtime.ReadWeightAsync()).Error);

        devices.Reading = new ScaleReading(1.25m, false, DateTime.UtcNow);
        // A reading that is not yet stable still succeeds, with the stable flag false.
        Assert.Equal(new Protocol.WeightResponse(true, 1.25m, false), await runtime.ReadWeightAsync());

        Assert.Equal(2, failures.Count);
        // The dots are swapped for commas so the check holds whichever culture formatted 1.250.
        Assert.Equal(["talão recusado · OUT_OF_PAPER", "a balança não respondeu", "peso 1,250 kg · ainda a oscilar"],
            log.Select(activity => activity.Message.Replace('.', ',')));
    }

    [Fact]
    public void The_test_page_is_a_pdf_a_reader_opens()
    {
        var pdf = TestPage.TillRoll("Caixa 1", "Empresa · Loja", "PC-01", "EPSON", "1.0.0");
        var a4 = TestPage.A4(null, "Empresa · Loja", "PC-01", "HP", "1.0.0");

        // Sizes are in PDF points. A4 is 595 by 842.
        Assert.Equal(1, PDFtoImage.Conversion.GetPageCount(pdf));
        Assert.Equal((226, 380), ((int)PDFtoImage.Conversion.GetPageSize(pdf, 0).Width, (int)PDFtoImage.Conversion.GetPageSize(pdf, 0).Height));
        Assert.Equal((595, 842), ((int)PDFtoImage.Conversion.GetPageSize(a4, 0).Width, (int)PDFtoImage.Conversion.GetPageSize(a4, 0).Height));
        // O texto desenha-se: há tinta na página.
        using var image = PDFtoImage.Conversion.ToImage(pdf, 0);
        // A red value below 128 means dark pixels were drawn.
        Assert.Contains(image.Pixels, pixel => pixel.Red < 128);
    }
}
