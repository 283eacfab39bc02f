/*
 * Builds a throwaway Unity-style project, runs the scanner's Program.Main on it, then reads the
 * JSON report both as the scanner's ScanReport and as the dashboard's case-insensitive ScanReport.
 * The first test checks totals, size order, per-type bytes, the unused list and its confidence
 * labels; the second checks exit codes for bad input.
 */
using System.Text.Json;
using AssetScopeDashboard;
using Xunit;

namespace AssetScope.Tests;

public sealed class ScannerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("assetscope-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each asset gets a sibling .meta file carrying its guid, which is what scene references match
    /// against.
    /// </summary>
    private void WriteAsset(string project, string unityPath, string content, string guid)
    {
        var full = Path.Combine(project, unityPath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        File.WriteAllText(full + ".meta", $"fileFormatVersion: 2\nguid: {guid}\n");
    }

    [Fact]
    public void Scan_WritesReport_ThatTheDashboardReadsIntoRows()
    {
        var project = Path.Combine(_root, "Game");
        Directory.CreateDirectory(Path.Combine(project, "ProjectSettings"));
        Directory.CreateDirectory(Path.Combine(project, "Packages"));
        const string usedGuid = "0123456789abcdef0123456789abcdef";
        WriteAsset(project, "Assets/Textures/used.png", new string('u', 3000), usedGuid);
        WriteAsset(project, "Assets/Textures/unused.png", new string('x', 2000), "11111111111111111111111111111111");
        WriteAsset(project, "Assets/Resources/loaded.png", new string('r', 1000), "22222222222222222222222222222222");
        // Doubled braces yield a literal {fileID: ..., guid: ...} reference to used.png's guid.
        var scene = $"%YAML 1.1\n  m_Texture: {{fileID: 2800000, guid: {usedGuid}, type: 3}}\n";
        WriteAsset(project, "Assets/Scenes/Main.unity", scene, "33333333333333333333333333333333");
        File.WriteAllText(Path.Combine(project, "Assets", "Textures.meta"), "guid: 44444444444444444444444444444444\n");
        var reportPath = Path.Combine(_root, "out", "report.json");

        Assert.Equal(0, Program.Main(new[] { project, reportPath }));

        var json = File.ReadAllText(reportPath);
        var scanned = JsonSerializer.Deserialize<ScanReport>(json)!;
        // 3000 + 2000 + 1000 bytes of images plus the scene; .meta files, including the folder
        // one, add nothing.
        Assert.Equal(6000 + scene.Length, scanned.TotalBytes);
        // Sorted by size descending: 3000, 2000, 1000, then the much smaller scene.
        Assert.Equal(
            new[] { "Assets/Textures/used.png", "Assets/Textures/unused.png", "Assets/Resources/loaded.png", "Assets/Scenes/Main.unity" },
            scanned.LargestAssets.Select(a => a.Path));
        Assert.Equal(6000, scanned.ByTypeBytes["Texture/Image"]);
        Assert.Equal(scene.Length, scanned.ByTypeBytes["Scene"]);

        var report = JsonSerializer.Deserialize<AssetScopeDashboard.ScanReport>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var rows = report.SuspectedUnusedAssets.Select(a => new ScanAssetRow(a)).ToList();
        // used.png drops out because the scene references it; the Resources asset gets only Low
        // confidence.
        Assert.Equal(
            new[] { "Assets/Textures/unused.png", "Assets/Resources/loaded.png", "Assets/Scenes/Main.unity" },
            rows.Select(r => r.Path));
        Assert.Equal(new[] { "✅ High", "⚠\uFE0F Low", "✅ High" }, rows.Select(r => r.Confidence));
    }

    [Fact]
    public void Scan_RefusesMissingArgumentAndFolderWithoutAssets()
    {
        var reportPath = Path.Combine(_root, "report.json");

        // No arguments gives exit code 1; the empty temp root, which has no Assets folder, gives 2
        // and writes no report.
        Assert.Equal(1, Program.Main(Array.Empty<string>()));
        Assert.Equal(2, Program.Main(new[] { _root, reportPath }));
        Assert.False(File.Exists(reportPath));
    }
}
