/*
 * Wraps scan results for display. ScanAssetRow copies a ScanAsset's path, size and type, and adds
 * a readable size and a confidence label based on the path. ScanReport and ScanAsset are plain
 * data for one scan: total bytes, per-type byte totals, largest assets, assets suspected unused,
 * and notes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AssetScopeDashboard
{
    public sealed class ScanAssetRow
    {
        public string Path { get; }
        public long Bytes { get; }
        public string Type { get; }
        public string SizeHuman => FormatBytes(Bytes);
        public string Confidence { get; }

        public ScanAssetRow(ScanAsset a)
        {
            Path = a.Path;
            Bytes = a.Bytes;
            Type = a.Type;
            Confidence = ComputeConfidence(Path);
        }

        /// <summary>
        /// For example, "Assets/Art/Resources/x.png" contains "/Resources/" and gives Low, while
        /// "Assets/Art/x.png" matches no check and gives High; case is ignored.
        /// </summary>
        private static string ComputeConfidence(string unityPath)
        {
            // Backslashes become forward slashes, so Windows-style paths match the same folder
            // checks.
            var p = unityPath.Replace('\\', '/');

            // High-risk / low-confidence folders where runtime loading is common
            if (p.StartsWith("Assets/Resources/", StringComparison.OrdinalIgnoreCase) ||
                p.Contains("/Resources/", StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith("Assets/StreamingAssets/", StringComparison.OrdinalIgnoreCase) ||
                p.Contains("/StreamingAssets/", StringComparison.OrdinalIgnoreCase) ||
                p.Contains("AddressableAssetsData", StringComparison.OrdinalIgnoreCase))
                return "⚠\uFE0F Low";

            return "✅ High";
        }

        private static string FormatBytes(long bytes)
        {
            double v = bytes;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int u = 0;

            // Divides by 1024 until the value is under 1024 or the unit is TB, so 1536 bytes
            // becomes 1.5 after one step and reads "1.5 KB"; larger values stay in TB.
            while (v >= 1024 && u < units.Length - 1)
            {
                v /= 1024.0;
                u++;
            }

            // The 0.## format drops trailing zeros, so 2048 bytes reads "2 KB" rather than "2.00
            // KB".
            return $"{v:0.##} {units[u]}";
        }
    }


    // ----------------------------
    // Scan Report Models
    // ----------------------------
    public sealed class ScanReport
    {
        public string ProjectPath { get; set; } = "";
        public DateTime TimestampUtc { get; set; }
        public long TotalBytes { get; set; }
        public Dictionary<string, long> ByTypeBytes { get; set; } = new();
        public List<ScanAsset> LargestAssets { get; set; } = new();
        public List<ScanAsset> SuspectedUnusedAssets { get; set; } = new();
        public string[] Notes { get; set; }
    }

    public sealed class ScanAsset
    {
        public string Path { get; set; } = "";
        public long Bytes { get; set; }
        public string Type { get; set; } = "Other";
    }

}
