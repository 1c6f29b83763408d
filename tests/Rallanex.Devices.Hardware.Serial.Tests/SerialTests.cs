/*
 * Tests for the serial scale and customer display over a socat pseudo-terminal pair: the program
 * opens App by path while the test plays the device on the other end, reading requests with Take
 * and answering through Device.Write. Disposing the pair closes the device, stops socat and
 * removes the link directory.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;

namespace Rallanex.Devices.Hardware.Serial.Tests;

/// <summary>Um par de pseudo-terminais (socat): o programa abre App, o teste faz de aparelho no outro lado.</summary>
public sealed class PtyPair : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("serial-").FullName;
    private readonly Process socat;

    public PtyPair()
    {
        string device = Path.Combine(dir, "device");
        // raw and echo=0 pass bytes through unchanged and stop them being echoed back, so Take
        // sees only what the program wrote.
        socat = Process.Start("socat", [$"PTY,link={App},raw,echo=0", $"PTY,link={device},raw,echo=0"]);
        SpinWait.SpinUntil(() => File.Exists(App) && File.Exists(device), 5000);
        Device = new SerialPort(device) { ReadTimeout = 3000 };
        Device.Open();
    }

    public string App => Path.Combine(dir, "app");

    public SerialPort Device { get; }

    public string Take(int count)
    {
        byte[] bytes = new byte[count];
        // Read may return fewer bytes than asked, so the loop repeats until count bytes arrive;
        // each Read throws after the 3 s ReadTimeout if nothing comes.
        for (int read = 0; read < count;)
        {
            read += Device.Read(bytes, read, count - read);
        }
        return Encoding.Latin1.GetString(bytes);
    }

    public void Dispose()
    {
        Device.Dispose();
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(dir, true);
    }
}

public sealed class SerialScaleTests
{
    [Theory]
    [InlineData("Kern", "SI\r\n", "S S      1.234 kg\r\n", 1.234, true)]
    [InlineData("Mettler Toledo", "SI\r\n", "S I\r\nS D     -0.250 kg\r\n", -0.25, false)]
    [InlineData("Dibal", "\u0005", "\u0002S01.500\u0003", 1.5, true)]
    [InlineData("Epelsa", "\u0005", "\u0002U00.750\u0003", 0.75, false)]
    [InlineData("Outra ou não sei", "W\r\n", "ST,GS,+0002.000kg\r\n", 2.0, true)]
    [InlineData("Outra ou não sei", "W\r\n", "US,GS,+0002,500kg\r\n", 2.5, false)]
    public async Task EachBrandAsksItsWayAndReadsWeightAndStability(
        string brand, string request, string reply, double kilograms, bool stable)
    {
        using PtyPair pty = new();
        SerialScale scale = new(() => new SerialScaleSettings(pty.App, 9600, brand));

        // The read is started before the request is taken, because the scale writes its request
        // and then waits for the reply written below.
        Task<ScaleReading?> reading = scale.ReadAsync();
        Assert.Equal(request, pty.Take(request.Length));
        pty.Device.Write(reply);

        ScaleReading? answer = await reading;
        // InlineData cannot hold decimals, so the expected weight is cast; e.g. the row with
        // "+0002,500kg" must give 2.5 and an unstable reading.
        Assert.Equal((decimal)kilograms, answer?.Kilograms);
        Assert.Equal(stable, answer?.IsStable);
    }

    [Fact]
    public async Task SilenceIsNoReadingAndNoLines()
    {
        using PtyPair pty = new();
        SerialScale scale = new(() => new SerialScaleSettings(pty.App, 9600, "Kern"));

        Assert.Null(await scale.ReadAsync());
        Assert.Empty(await scale.ListenAsync(TimeSpan.FromMilliseconds(500)));

        // Uma porta que já não existe (o cabo saiu) é uma balança calada, não uma excepção.
        SerialScale unplugged = new(() => new SerialScaleSettings(pty.App + "-sem-cabo", 9600, "Kern"));
        Assert.Null(await unplugged.ReadAsync());
        Assert.Empty(await unplugged.ListenAsync(TimeSpan.FromMilliseconds(100)));
    }

    [Fact]
    public async Task ListeningReturnsEveryLineHeard()
    {
        using PtyPair pty = new();
        SerialScale scale = new(() => new SerialScaleSettings(pty.App, 9600, "Dibal"));

        Task<IReadOnlyList<string>> heard = scale.ListenAsync(TimeSpan.FromSeconds(1));
        pty.Device.Write("ST,GS,+0001.000kg\r\n\u0002S01.000\u0003");

        // Both the CRLF-ended line and the STX/ETX-framed message count as lines, and each is
        // returned without its terminator or framing.
        Assert.Equal(["ST,GS,+0001.000kg", "S01.000"], await heard);
    }
}

public sealed class CustomerDisplayTests
{
    [Fact]
    public async Task ShowWritesBothLinesInTheDefaultProtocol()
    {
        using PtyPair pty = new();
        SerialCustomerDisplay display = new(() => new SerialDisplaySettings(pty.App, 9600, null, 4));

        await display.ShowAsync("Café", "ok");

        // With four columns, "Café" fills its line and "ok" is padded to "ok  ", giving two 8-byte
        // lines and 16 bytes in all.
        Assert.Equal("\u001bQACaf\u0082\r\u001bQBok  \r", pty.Take(16));
    }

    /// <summary>
    /// With 5 columns, "Um texto longo" is cut to "Um te" and "ok" is padded to "ok   " in both
    /// protocols; only the framing bytes around them differ.
    /// </summary>
    [Theory]
    [InlineData("CD5220", "\u001bQAUm te\r\u001bQBok   \r")]
    [InlineData("ESC/POS", "\u001b@\u001f$\u0001\u0001Um te\u001f$\u0001\u0002ok   ")]
    public void EachProtocolCutsOrPadsToColumns(string protocol, string expected)
        => Assert.Equal(expected, Encoding.Latin1.GetString(DisplayProtocols.TwoLines(protocol, "Um texto longo", "ok", 5)));
}
