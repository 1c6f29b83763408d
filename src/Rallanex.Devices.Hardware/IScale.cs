namespace Rallanex.Devices.Hardware;

/// <summary>A weighing scale reached over a serial port.</summary>
public interface IScale
{
    /// <summary>One weight reading; null when the scale does not answer in time.</summary>
    Task<ScaleReading?> ReadAsync(CancellationToken cancellationToken = default);

    /// <summary>Reads continuously for <paramref name="duration"/>.</summary>
    Task<IReadOnlyList<string>> ListenAsync(TimeSpan duration, CancellationToken cancellationToken = default);
}
