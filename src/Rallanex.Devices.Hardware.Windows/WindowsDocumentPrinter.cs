using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.Versioning;
using PDFtoImage;
using SkiaSharp;

namespace Rallanex.Devices.Hardware.Windows;

/// <summary>
/// Imprime pelo PrintDocument — o spooler do Windows manda para a impressora,
/// seja USB ou Ethernet, sem esta DLL saber qual dos dois. O documento chega
/// como PDF e é rasterizado aqui.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDocumentPrinter : IDocumentPrinter
{
    public Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default) =>
        Task.Run(() => Print(job), cancellationToken);

    private static PrintResult Print(PrintJob job)
    {
        List<Bitmap> pages;
        try
        {
            // Any decoding error except running out of memory is reported as a bad document.
            pages = Render(job.Content.ToArray(), job.Pages);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return PrintResult.Failed("BAD_DOCUMENT");
        }

        // No pages, for example when none of the chosen page numbers exists, is also treated as a
        // bad document.
        if (pages.Count == 0)
        {
            return PrintResult.Failed("BAD_DOCUMENT");
        }

        try
        {
            using PrintDocument document = new();
            document.PrinterSettings.PrinterName = job.PrinterName;
            if (!document.PrinterSettings.IsValid)
            {
                return PrintResult.Failed("PRINTER_NOT_FOUND");
            }

            document.DocumentName = job.JobName;
            // Copies are kept between 1 and 10. Zero or negative becomes 1, and larger requests
            // are capped.
            document.PrinterSettings.Copies = (short)Math.Clamp(job.Copies, 1, 10);
            // Margens zeradas: a imagem é encaixada à mão na página.
            document.OriginAtMargins = false;
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            int index = 0;
            document.PrintPage += (_, args) =>
            {
                // Print raises this handler once per page in sequence, so the captured index walks
                // through the list. HasMorePages stops it after the last page.
                Bitmap image = pages[index];
                Rectangle area = args.PageBounds;

                // Encaixa sem distorcer, centralizada na página.
                float scale = Math.Min((float)area.Width / image.Width, (float)area.Height / image.Height);
                // Example: a 2480x3508 image on 315x1100 bounds gives scale min(0.127, 0.314) =
                // 0.127, so it is drawn 315x445 at y offset 327.
                int width = (int)(image.Width * scale);
                int height = (int)(image.Height * scale);
                args.Graphics!.DrawImage(image, (area.Width - width) / 2, (area.Height - height) / 2, width, height);

                index++;
                args.HasMorePages = index < pages.Count;
            };

            document.Print();
            return PrintResult.Ok();
        }
        catch (InvalidPrinterException)
        {
            return PrintResult.Failed("PRINTER_NOT_FOUND");
        }
        catch (Exception)
        {
            return PrintResult.Failed("PRINT_FAILED");
        }
        finally
        {
            // Print blocks until the pages are spooled, so the bitmaps can be disposed here on
            // every path.
            foreach (Bitmap page in pages)
            {
                page.Dispose();
            }
        }
    }

    /// <summary>Rasteriza o PDF a 300 dpi, só com as páginas escolhidas (contadas a partir de 1).</summary>
    private static List<Bitmap> Render(byte[] pdf, IReadOnlyList<int>? chosen)
    {
        List<Bitmap> pages = [];
        int index = 0;
        foreach (SKBitmap bitmap in Conversion.ToImages(pdf, options: new RenderOptions(Dpi: 300)))
        {
            using (bitmap)
            {
                // Every page is counted, including skipped ones, so numbers are 1-based positions
                // in the PDF. A null selection keeps every page, and a repeated number still
                // prints that page only once.
                index++;
                if (chosen is not null && !chosen.Contains(index))
                {
                    continue;
                }

                using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                // O Bitmap lê a stream enquanto vive, por isso ela fica aberta e vai com ele.
                pages.Add(new Bitmap(new MemoryStream(data.ToArray())));
            }
        }
        return pages;
    }
}
