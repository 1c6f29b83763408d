using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace Rallanex.Devices.Hardware.Serial;

/// <summary>
/// Balança numa porta série. As definições lêem-se a cada chamada, para valer sempre o que o
/// perfil guarda; sem definições não há balança.
/// </summary>
/// <remarks>
/// Três famílias de pedido, pela marca:
/// Kern e Mettler Toledo falam MT-SICS (o KCP da Kern segue-o): pede-se "SI" e a resposta
/// "S S     1.234 kg" é estável, "S D     1.234 kg" ainda oscila; outra resposta não é peso.
/// Dibal e Epelsa respondem a um ENQ com STX, uma letra de estado ('S' estável, 'U' a oscilar),
/// o peso e ETX.
/// "Outra ou não sei" pede "W" e aceita o primeiro número que vier, estável excepto quando a
/// linha começa por "US" (o cabeçalho de instável de muitos indicadores: "US,GS,+0001.234kg").
/// </remarks>
public sealed partial class SerialScale(Func<SerialScaleSettings?> settings) : IScale
{
    /// <summary>Quanto se espera pela linha que responde a um pedido de peso.</summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);

    private const byte Stx = 0x02, Etx = 0x03, Enq = 0x05, Lf = 0x0A, Cr = 0x0D;

    public async Task<ScaleReading?> ReadAsync(CancellationToken cancellationToken = default)
    {
        if (settings() is not { } current)
        {
            return null;
        }

        using SerialPort? port = Open(current);
        if (port is null)
        {
            return null;
        }

        await port.BaseStream.WriteAsync(Request(current.Brand), cancellationToken);

        // Linhas que não são peso (um "S I" de ocupada, eco) não contam: espera-se pela seguinte
        // até acabar o tempo.
        ScaleReading? reading = null;
        await ReadLinesAsync(port, ReplyTimeout, line => (reading = Parse(current.Brand, line)) is not null,
            cancellationToken);
        return reading;
    }

    public async Task<IReadOnlyList<string>> ListenAsync(TimeSpan duration, CancellationToken cancellationToken = default)
    {
        if (settings() is not { } current)
        {
            return [];
        }

        using SerialPort? port = Open(current);
        List<string> lines = [];
        if (port is null)
        {
            return lines;
        }

        await ReadLinesAsync(port, duration, line =>
        {
            lines.Add(line);
            return false;
        }, cancellationToken);
        return lines;
    }

    /// <summary>O pedido de peso de cada marca.</summary>
    private static byte[] Request(string? brand) => brand switch
    {
        "Kern" or "Mettler Toledo" => "SI\r\n"u8.ToArray(),
        "Dibal" or "Epelsa" => [Enq],
        _ => "W\r\n"u8.ToArray(),
    };

    /// <summary>Uma linha de resposta em quilos e estabilidade; null quando não é peso.</summary>
    private static ScaleReading? Parse(string? brand, string line)
    {
        Match match = brand switch
        {
            "Kern" or "Mettler Toledo" => SicsReply().Match(line),
            "Dibal" or "Epelsa" => EnqReply().Match(line),
            _ => AnyNumber().Match(line),
        };
        if (!match.Success)
        {
            return null;
        }

        bool stable = match.Groups["state"].Success ? match.Groups["state"].Value == "S" : !line.StartsWith("US");
        decimal kilograms = decimal.Parse(match.Groups["weight"].Value.Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture);
        return new ScaleReading(kilograms, stable, DateTime.UtcNow);
    }

    [GeneratedRegex(@"^S\s+(?<state>[SD])\s+(?<weight>[-+]?\d+(?:[.,]\d+)?)")]
    private static partial Regex SicsReply();

    [GeneratedRegex(@"^(?<state>[SU])\s*(?<weight>[-+]?\d+(?:[.,]\d+)?)")]
    private static partial Regex EnqReply();

    [GeneratedRegex(@"(?<weight>[-+]?\d+(?:[.,]\d+)?)")]
    private static partial Regex AnyNumber();

    /// <summary>A porta aberta, ou null quando não abre (o cabo saiu): é uma balança que não responde.</summary>
    private static SerialPort? Open(SerialScaleSettings current)
    {
        SerialPort port = new(current.PortName, current.BaudRate);
        try
        {
            port.Open();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            port.Dispose();
            return null;
        }

        // O que ficou de antes na porta não responde a este pedido.
        port.DiscardInBuffer();
        return port;
    }

    /// <summary>
    /// Lê linhas (terminadas por CR, LF ou ETX, sem o STX) durante <paramref name="duration"/>,
    /// até <paramref name="take"/> dizer que chega; o resto sem terminador também conta.
    /// </summary>
    private static async Task ReadLinesAsync(SerialPort port, TimeSpan duration, Func<string, bool> take,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(duration);
        StringBuilder line = new();
        byte[] buffer = new byte[256];
        try
        {
            while (true)
            {
                int count = await port.BaseStream.ReadAsync(buffer, window.Token);
                foreach (byte value in buffer.AsSpan(0, count))
                {
                    if (value is Cr or Lf or Etx)
                    {
                        if (line.Length > 0 && take(line.ToString()))
                        {
                            return;
                        }
                        line.Clear();
                    }
                    else if (value != Stx)
                    {
                        line.Append((char)value);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Acabou o tempo.
        }

        if (line.Length > 0)
        {
            take(line.ToString());
        }
    }
}
