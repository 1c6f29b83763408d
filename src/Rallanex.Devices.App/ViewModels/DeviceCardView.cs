using Rallanex.Devices.Agent;
using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.App.ViewModels;

/// <summary>
/// Um cartão do ecrã: mostra um dispositivo e diz de forma clara se está a funcionar.
/// </summary>
public sealed class DeviceCardView
{
    public DeviceCardView(DeviceCard card) => Card = card;

    public DeviceCard Card { get; }

    public DeviceFunction Function => Card.Function;

    /// <summary>
    /// Any function not named here, including a new one, is titled as a scale. DiscoveryTitle
    /// follows the same rule.
    /// </summary>
    public string Title => Card.Function switch
    {
        DeviceFunction.TillRoll => "Talão · 80 mm",
        DeviceFunction.A4 => "Documentos · A4",
        DeviceFunction.CustomerDisplay => "Visor",
        _ => "Balança",
    };

    /// <summary>
    /// Printers get an empty string, never null.
    /// </summary>
    public string Caption => Card.Function switch
    {
        DeviceFunction.CustomerDisplay => "Virado para o cliente",
        DeviceFunction.Scale => "Venda a granel",
        _ => string.Empty,
    };

    /// <summary>O aparelho a que o cartão corresponde.</summary>
    public string DeviceLine => (Card.DeviceName, Card.Connection) switch
    {
        (null, null) => "sem aparelho atribuído",
        (_, null) => Card.DeviceName!,
        (null, _) => Card.Connection!,
        _ => $"{Card.DeviceName} · {Card.Connection}",
    };

    public string DiscoveryTitle => Card.Function switch
    {
        DeviceFunction.TillRoll => "Talões",
        DeviceFunction.A4 => "Documentos A4",
        DeviceFunction.CustomerDisplay => "Visor",
        _ => "Balança",
    };

    /// <summary>O reconhecimento do cartão, concordando com o género do aparelho ("o visor", "a balança").</summary>
    public string DiscoveryVerdict => Card.Status switch
    {
        DeviceStatus.Unassigned => "Por atribuir",
        DeviceStatus.Unidentified => "Por identificar",
        _ => Card.Function == DeviceFunction.CustomerDisplay ? "Reconhecido" : "Reconhecida",
    };

    /// <summary>O convite do botão sob o reconhecimento.</summary>
    public string DiscoveryAction => Card.Status switch
    {
        DeviceStatus.Unassigned => "atribuir",
        DeviceStatus.Unidentified => "escolher",
        _ => "mudar",
    };

    public string? Note => Card.Note;

    /// <summary>
    /// Depends only on the code, not the status, so a card that is not faulted still shows its
    /// error line.
    /// </summary>
    public bool HasErrorCode => Card.ErrorCode is not null;

    /// <summary>O código da falha com o seu motivo.</summary>
    public string ErrorLine => Card.ErrorCode is { } code ? $"{code} · {Reason(code)}" : string.Empty;

    public bool IsFaulted => Card.Status == DeviceStatus.Faulted;

    /// <summary>
    /// True for exactly the two statuses where DiscoveryAction offers "atribuir" or "escolher"
    /// instead of "mudar".
    /// </summary>
    public bool NeedsChoice => Card.Status is DeviceStatus.Unidentified or DeviceStatus.Unassigned;

    /// <summary>O texto do estado do cartão.</summary>
    public string StatusText => Card.Status switch
    {
        DeviceStatus.Working => "A funcionar",
        DeviceStatus.Idle => "Em repouso",
        DeviceStatus.Unassigned => "Por atribuir",
        DeviceStatus.Unidentified => "Por identificar",
        _ => FaultText,
    };

    /// <summary>
    /// Used for Faulted and for any status not named above. Codes from both naming schemes share one
    /// text, and a null or unlisted code reads "Com problema".
    /// </summary>
    private string FaultText => Card.ErrorCode switch
    {
        "PRN-013" or "OUT_OF_PAPER" => "Sem papel",
        "PAPER_JAM" => "Papel encravado",
        "PRINTER_OFFLINE" or "SCL-002" => "Desligada",
        "PRINTER_DOOR_OPEN" => "Tampa aberta",
        _ => "Com problema",
    };

    /// <summary>
    /// Example: "PAPER_JAM" gives the error line "PAPER_JAM · papel encravado". Unlisted codes send
    /// the user to the activity log.
    /// </summary>
    private static string Reason(string code) => code switch
    {
        "PRN-013" or "OUT_OF_PAPER" => "sem papel",
        "PAPER_JAM" => "papel encravado",
        "PRINTER_OFFLINE" => "fora de linha",
        "PRINTER_DOOR_OPEN" => "tampa aberta",
        "PRINTER_NEEDS_ATTENTION" => "precisa de atenção",
        "PRINTER_ERROR" => "erro do spooler",
        "SCL-002" => "sem resposta",
        _ => "ver o registo de actividade",
    };
}
