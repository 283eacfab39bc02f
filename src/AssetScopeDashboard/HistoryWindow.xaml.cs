/*
 * Shows saved scan reports from a history folder, newest first, and lets the user compare two of
 * them or export one as CSV or JSON. The constructor binds the window to itself, stores the folder
 * and loads every JSON file into a ScanReport wrapped in a HistoryItem that precomputes its
 * display strings. CompareText and Subtitle raise no change notifications, so after changing them
 * the window rebinds its whole DataContext. Compare and both exports read the grid's current
 * selection.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace AssetScopeDashboard
{
    public partial class HistoryWindow : Window
    {
        public string Subtitle { get; }
        public ObservableCollection<HistoryItem> Scans { get; } = new();

        private string _compareText = "Select two scans, then click Compare.";
        /// <summary>
        /// The setter raises no change notification; every assignment is followed by RefreshBinding
        /// so the bound text updates.
        /// </summary>
        public string CompareText { get => _compareText; set => _compareText = value; }

        private readonly string _historyDir;

        public HistoryWindow(string projectPath, string historyDir)
        {
            InitializeComponent();
            // Subtitle is still null when bindings first evaluate here; the RefreshBinding that
            // ends every path of LoadHistory makes them pick it up.
            DataContext = this;

            Subtitle = projectPath;
            _historyDir = historyDir;

            LoadHistory();
        }

        private void LoadHistory()
        {
            // Clearing first means a repeated call replaces the list instead of appending
            // duplicates.
            Scans.Clear();

            if (!Directory.Exists(_historyDir))
            {
                CompareText = "No history yet. Rescan while Pro is enabled to build history.";
                RefreshBinding();
                return;
            }

            // Newest first relies on file names sorting by time.
            var files = Directory.GetFiles(_historyDir, "*.json")
                .OrderByDescending(f => f)
                .ToList();

            // A file that fails to read or parse is skipped so one bad file does not hide the
            // others; if every file fails, Scans stays empty and the no-history message below is
            // shown.
            foreach (var f in files)
            {
                try
                {
                    var report = LoadScanReport(f);
                    Scans.Add(new HistoryItem(f, report));
                }
                catch
                {
                    // Skip unreadable
                }
            }

            if (Scans.Count == 0)
                CompareText = "No history yet. Rescan while Pro is enabled to build history.";

            RefreshBinding();
        }

        private static ScanReport LoadScanReport(string path)
        {
            var json = File.ReadAllText(path);
            // Case-insensitive matching lets JSON keys such as "totalBytes" fill TotalBytes.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var report = JsonSerializer.Deserialize<ScanReport>(json, opts);
            // Deserialize returns null for a JSON literal null; turning that into an exception
            // makes LoadHistory's catch skip the file.
            if (report == null) throw new Exception("Failed to parse scan file.");
            return report;
        }

        private void RefreshBinding()
        {
            // Setting null and then this again forces every binding to re-read its source, the
            // only way the non-notifying properties get refreshed.
            DataContext = null;
            DataContext = this;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// With three or more rows selected this still returns two, the first two in SelectedItems
        /// order, so Compare goes ahead with those instead of rejecting the selection.
        /// </summary>
        private HistoryItem[] GetSelectedTwo()
        {
            // DataGrid.SelectedItems returns an object collection
            return HistoryGrid.SelectedItems.Cast<object>()
                .OfType<HistoryItem>()
                .Take(2)
                .ToArray();
        }

        /// <summary>
        /// Returns null when nothing is selected; with several selected, the first in SelectedItems
        /// order wins.
        /// </summary>
        private HistoryItem GetSelectedOne()
        {
            return HistoryGrid.SelectedItems.Cast<object>()
                .OfType<HistoryItem>()
                .FirstOrDefault();
        }

        private void Compare_Click(object sender, RoutedEventArgs e)
        {
            var items = GetSelectedTwo();
            if (items.Length != 2)
            {
                MessageBox.Show(this, "Select exactly 2 scans to compare.", "AssetScope",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // SelectedItems follows click order, so the two are put newest first before the
            // Oldest -> Newest compare.
            items = items.OrderByDescending(i => i.Report.TimestampUtc).ToArray();
            // After the descending sort, index 0 is the newer scan and index 1 the older.
            var older = items[1].Report;
            var newer = items[0].Report;

            // A negative value means the project shrank: older 3 MB, newer 2 MB gives -1048576,
            // shown as "-1 MB".
            long deltaBytes = newer.TotalBytes - older.TotalBytes;

            // Unused count from stored JSON
            int olderUnused = older.SuspectedUnusedAssets?.Count ?? 0;
            // A report with a null list counts as 0 unused assets.
            int newerUnused = newer.SuspectedUnusedAssets?.Count ?? 0;
            int deltaUnused = newerUnused - olderUnused;

            // The "+#;-#;0" format gives 3 as "+3", -2 as "-2" and 0 as "0".
            CompareText =
                $"From {items[1].WhenLocal} → {items[0].WhenLocal}\n\n" +
                $"Total size: {FormatBytes(older.TotalBytes)} → {FormatBytes(newer.TotalBytes)}  (Δ {FormatBytesSigned(deltaBytes)})\n" +
                $"Suspected unused: {olderUnused} → {newerUnused}  (Δ {deltaUnused:+#;-#;0})";

            RefreshBinding();
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedOne();
            if (selected == null)
            {
                MessageBox.Show(this, "Select a scan first.", "AssetScope",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Export CSV",
                FileName = $"AssetScope_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                Filter = "CSV (*.csv)|*.csv",
                AddExtension = true,
                OverwritePrompt = true
            };

            // ShowDialog returns bool?; Cancel gives false and closing the dialog can give null,
            // and both leave without writing.
            if (dlg.ShowDialog(this) != true)
                return;

            var report = selected.Report;
            var sb = new StringBuilder();

            // Both sections share the same four columns; the Section column tells the rows apart.
            sb.AppendLine("Section,Type,Bytes,Path");

            foreach (var a in report.LargestAssets)
                sb.AppendLine($"Largest,{EscapeCsv(a.Type)},{a.Bytes},{EscapeCsv(a.Path)}");

            foreach (var a in report.SuspectedUnusedAssets)
                sb.AppendLine($"SuspectedUnused,{EscapeCsv(a.Type)},{a.Bytes},{EscapeCsv(a.Path)}");

            // Encoding.UTF8 writes a byte order mark at the start of the file.
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            MessageBox.Show(this, "Exported CSV.", "AssetScope", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ExportJson_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedOne();
            if (selected == null)
            {
                MessageBox.Show(this, "Select a scan first.", "AssetScope",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Export JSON",
                FileName = $"AssetScope_{DateTime.Now:yyyyMMdd_HHmmss}.json",
                Filter = "JSON (*.json)|*.json",
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dlg.ShowDialog(this) != true)
                return;

            // Default options write PascalCase property names, which LoadScanReport's
            // case-insensitive options can still read back.
            var json = JsonSerializer.Serialize(selected.Report, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dlg.FileName, json);

            MessageBox.Show(this, "Exported JSON.", "AssetScope", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Quotes a field only when it holds a quote, comma or line break, doubling inner quotes:
        /// a"b,c becomes "a""b,c".
        /// </summary>
        private static string EscapeCsv(string s)
        {
            if (s.Contains('"') || s.Contains(',') || s.Contains('\n') || s.Contains('\r'))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or reaches TB: 1536 gives "1.5 KB",
        /// 1023 gives "1023 B", and 2048 TB stays "2048 TB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            double v = bytes;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return $"{v:0.##} {units[i]}";
        }

        /// <summary>
        /// The sign is added separately because a negative input never enters FormatBytes' loop:
        /// -2048 would print "-2048 B" rather than "-2 KB".
        /// </summary>
        private static string FormatBytesSigned(long delta)
        {
            var sign = delta >= 0 ? "+" : "-";
            return sign + FormatBytes(Math.Abs(delta));
        }
    }

    /// <summary>
    /// Immutable row for the history grid; its display strings are computed once from the report in
    /// the constructor.
    /// </summary>
    public sealed class HistoryItem
    {
        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);
        public string WhenLocal { get; }
        public string TotalSizeHuman { get; }
        public int UnusedCount { get; }
        public ScanReport Report { get; }

        public HistoryItem(string filePath, ScanReport report)
        {
            FullPath = filePath;
            Report = report;

            // Converted to local time for display only; Compare sorts on the UTC value.
            WhenLocal = report.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            TotalSizeHuman = FormatBytes(report.TotalBytes);
            UnusedCount = report.SuspectedUnusedAssets?.Count ?? 0;
        }

        private static string FormatBytes(long bytes)
        {
            double v = bytes;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return $"{v:0.##} {units[i]}";
        }
    }
}
