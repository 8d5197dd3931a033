/*
 * Tests the chart description provider against the real charts.json beside the test binaries. Each
 * test instance snapshots the file's text when its fields initialize, and Dispose writes that text
 * back, so a test may overwrite or delete the file without affecting later tests.
 */
using IccProfileChartPrinter.ProfileCharts;

namespace Tests;

/// <summary>
/// Reads and writes the shipped ProfileCharts/charts.json in the output folder, restoring it after each test.
/// </summary>
public class ChartDescriptionProviderTests : IDisposable
{
    private static readonly string ChartsPath = Path.Combine("ProfileCharts", "charts.json");
    private readonly string _shipped = File.ReadAllText(ChartsPath);
    private readonly ChartDescriptionProvider _provider = new();

    public void Dispose() => File.WriteAllText(ChartsPath, _shipped);

    private static void AssertBuiltInGroups(IList<ChartDescriptionProvider.ChartGroup>? groups)
    {
        Assert.NotNull(groups);
        Assert.Equal(["8x10 - For smaller printers.", "A3 - For wide format printers."],
            groups.Select(g => g.FullDescription));
        Assert.Equal(["10x8 2040 Patches_1_3.tif", "10x8 2040 Patches_2_3.tif", "10x8 2040 Patches_3_3.tif"],
            groups[0].Charts.Select(c => c.File));
        Assert.Equal(["A3 2040 Patches_1_2.tif", "A3 2040 Patches_2_2.tif"], groups[1].Charts.Select(c => c.File));
    }

    [Fact]
    public void ShippedFileReadsAsTheTwoGroups()
    {
        AssertBuiltInGroups(_provider.ReadChartDescriptions());
    }

    [Fact]
    public void SaveWritesTheFileThatReadReads()
    {
        // The file is first replaced by a different group. Reading the built-in groups after
        // saving shows that saving writes those groups, not what was on disk.
        File.WriteAllText(ChartsPath, """[{"PrintSize":"A4","Charts":[]}]""");

        _provider.SaveChartDescriptions();

        AssertBuiltInGroups(_provider.ReadChartDescriptions());
    }

    [Fact]
    public void GroupsWithoutChartsAndAMissingFileReadAsNull()
    {
        // A group with no Charts array makes the whole read return null rather than a group with
        // no charts.
        File.WriteAllText(ChartsPath, """[{"GroupName":"Minilab","PrintSize":"8x10"}]""");
        Assert.Null(_provider.ReadChartDescriptions());

        // Dispose undoes this deletion by writing the snapshot back.
        File.Delete(ChartsPath);
        Assert.Null(_provider.ReadChartDescriptions());
    }
}
