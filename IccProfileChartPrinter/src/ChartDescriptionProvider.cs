/*
 * Builds a fixed catalogue of print-chart groups, writes it as indented JSON to
 * ProfileCharts/charts.json relative to the current directory, and reads that file back into the
 * same nested types. Saving and reading share only that path, so a read works whenever the file
 * exists, whether or not a save ran first. Each ChartGroup holds a list of ChartDescription
 * entries naming TIFF files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;

namespace IccProfileChartPrinter.ProfileCharts;

public class ChartDescriptionProvider
{
    public void SaveChartDescriptions()
    {
        var chartDescriptions = GetChartDescriptions();

        var filePath = Path.Combine("ProfileCharts", "charts.json");
        var json = JsonSerializer.Serialize(chartDescriptions, new JsonSerializerOptions()
        {
            WriteIndented = true
        });
        // WriteAllText replaces any existing file and throws if the ProfileCharts directory is
        // missing, since nothing here creates it.
        File.WriteAllText(filePath, json);
    }
    
    public IList<ChartGroup>? ReadChartDescriptions()
    {
        // The file the save writes, relative to the current directory.
        var filePath = Path.Combine("ProfileCharts", "charts.json");
        try
        {
            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<IList<ChartGroup>>(json);
        }
        catch (Exception)
        {
            // A missing file, unreadable file or malformed JSON all end here, so callers see only
            // null and cannot tell which happened.
            return null;
        }
    }

    private IList<ChartGroup> GetChartDescriptions()
    {
        return
        [
            new()
            {
                GroupName = "Minilab",
                Description = "For smaller printers.",
                PrintSize = "8x10",
                Charts = new()
                {
                    new()
                    {
                        FileName = "10x8 2040 Patches_1_3.tif",
                    },
                    new()
                    {
                        FileName = "10x8 2040 Patches_2_3.tif"
                    },
                    new()
                    {
                        FileName = "10x8 2040 Patches_3_3.tif"
                    },
                }
            },
            new()
            {
                GroupName = "Wide Format",
                Description = "For wide format printers.",
                PrintSize = "A3",
                Charts = new()
                {
                    new()
                    {
                        FileName = "A3 2040 Patches_1_2.tif"
                    },
                    new()
                    {
                        FileName = "A3 2040 Patches_2_2.tif"
                    },
                }
            }
        ];
    }
    
    public class ChartGroup
    {
        /// <summary>
        /// Computed from two properties, e.g. "8x10 - For smaller printers."; it has no setter, so
        /// it is written to JSON but never read back.
        /// </summary>
        public string FullDescription => $"{PrintSize} - {Description}";
        public string GroupName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string PrintSize { get; set; } = string.Empty;
        
        public required List<ChartDescription> Charts { get; init; }
    }

    public class ChartDescription
    {
        /// <summary>
        /// Strips any directory part, so "dir/A3 2040 Patches_1_2.tif" gives "A3 2040
        /// Patches_1_2.tif"; the built-in names have none, so both properties are equal.
        /// </summary>
        public string File => Path.GetFileName(FileName);
        
        public required string FileName { get; set; }
    }
}
