/*
 * Scans a Unity project's Assets folder and writes a JSON size report with the largest files,
 * per-type totals and assets that look unreferenced. Main runs three independent passes and then
 * joins their results. The first maps each .meta GUID to an "Assets/..." path. The second collects
 * every GUID that appears in text of scene, prefab, material and similar files. The third measures
 * files whose extension is in AssetExtensions. "Unused" means a mapped GUID that never appears in
 * the second pass, and its size is looked up by path in the third pass's list.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

internal static class Program
{
    // Matches "guid: 0123456789abcdef0123456789abcdef"
    private static readonly Regex GuidRefRegex =
        new Regex(@"guid:\s*([0-9a-fA-F]{32})", RegexOptions.Compiled);

    // Matches GUID lines in .meta files: "guid: 0123...."
    private static readonly Regex MetaGuidRegex =
        new Regex(@"^guid:\s*([0-9a-fA-F]{32})\s*$", RegexOptions.Multiline | RegexOptions.Compiled);

    // Simple extension-based CANDIDATE catalog (MVP)
    private static readonly HashSet<string> AssetExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // Images / textures
        ".png", ".jpg", ".jpeg", ".tga", ".psd", ".exr", ".hdr",
        // Audio
        ".wav", ".mp3", ".ogg", ".aiff", ".flac",
        // Models
        ".fbx", ".obj", ".blend",
        // Animations / materials / prefabs
        ".anim", ".controller", ".mat", ".prefab", ".unity", ".asset",
        // Shaders
        ".shader", ".compute",
        // Fonts
        ".ttf", ".otf",
        // Misc data
        ".txt", ".json", ".csv", ".xml", ".bytes"
    };

    // Files we treat as "reference roots" where asset GUIDs typically appear as dependencies
    private static readonly HashSet<string> ReferenceRootExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".unity", ".prefab", ".mat", ".asset", ".controller", ".anim", ".shader", ".compute"
    };

    /// <summary>
    /// Exit codes: 1 when no project path is given, 2 when the project has no Assets folder, and 0
    /// after the report is written.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("Usage: AssetScopeScanner <PathToUnityProject> [outputJsonPath]");
            return 1;
        }

        var projectPath = Path.GetFullPath(args[0]);

        var outputPath = args.Length >= 2
            ? Path.GetFullPath(args[1])
            : Path.Combine(Environment.CurrentDirectory, "scan.json");

        var assetsDir = Path.Combine(projectPath, "Assets");
        if (!Directory.Exists(assetsDir))
        {
            Console.Error.WriteLine($"ERROR: Could not find Assets folder at: {assetsDir}");
            return 2;
        }

        Console.WriteLine($"Project: {projectPath}");
        Console.WriteLine($"Scanning: {assetsDir}");

        // 1) Build GUID -> relative asset path map from .meta files
        var guidToAssetPath = BuildGuidMap(assetsDir); // key: guid, value: "Assets/..."

        // 2) Build set of referenced GUIDs from reference root files
        var referencedGuids = ScanReferencedGuids(assetsDir);

        // 3) Enumerate assets by extension and compute sizes
        var allAssets = EnumerateAssetsWithSizes(assetsDir); // (unityPath, bytes)

        // Only files with an extension in AssetExtensions are counted, so other files under Assets
        // add nothing to this total.
        var totalBytes = allAssets.Sum(a => a.Bytes);

        // 4) Report top 50 largest assets
        var largest = allAssets
            .OrderByDescending(a => a.Bytes)
            .Take(50)
            .Select(a => new ScanAsset
            {
                Path = a.unityPath,
                Bytes = a.Bytes,
                Type = GuessType(a.unityPath)
            })
            .ToList();

        // 5) Suspected unused = have GUID in map, but GUID not referenced anywhere
        // Note: "unused" is CANDIDATE-based (runtime/addressables/code references won't be detected in this MVP)
        var suspectedUnused = new List<ScanAsset>();
        foreach (var kvp in guidToAssetPath)
        {
            var guid = kvp.Key;
            var relPath = kvp.Value;

            // References are matched only by GUID, so an asset cited by any reference root file is
            // dropped here, even if that referencing file is itself unused.
            if (referencedGuids.Contains(guid))
                continue;

            // Try to find its size (best-effort): find matching path in allAssets list
            var bytes = allAssets.FirstOrDefault(a => StringEqualsPath(a.unityPath, relPath)).Bytes;

            // The path lookup above falls back to a default tuple when nothing matches, so Bytes
            // is 0 for mapped files whose extension is not in AssetExtensions.
            suspectedUnused.Add(new ScanAsset
            {
                Path = relPath,
                Bytes = bytes,
                Type = GuessType(relPath)
            });
        }

        // Sorting by size before the cap means zero-byte entries are the first to fall past the
        // 200 limit.
        suspectedUnused = suspectedUnused
            .OrderByDescending(a => a.Bytes)
            .Take(200) // keep report manageable
            .ToList();

        // 6) Totals by type
        var byType = allAssets
            .GroupBy(a => GuessType(a.unityPath))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Bytes), StringComparer.OrdinalIgnoreCase);

        var report = new ScanReport
        {
            ProjectPath = projectPath,
            TimestampUtc = DateTime.UtcNow,
            TotalBytes = totalBytes,
            LargestAssets = largest,
            SuspectedUnusedAssets = suspectedUnused,
            ByTypeBytes = byType,
            Notes = new[]
            {
                "SuspectedUnusedAssets is best-effort and may include assets referenced via code, Resources/, Addressables, or runtime loading.",
                "This MVP scans GUID references in text-based Unity files; binary formats may not be fully covered."
            }
        };

        // Write JSON
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        // The output path is already absolute, so dir is empty only for a path with no parent;
        // otherwise missing folders are created before writing.
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllText(outputPath, JsonSerializer.Serialize(report, options), System.Text.Encoding.UTF8);

        Console.WriteLine($"Done. Wrote: {outputPath}");
        Console.WriteLine($"Total size: {FormatBytes(totalBytes)}");
        Console.WriteLine($"Largest assets listed: {report.LargestAssets.Count}");
        Console.WriteLine($"Suspected unused listed: {report.SuspectedUnusedAssets.Count}");

        return 0;
    }

    /// <summary>
    /// Builds the GUID map that Main walks to find unused candidates. Its paths use the same
    /// "Assets/" plus forward-slash form as EnumerateAssetsWithSizes, so the two can be compared.
    /// </summary>
    private static Dictionary<string, string> BuildGuidMap(string assetsDir)
    {
        // GUID -> relative asset path like "Assets/Foo/Bar.png"
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var metaFiles = Directory.EnumerateFiles(assetsDir, "*.meta", SearchOption.AllDirectories);

        // This counts every .meta file seen, including unreadable ones and those without a GUID
        // line, which is why the log prints it as approximate.
        int scanned = 0;
        foreach (var meta in metaFiles)
        {
            scanned++;
            string text;
            try { text = File.ReadAllText(meta); }
            catch { continue; }

            // Only the first whole line of the form "guid: <32 hex>" is used, and the multiline
            // anchors keep it from matching a "guid:" nested inside other YAML lines.
            var m = MetaGuidRegex.Match(text);
            if (!m.Success) continue;

            var guid = m.Groups[1].Value;

            // asset path is meta path minus ".meta"
            var assetFull = meta.Substring(0, meta.Length - ".meta".Length);
            // A folder's .meta carries a GUID too, but a folder is not an asset.
            if (Directory.Exists(assetFull)) continue;
            // Separators are normalized to '/' so that "Sub\\A.png" on Windows becomes
            // "Assets/Sub/A.png", matching the asset list.
            var rel = Path.GetRelativePath(assetsDir, assetFull).Replace('\\', '/');
            var unityPath = "Assets/" + rel;

            // If two .meta files share a GUID, the one enumerated last wins.
            map[guid] = unityPath;
        }

        Console.WriteLine($"Meta GUID map: {map.Count} GUIDs from ~{scanned} .meta files");
        return map;
    }

    /// <summary>
    /// Any "guid:" followed by 32 hex digits anywhere in a reference root's text counts, whether or
    /// not that GUID is in the meta map. The set is case-insensitive to match the map's keys.
    /// </summary>
    private static HashSet<string> ScanReferencedGuids(string assetsDir)
    {
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The list is materialized so its count can be logged before the files are read.
        var files = Directory.EnumerateFiles(assetsDir, "*.*", SearchOption.AllDirectories)
            .Where(f => ReferenceRootExtensions.Contains(Path.GetExtension(f)))
            .ToList();

        Console.WriteLine($"Reference roots: {files.Count} files");

        foreach (var f in files)
        {
            string text;
            // Files that cannot be read as text are skipped silently, so their references never
            // reach the set.
            try { text = File.ReadAllText(f); }
            catch { continue; }

            var ms = GuidRefRegex.Matches(text);
            foreach (Match m in ms)
            {
                referenced.Add(m.Groups[1].Value);
            }
        }

        Console.WriteLine($"Referenced GUIDs found: {referenced.Count}");
        return referenced;
    }

    /// <summary>
    /// Returns one entry per file with a known asset extension, sized from FileInfo, in the same
    /// path form as BuildGuidMap.
    /// </summary>
    private static List<(string unityPath, long Bytes)> EnumerateAssetsWithSizes(string assetsDir)
    {
        var list = new List<(string unityPath, long Bytes)>();

        var files = Directory.EnumerateFiles(assetsDir, "*.*", SearchOption.AllDirectories);

        foreach (var f in files)
        {
            var ext = Path.GetExtension(f);
            if (ext.Equals(".meta", StringComparison.OrdinalIgnoreCase)) continue;
            if (!AssetExtensions.Contains(ext)) continue;

            long bytes;
            // Files whose length cannot be read are left out of both the totals and the size
            // lookup.
            try { bytes = new FileInfo(f).Length; }
            catch { continue; }

            var rel = Path.GetRelativePath(assetsDir, f).Replace('\\', '/');
            var unityPath = "Assets/" + rel;

            list.Add((unityPath, bytes));
        }

        Console.WriteLine($"Assets counted: {list.Count}");
        return list;
    }

    /// <summary>
    /// Maps an extension to a report category. Extensions with no arm, such as ".asset", fall into
    /// "Other"; for example "Assets/Data/x.asset" is counted and grouped under "Other".
    /// </summary>
    private static string GuessType(string unityPath)
    {
        var ext = Path.GetExtension(unityPath).ToLowerInvariant();
        return ext switch
        {
            ".png" or ".psd" or ".jpg" or ".tga" or ".exr" or ".hdr" or ".jpeg" => "Texture/Image",
            ".wav" or ".mp3" or ".ogg" or ".aiff" or ".flac" => "Audio",
            ".obj" or ".fbx" or ".blend" => "Model",
            ".unity" => "Scene",
            ".prefab" => "Prefab",
            ".mat" => "Material",
            ".shader" or ".compute" => "Shader",
            ".anim" or ".controller" => "Animation",
            ".ttf" or ".otf" => "Font",
            ".txt" or ".csv" or ".xml" or ".json" or ".bytes" => "Data/Text",
            _ => "Other"
        };
    }

    /// <summary>
    /// Normalizes backslashes on both sides and compares without regard to case, so "Assets\\A.PNG"
    /// equals "Assets/a.png".
    /// </summary>
    private static bool StringEqualsPath(string a, string b)
        => a.Replace('\\', '/').Equals(b.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches TB. For example, 1536
    /// gives "1.5 KB" and 1048576 gives "1 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        double b = bytes;
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int u = 0;
        while (b >= 1024 && u < units.Length - 1)
        {
            b /= 1024;
            u++;
        }
        return $"{b:0.##} {units[u]}";
    }
}

/// <summary>
/// Serialized as-is to the output JSON; the property names become the JSON keys.
/// </summary>
public sealed class ScanReport
{
    public string ProjectPath { get; set; } = "";
    public DateTime TimestampUtc { get; set; }
    public long TotalBytes { get; set; }

    public List<ScanAsset> LargestAssets { get; set; } = new();
    public List<ScanAsset> SuspectedUnusedAssets { get; set; } = new();

    /// <summary>
    /// Main replaces this with a dictionary that compares keys without regard to case; the default
    /// instance uses ordinal comparison.
    /// </summary>
    public Dictionary<string, long> ByTypeBytes { get; set; } = new();

    /// <summary>
    /// This has no initializer, so it stays null unless set, and the serializer options then omit
    /// it from the JSON.
    /// </summary>
    public string[] Notes { get; set; }
}

public sealed class ScanAsset
{
    public string Path { get; set; } = "";
    public long Bytes { get; set; }
    /// <summary>
    /// The default matches GuessType's fallback category.
    /// </summary>
    public string Type { get; set; } = "Other";
}
