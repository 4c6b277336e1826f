/*
 * Writes a truncated JSON template file and expects loading to return an empty list. It then
 * expects the next save to keep the unreadable text in a single .bak copy, while the new file
 * loads back correctly.
 */
using BelviTec.Models;
using Xunit;

namespace BelviTec.Tests;

public class LabelTemplateTests
{
    [Fact]
    public void TemplateFileThatCannotBeReadIsKeptBeforeTheNextSaveReplacesIt()
    {
        string dir = Directory.CreateDirectory(Path.Combine(TestEnvironment.AppDataDir, "Data")).FullName;
        File.WriteAllText(Path.Combine(dir, "barcode_templates.json"), "[{\"Name\":");

        Assert.Empty(BarcodeTemplateRepository.LoadTemplates());
        BarcodeTemplateRepository.SaveTemplates(new[] { new BarcodeTemplate { Name = "Rayon" } });

        string kept = Assert.Single(Directory.GetFiles(dir, "barcode_templates.json.*.bak"));
        Assert.Equal("[{\"Name\":", File.ReadAllText(kept));
        Assert.Equal("Rayon", Assert.Single(BarcodeTemplateRepository.LoadTemplates()).Name);
    }
}
