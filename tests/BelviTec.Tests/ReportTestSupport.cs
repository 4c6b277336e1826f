using System.Diagnostics;
using QuestPDF.Drawing;

namespace BelviTec.Tests;

/// <summary>
/// Report test plumbing: the reports ask for "Arial", which Linux lacks, so Debian's
/// metric-compatible Liberation Sans (package fonts-liberation2) is registered under that name;
/// PDFs are read back with poppler's pdftotext.
/// </summary>
internal static class ReportTestSupport
{
    private const string LiberationDir = "/usr/share/fonts/truetype/liberation2/";

    private static readonly Lazy<bool> Fonts = new(() =>
    {
        foreach (var file in new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf" })
        {
            using var stream = new MemoryStream(File.ReadAllBytes(LiberationDir + file));
            FontManager.RegisterFontWithCustomName("Arial", stream);
        }
        return true;
    });

    public static void RegisterArial() => _ = Fonts.Value;

    public static string OutputPath(string fileName)
    {
        string dir = Path.Combine(TestEnvironment.Root, "reports");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, fileName);
    }

    /// <summary>Text of the PDF as laid out on the page (one table row per line).</summary>
    public static string PdfText(string pdfPath)
    {
        var psi = new ProcessStartInfo("pdftotext", new[] { "-layout", pdfPath, "-" })
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(psi)!;
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"pdftotext failed on {pdfPath}: {process.StandardError.ReadToEnd()}");
        // Group separators of some cultures are (narrow) no-break spaces.
        return text.Replace('\u00A0', ' ').Replace('\u202F', ' ');
    }

    /// <summary>The layout line holding all the given fragments (a table row), or null.</summary>
    public static string? LineWith(string text, params string[] fragments) =>
        text.Split('\n').FirstOrDefault(line => fragments.All(line.Contains));

    /// <summary>Pixel width read from a PNG's IHDR chunk.</summary>
    public static int PngWidth(byte[] png) => (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];

    /// <summary>Amounts as the reports print them (N0 in the current culture).</summary>
    public static string N(decimal value) => value.ToString("N0");
}
