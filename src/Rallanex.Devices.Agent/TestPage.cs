/*
 * Builds the bytes of a one-page PDF by hand for a test print. The page has a title, a horizontal
 * rule and fixed information lines, drawn top-down in one content stream. A4 and TillRoll differ
 * only in page size, font size, line spacing, margin, title and format label. Compose writes the
 * five objects in order and records each object's byte offset as it goes. It then writes the
 * cross-reference table and trailer from those offsets.
 */
using System.Globalization;

namespace Rallanex.Devices.Agent;

/// <summary>
/// Documento de teste com a informação do agente — o estabelecimento, a máquina, a impressora e
/// a data —, montado aqui mesmo como PDF.
/// </summary>
public static class TestPage
{
    /// <summary>
    /// Sizes are in PDF points of 1/72 inch: 595×842 is A4, and 226 points is about 80 mm (80 /
    /// 25.4 × 72 ≈ 226.8).
    /// </summary>
    static readonly (double Width, double Height) A4Size = (595, 842);
    static readonly (double Width, double Height) TillRollSize = (226, 380);

    /// <summary>
    /// One byte per character, so stream positions and the content Length are exact byte counts.
    /// </summary>
    static readonly System.Text.Encoding Latin1 = System.Text.Encoding.Latin1;

    public static byte[] A4(
        string? stationName,
        string companyLine,
        string machineName,
        string printerName,
        string version)
    {
        return Compose(A4Size, 11, 18, 56, "Pilar · folha de teste", Lines(stationName, companyLine, machineName, printerName, version, "A4"));
    }

    public static byte[] TillRoll(
        string? stationName,
        string companyLine,
        string machineName,
        string printerName,
        string version)
    {
        return Compose(TillRollSize, 9, 14, 14, "Pilar · talão de teste", Lines(stationName, companyLine, machineName, printerName, version, "80 mm"));
    }

    /// <summary>
    /// A null company shows "—", and the date uses local time.
    /// </summary>
    static string[] Lines(string? stationName, string? companyLine, string machineName, string printerName, string version, string format)
    {
        return
        [
            $"Estabelecimento: {stationName ?? "(esta máquina não está ligada a nenhum)"}",
            $"Empresa: {companyLine ?? "—"}",
            $"Computador: {machineName}",
            $"Impressora: {printerName}",
            $"Formato: {format}",
            $"Data: {DateTime.Now:dd/MM/yyyy HH:mm:ss}",
            $"Pilar Dispositivos {version}",
            string.Empty,
            "Se está a ler isto, a impressora está bem apontada."
        ];
    }

    /// <summary>
    /// Um PDF de uma página só, com texto em Helvetica (uma das catorze fontes padrão — todo o
    /// leitor as traz, por isso não se incorpora nenhuma) e tabela de referências fixa.
    /// </summary>
    static byte[] Compose(
        (double Width, double Height) page,
        double fontSize,
        double leading,
        double margin,
        string title,
        string[] lines)
    {
        var content = new System.Text.StringBuilder();
        // PDF coordinates start at the bottom-left, so y starts near the top and decreases.
        var y = page.Height - margin;

        // Font is a local function that captures y, so each call places the text at y's value at
        // that moment.
        content.Append("BT ").Append(Font(fontSize + 3)).Append(" Td (").Append(Escape(title)).Append(") Tj ET\n");
        // On A4 the title sits at y = 786; y then drops by 32.4 to 753.6, and the rule is drawn at
        // 764.4, from x = 56 to x = 539.
        y -= leading * 1.8;

        content.Append(Number(margin)).Append(' ').Append(Number(y + leading * 0.6)).Append(" m ")
            .Append(Number(page.Width - margin)).Append(' ').Append(Number(y + leading * 0.6)).Append(" l 0.6 w S\n");

        foreach (var line in lines)
        {
            // An empty line draws nothing but still moves y down, which leaves a blank gap.
            if (line.Length > 0)
            {
                content.Append("BT ").Append(Font(fontSize)).Append(" Td (").Append(Escape(line)).Append(") Tj ET\n");
            }

            y -= leading;
        }

        string Font(double size) => $"/F1 {Number(size)} Tf {Number(margin)} {Number(y)}";

        var contentBytes = Latin1.GetBytes(content.ToString());

        // Each object's number is its array position plus one; the null slot is object 5, the
        // content stream that the page references with "5 0 R".
        var objects = new string?[]
        {
            "<</Type/Catalog/Pages 2 0 R>>",
            "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            $"<</Type/Page/Parent 2 0 R/MediaBox[0 0 {Number(page.Width)} {Number(page.Height)}]" +
                "/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
            "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>",
            null,
        };

        using var stream = new MemoryStream();
        // Slot 0 stays unused because object 0 is the free entry in the cross-reference table.
        var offsets = new int[objects.Length + 1];
        Write(stream, "%PDF-1.4\n");

        for (var index = 0; index < objects.Length; index++)
        {
            // The offset is taken before the "n 0 obj" header, which is where a cross-reference
            // entry must point.
            offsets[index + 1] = (int)stream.Length;
            Write(stream, $"{index + 1} 0 obj\n");

            if (objects[index] is { } structure)
            {
                Write(stream, structure + "\n");
            }
            else
            {
                Write(stream, $"<</Length {contentBytes.Length}>>\nstream\n");
                stream.Write(contentBytes);
                Write(stream, "\nendstream\n");
            }

            Write(stream, "endobj\n");
        }

        var xref = (int)stream.Length;
        // Each entry is exactly 20 bytes, including the space before "\n", with a ten-digit
        // zero-padded offset.
        Write(stream, $"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");

        for (var index = 1; index <= objects.Length; index++)
        {
            Write(stream, $"{offsets[index]:0000000000} 00000 n \n");
        }

        // startxref gives the byte position where "xref" begins.
        Write(stream, $"trailer\n<</Size {objects.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
        return stream.ToArray();
    }

    static void Write(Stream stream, string text)
    {
        stream.Write(Latin1.GetBytes(text));
    }

    /// <summary>Em PDF os parênteses denotam string; duas barras são uma só.</summary>
    static string Escape(string text)
    {
        // Backslashes are doubled first so that the backslashes added for parentheses are not
        // doubled again; "a(b)" becomes "a\(b\)".
        return text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
    }

    /// <summary>
    /// The invariant culture keeps a decimal point in every locale, and at most two decimals are
    /// written: 753.6 stays "753.6" and 11 gives "11".
    /// </summary>
    static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
