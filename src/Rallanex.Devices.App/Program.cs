using Avalonia;
using Velopack;

namespace Rallanex.Devices.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // O Velopack trata primeiro os arranques do instalador e das actualizações.
        VelopackApp.Build().Run();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
