using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rallanex.Devices.Agent;

/// <summary>
/// A configuração desta instalação: o emparelhamento e os aparelhos escolhidos, num ficheiro JSON
/// na pasta do utilizador, a mesma onde se grava o registo.
/// </summary>
public sealed class AgentProfile
{
    /// <summary>O servidor quando nem a linha de comando nem o perfil dizem outro.</summary>
    public const string DefaultRallanexAddress = "https://servidor.example";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pilar Dispositivos", "perfil.json");

    public string? RallanexAddress { get; set; }
    public string? UpdateFeed { get; set; }
    public string? AgentToken { get; set; }
    public Guid? TerminalId { get; set; }
    public string? StationName { get; set; }
    public string? EstablishmentName { get; set; }
    public string? CompanyName { get; set; }
    public string? TillRollPrinter { get; set; }
    public string? A4Printer { get; set; }
    public bool DrawerOpensByTillRollPrinter { get; set; } = true;
    public string? ScalePort { get; set; }
    public int ScaleBaudRate { get; set; } = 9600;
    public string? ScaleBrand { get; set; }
    public string? DisplayPort { get; set; }
    public int DisplayBaudRate { get; set; } = 9600;
    public string? DisplayProtocol { get; set; }
    public int DisplayColumns { get; set; } = 20;

    [JsonIgnore]
    public bool IsPaired => AgentToken is not null;

    [JsonIgnore]
    public string RallanexAddressOrDefault => RallanexAddress ?? DefaultRallanexAddress;

    /// <summary>Sem ficheiro, a instalação começa com um perfil vazio.</summary>
    public static AgentProfile Load() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<AgentProfile>(File.ReadAllText(FilePath), Json) ?? new AgentProfile()
            : new AgentProfile();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Esquece o emparelhamento; os aparelhos escolhidos ficam.</summary>
    public void Unpair()
    {
        AgentToken = null;
        TerminalId = null;
        StationName = null;
        EstablishmentName = null;
        CompanyName = null;
        Save();
    }
}
