using System.IO.Ports;

namespace Rallanex.Devices.Hardware.Serial;

/// <summary>
/// Visor de cliente numa porta série. As definições lêem-se a cada chamada; sem elas não há visor
/// e nada se escreve.
/// </summary>
public sealed class SerialCustomerDisplay(Func<SerialDisplaySettings?> settings) : ICustomerDisplay
{
    public async Task ShowAsync(string firstLine, string secondLine, CancellationToken cancellationToken = default)
    {
        if (settings() is not { } current)
        {
            return;
        }

        using SerialPort port = new(current.PortName, current.BaudRate);
        port.Open();
        await port.BaseStream.WriteAsync(
            DisplayProtocols.TwoLines(current.Protocol, firstLine, secondLine, current.Columns), cancellationToken);
    }
}
