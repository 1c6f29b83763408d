using System.Security;
using Microsoft.Win32;

namespace Rallanex.Devices.App;

/// <summary>
/// O arranque com a sessão, pela chave Run do utilizador. Onde não há registo (fora do Windows)
/// ou ele não deixa escrever, as respostas são false.
/// </summary>
public static class WindowsIntegration
{
    private const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

    private const string ValueName = "Garnelia Dispositivos";

    public static bool IsAutostartEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            return Registry.GetValue(RunKey, ValueName, null) is string;
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool EnableAutostart()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } program)
        {
            return false;
        }

        try
        {
            Registry.SetValue(RunKey, ValueName, $"\"{program}\"");
            return true;
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
