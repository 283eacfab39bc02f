/*
 * Drives a WPF dashboard that lists saved Unity project folders, runs an external scanner process
 * on one of them and shows the resulting JSON report as size totals and two asset lists.
 * Everything is kept under a per-user AssetScope folder in local app data: settings.json holds the
 * recent-project list and last selection, scans/<sanitised path>/latest.json holds the newest
 * report, and a history subfolder collects timestamped copies when ProManager reports Pro. Loading
 * prefers the cached latest.json and falls back to a scan, and each successful load or scan goes
 * through LoadReportIntoUi, which sets _currentReport, the single report that exports, path
 * lookups and removal checks read. A FileSystemWatcher on license.txt and the
 * ProManager.ProChanged event both refresh the plan-dependent properties on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32; // OpenFolderDialog

namespace AssetScopeDashboard
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Per-user root under local app data. It holds settings.json, license.txt and the scans
        /// tree built by GetLatestScanPath and GetHistoryDir.
        /// </summary>
        private readonly string _appDataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AssetScope");

        /// <summary>
        /// The scanner is expected in a scanner subfolder beside the running executable.
        /// ScanAndLoadAsync checks that it exists before every scan and stops with an error dialog
        /// if it is missing.
        /// </summary>
        private readonly string _scannerExePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scanner", "AssetScopeScanner.exe");

        private bool _hasLoadedProject = false;

        // ===== UI Models =====
        public ObservableCollection<RecentProjectItem> RecentProjects { get; } = new();
        /// <summary>
        /// Rows for the two dashboard lists. LoadReportIntoUi clears and refills both from the
        /// report, and ClearDashboard empties them.
        /// </summary>
        public ObservableCollection<ScanAssetRow> LargestAssets { get; } = new();
        public ObservableCollection<ScanAssetRow> SuspectedUnusedAssets { get; } = new();

        private RecentProjectItem? _selectedProject;
        /// <summary>
        /// The setter raises PropertyChanged every time, even when the value is unchanged. Several
        /// methods assign it as a side effect, including AddOrPromoteRecent, PromoteRecent,
        /// LoadProject and RemoveProject_Click, and SaveSettingsFromUi stores its path as the last
        /// selection.
        /// </summary>
        public RecentProjectItem? SelectedProject
        {
            get => _selectedProject;
            set { _selectedProject = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The report shown on screen, or null when none is loaded. It is assigned only in
        /// LoadReportIntoUi and cleared only in ClearDashboard, which keeps it in step with the
        /// lists and the summary.
        /// </summary>
        private ScanReport? _currentReport;

        private string _headerLine =
            "Select a project on the left, then click Load Project.";
        public string HeaderLine
        {
            get => _headerLine;
            set { _headerLine = value; OnPropertyChanged(); }
        }

        private string _statusLine =
            "Tip: Add your Unity project folder (the one containing Assets/ProjectSettings/Packages).";
        public string StatusLine
        {
            get => _statusLine;
            set { _statusLine = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// True once a report is on screen. RemoveProject_Click uses it to decide whether the
        /// dashboard has to be cleared.
        /// </summary>
        public bool HasLoadedProject
        {
            get => _hasLoadedProject;
            set { _hasLoadedProject = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The summary texts start as a dash and go back to it whenever RefreshSummary or
        /// ClearDashboard runs without a report.
        /// </summary>
        private string _totalSizeHuman = "—";

        public string TotalSizeHuman
        {
            get => _totalSizeHuman;
            set { _totalSizeHuman = value; OnPropertyChanged(); }
        }

        private string _unusedCountHuman = "—";

        public string UnusedCountHuman
        {
            get => _unusedCountHuman;
            set { _unusedCountHuman = value; OnPropertyChanged(); }
        }

        private string _largestAssetHuman = "—";

        public string LargestAssetHuman
        {
            get => _largestAssetHuman;
            set { _largestAssetHuman = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// These three are computed from ProManager and have no backing field, so nothing raises
        /// their change notifications automatically. The constructor, the ProChanged handler and
        /// OnLicenseChanged each raise all three by name after the plan may have changed.
        /// </summary>
        public string ProBadge => $"Plan: {ProManager.ProStatus}";
        public bool IsPro => ProManager.IsPro;
        public string UpgradeButtonText => ProManager.IsPro ? "You are on Pro" : "Upgrade to Pro";

        public MainWindow()
        {
            InitializeComponent();
            // Bindings in the window resolve against this instance, which is why the window
            // implements INotifyPropertyChanged itself.
            DataContext = this;

            // Both folders are created up front, so later writes of settings and scan caches find
            // their parent directory in place. CreateDirectory does nothing when the folder
            // already exists.
            Directory.CreateDirectory(_appDataDir);
            Directory.CreateDirectory(Path.Combine(_appDataDir, "scans"));

            // Subscribe to Pro status changes
            ProManager.ProChanged += () => Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke runs these notifications on the UI thread, whichever thread
                // raises ProChanged.
                OnPropertyChanged(nameof(ProBadge));
                OnPropertyChanged(nameof(IsPro));
                OnPropertyChanged(nameof(UpgradeButtonText));
            });

            // Watch license file for changes
            StartLicenseWatcher();

            // Settings load first so that the recent list exists before
            // AutoLoadLastProjectIfPossible looks up the last selected path in it.
            LoadSettingsIntoUi();
            ProManager.LoadFromDisk();

            // These are raised once after LoadFromDisk, so bindings read the plan state loaded
            // from disk rather than any earlier value.
            OnPropertyChanged(nameof(ProBadge));
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(UpgradeButtonText));

            AutoLoadLastProjectIfPossible();
            // If the auto-load showed a cached report, LoadReportIntoUi has already filled the
            // summary and this repeats it. Otherwise _currentReport is null and all three summary
            // texts stay as dashes.
            RefreshSummary(_currentReport);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposing stops the watcher from raising events after the window is gone. Any error
            // while disposing is ignored, so closing always continues.
            try { _licenseWatcher?.Dispose(); } catch { }
            base.OnClosed(e);
        }

        /// <summary>
        /// Gate for Pro-only actions. It returns true straight away on Pro; otherwise it shows a
        /// dialog naming the feature and returns false so that the caller stops.
        /// </summary>
        private bool RequirePro(string featureName)
        {
            if (ProManager.IsPro)
                return true;

            MessageBox.Show(this,
                $"{featureName} is a Pro feature.\n\nPro unlocks:\n• Unlimited projects\n• Scan history\n• Export CSV/JSON\n• Compare scans",
                "AssetScope Pro",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return false;
        }

        private FileSystemWatcher? _licenseWatcher;

        /// <summary>
        /// Watches only license.txt in the app data folder. Creation, edits, deletion and renames
        /// all funnel into OnLicenseChanged, which reloads the plan and updates the UI.
        /// </summary>
        private void StartLicenseWatcher()
        {
            // The FileSystemWatcher constructor throws when its directory does not exist, so the
            // directory is created first.
            Directory.CreateDirectory(_appDataDir);

            _licenseWatcher = new FileSystemWatcher(_appDataDir)
            {
                Filter = "license.txt",
                NotifyFilter =
                NotifyFilters.FileName
                | NotifyFilters.Size
                | NotifyFilters.LastWrite
                | NotifyFilters.CreationTime
            };

            _licenseWatcher.Created += (_, __) => OnLicenseChanged();
            _licenseWatcher.Changed += (_, __) => OnLicenseChanged();
            _licenseWatcher.Deleted += (_, __) => OnLicenseChanged();
            _licenseWatcher.Renamed += (_, __) => OnLicenseChanged();

            _licenseWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Time of the last accepted watcher event. It starts at MinValue, so the first event
        /// always passes the 200 ms check.
        /// </summary>
        private DateTime _lastLicenseRefreshUtc = DateTime.MinValue;

        private void OnLicenseChanged()
        {
            // Guard: ignore bursts of watcher events
            var now = DateTime.UtcNow;

            // One save can raise several watcher events in a row, so any event within 200 ms of
            // the last accepted one is dropped. Example: a Changed event at t=0 ms is handled, a
            // second one at t=30 ms returns here, and one at t=250 ms is handled again.
            if ((now - _lastLicenseRefreshUtc).TotalMilliseconds < 200)
                return;

            _lastLicenseRefreshUtc = now;

            // Marshal to UI thread
            Dispatcher.Invoke(() =>
            {
                // Capturing the plan before the reload lets the status line report only real
                // transitions. If the plan is the same before and after, the status line is left
                // as it was.
                var wasPro = ProManager.IsPro;

                ProManager.LoadFromDisk();

                OnPropertyChanged(nameof(ProBadge));
                OnPropertyChanged(nameof(IsPro));
                OnPropertyChanged(nameof(UpgradeButtonText));

                if (wasPro && !ProManager.IsPro)
                    StatusLine = "License removed. Switched to Free.";
                else if (!wasPro && ProManager.IsPro)
                    StatusLine = "Pro enabled.";
            });
        }

        // =========================================================
        // Projects
        // =========================================================

        private void AddProject_Click(object sender, RoutedEventArgs e)
        {
            // Free limit: 1 project
            if (!ProManager.IsPro && RecentProjects.Count >= 1)
            {
                // On the free plan, once one project is saved, this stops before the folder picker
                // ever opens.
                MessageBox.Show(this,
                    "Free supports 1 saved project.\n\nUpgrade to Pro for unlimited projects + history + exports.",
                    "AssetScope",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var folder = PickFolderWithOpenFolderDialog();
            if (string.IsNullOrWhiteSpace(folder)) return;

            // GetFullPath turns the folder into one absolute form, so the case-insensitive
            // comparisons in AddOrPromoteRecent can match it against saved entries.
            folder = Path.GetFullPath(folder);

            // Only the three top-level folders are checked. The first one found missing becomes
            // the reason shown in the dialog.
            if (!LooksLikeUnityProject(folder, out var reason))
            {
                MessageBox.Show(this,
                    $"That folder doesn't look like a Unity project.\n\nReason: {reason}\n\n" +
                    "Pick the folder that contains Assets/, ProjectSettings/, and Packages/.",
                    "AssetScope",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Free should not accumulate multiple entries anyway
            // (we already prevent adding >1), but keep the same logic:
            AddOrPromoteRecent(folder);

            // Settings are written at once, so the new entry survives even if the app closes
            // before any scan.
            SaveSettingsFromUi();

            StatusLine = "Project added. Select it and click Load Project.";
        }

        private void LoadProject_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedProject == null)
            {
                MessageBox.Show(this, "Select a project from the list first.", "AssetScope", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A saved path can outlive its folder. Checking here avoids reading a cache or
            // starting a scan for a path that is gone.
            if (!Directory.Exists(SelectedProject.ProjectPath))
            {
                MessageBox.Show(this, "That project folder no longer exists.", "AssetScope", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            LoadProject(SelectedProject.ProjectPath);
        }

        private void RemoveProject_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedProject == null) return;

            // The path and the loaded state are captured before the removal, because removing the
            // entry moves SelectedProject to another item.
            var removedPath = SelectedProject.ProjectPath;
            // The loaded project is recognised by the loaded report's project path, ignoring case.
            var wasLoaded = HasLoadedProject && string.Equals(_currentReport?.ProjectPath, removedPath, StringComparison.OrdinalIgnoreCase);

            RecentProjects.Remove(SelectedProject);
            // The selection moves to the new first entry, or to null when the list is now empty.
            SelectedProject = RecentProjects.FirstOrDefault();

            SaveSettingsFromUi();

            // The dashboard is cleared only when the removed entry is the project whose report is
            // shown. Removing any other entry leaves the current report on screen.
            if (wasLoaded)
            {
                ClearDashboard("Project removed.");
                StatusLine = "Removed the loaded project. Select another project to load.";
            }
            else
            {
                StatusLine = $"Removed: {removedPath}";
            }
        }

        /// <summary>
        /// This is async void because it is an event handler. ScanAndLoadAsync catches errors from
        /// the scan run itself and shows them in a dialog.
        /// </summary>
        private async void Rescan_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedProject == null)
            {
                // Unlike Load Project, Rescan with nothing selected or with a missing folder also
                // wipes the dashboard, so stale results are not left beside the warning.
                ClearDashboard("No project selected.");
                StatusLine = "Select a project (or Add Project) to scan.";
                return;
            }

            if (!Directory.Exists(SelectedProject.ProjectPath))
            {
                ClearDashboard("Project folder not found.");
                StatusLine = "That project folder no longer exists. Remove it or Add Project again.";
                return;
            }

            // Always runs the scanner and ignores any cached latest.json.
            await ScanAndLoadAsync(SelectedProject.ProjectPath);
        }

        private void OpenProject_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedProject == null) return;

            var path = SelectedProject.ProjectPath;
            if (!Directory.Exists(path)) return;

            // With shell execution, a folder path opens in the shell's default handler for
            // folders.
            var psi = new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            };

            Process.Start(psi);
        }

        // =========================================================
        // Pro actions
        // =========================================================

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to unlock on Pro. Otherwise ProUnlockWindow runs as a modal dialog owned by
            // this window.
            if (ProManager.IsPro) return;

            var win = new ProUnlockWindow
            {
                Owner = this
            };

            var ok = win.ShowDialog();
            // ShowDialog returns bool?, so only an explicit true counts as success. This method
            // raises no plan-property notifications itself.
            if (ok == true)
            {
                StatusLine = "Pro unlocked.";
            }
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            if (!RequirePro("Export")) return;
            ExportCurrentScan("csv");
        }

        private void ExportJson_Click(object sender, RoutedEventArgs e)
        {
            if (!RequirePro("Export")) return;
            ExportCurrentScan("json");
        }

        private void History_Click(object sender, RoutedEventArgs e)
        {

            // RequirePro runs before the selection check, so a free user gets the Pro message even
            // when no project is selected.
            if (!RequirePro("Scan History"))
                return;

            if (SelectedProject == null)
                return;

            // The history folder is per project and uses the same sanitised path as the
            // latest.json cache.
            var historyDir = GetHistoryDir(SelectedProject.ProjectPath);

            // Open the history dialog for this project
            var win = new HistoryWindow(SelectedProject.ProjectPath, historyDir)
            {
                Owner = this
            };

            win.ShowDialog();
        }

        // =========================================================
        // Context menu / double click actions
        // =========================================================

        private void LargestGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Both grids handle a double click the same way: the selected row's Unity-relative
            // path is resolved against the loaded project and shown in Explorer.
            if (sender is DataGrid dg && dg.SelectedItem is ScanAssetRow row)
                OpenAssetInExplorer(row.Path);
        }

        private void UnusedGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is DataGrid dg && dg.SelectedItem is ScanAssetRow row)
                OpenAssetInExplorer(row.Path);
        }

        /// <summary>
        /// Selecting the row under the cursor on right-button down makes grid.SelectedItem match
        /// the row that was clicked. The context menu items read that selection through
        /// GetSelectedRowFromContextMenu.
        /// </summary>
        private void DataGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not DataGrid grid) return;

            DependencyObject dep = (DependencyObject)e.OriginalSource;

            // The walk ends at null when the click lands outside any row, such as on a header or
            // empty space, and the selection is then left unchanged.
            while (dep != null && dep is not DataGridRow)
                dep = VisualTreeHelper.GetParent(dep);

            if (dep is DataGridRow row)
            {
                grid.SelectedItem = row.Item;
                row.IsSelected = true;
            }
        }

        private void OpenContainingFolder_Click(object sender, RoutedEventArgs e)
        {
            // This is the same Explorer selection as OpenAssetInExplorer, but the row comes from
            // the context menu's grid instead of a double click.
            var row = GetSelectedRowFromContextMenu(sender);
            if (row == null) return;

            var fullPath = GetFullAssetPath(row.Path);
            if (fullPath == null) return;

            if (!File.Exists(fullPath))
            {
                MessageBox.Show(this, "File not found:\n" + fullPath, "AssetScope",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // /select, followed by the quoted path opens the containing folder with the file
            // highlighted. The quotes keep a path that has spaces as one argument.
            var psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{fullPath}\"",
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        private void CopyFullPath_Click(object sender, RoutedEventArgs e)
        {
            var row = GetSelectedRowFromContextMenu(sender);
            if (row == null) return;

            var fullPath = GetFullAssetPath(row.Path);
            // A full path exists only while a report is loaded and its folder is present.
            // Otherwise GetFullAssetPath returns null and nothing is copied.
            if (fullPath == null) return;

            Clipboard.SetText(fullPath);
            StatusLine = "Copied full path to clipboard.";
        }

        private void CopyUnityPath_Click(object sender, RoutedEventArgs e)
        {
            var row = GetSelectedRowFromContextMenu(sender);
            if (row == null) return;

            // Copies the path exactly as stored in the report, with forward slashes. This needs no
            // loaded project folder.
            Clipboard.SetText(row.Path);
            StatusLine = "Copied Unity path to clipboard.";
        }

        /// <summary>
        /// Follows the chain from the MenuItem to its parent ContextMenu, then to the menu's
        /// PlacementTarget grid and that grid's selected item. Any other shape, such as a MenuItem
        /// nested in a submenu, gives null and the caller does nothing.
        /// </summary>
        private ScanAssetRow? GetSelectedRowFromContextMenu(object sender)
        {
            if (sender is not MenuItem mi) return null;
            if (mi.Parent is not ContextMenu cm) return null;
            if (cm.PlacementTarget is not DataGrid grid) return null;
            return grid.SelectedItem as ScanAssetRow;
        }

        /// <summary>
        /// Returns null when no report is loaded or its project folder is gone. Unity paths use '/'
        /// and are turned into OS separators before being joined to the loaded report's root.
        /// </summary>
        private string? GetFullAssetPath(string unityPath)
        {
            if (_currentReport == null) return null;

            var projectRoot = _currentReport.ProjectPath;
            if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot))
                return null;

            // Example: root D:\Proj and Unity path Assets/Art/tree.png give
            // D:\Proj\Assets\Art\tree.png. This method does not check that the file exists; its
            // callers do.
            var normalized = unityPath.Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(projectRoot, normalized);
        }

        private void OpenAssetInExplorer(string unityPath)
        {
            // A missing report or project folder returns silently. A missing file shows a message
            // instead of opening Explorer.
            var fullPath = GetFullAssetPath(unityPath);
            if (fullPath == null) return;

            if (!File.Exists(fullPath))
            {
                MessageBox.Show(this, "File not found:\n" + fullPath, "AssetScope",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{fullPath}\"",
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        // =========================================================
        // Export Report
        // =========================================================

        private void ExportCurrentScan(string kind)
        {
            // A loaded report is required here; the click handlers have already applied the Pro
            // gate.
            if (_currentReport == null)
            {
                MessageBox.Show(this, "No scan loaded.", "AssetScope", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The suggested name follows the pattern AssetScope_yyyyMMdd_HHmmss in local time.
            // OverwritePrompt asks before an existing file is replaced.
            var dlg = new SaveFileDialog
            {
                Title = kind == "csv" ? "Export CSV" : "Export JSON",
                FileName = $"AssetScope_{DateTime.Now:yyyyMMdd_HHmmss}.{kind}",
                Filter = kind == "csv"
                                ? "CSV (*.csv)|*.csv"
                                : "JSON (*.json)|*.json",
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dlg.ShowDialog(this) != true) return;

            // JSON export writes the whole report object with the default System.Text.Json naming,
            // indented. The CSV path below covers only the two asset lists.
            if (kind == "json")
            {
                var json = JsonSerializer.Serialize(_currentReport, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(dlg.FileName, json);
                StatusLine = "Exported JSON.";
                return;
            }

            // CSV
            var sb = new StringBuilder();
            // One header row, then one row per asset, with a Section column telling the two lists
            // apart. An asset that is in both lists appears twice.
            sb.AppendLine("Section,Type,Bytes,Path");

            foreach (var a in _currentReport.LargestAssets)
                sb.AppendLine($"Largest,{EscapeCsv(a.Type)},{a.Bytes},{EscapeCsv(a.Path)}");

            foreach (var a in _currentReport.SuspectedUnusedAssets)
                sb.AppendLine($"SuspectedUnused,{EscapeCsv(a.Type)},{a.Bytes},{EscapeCsv(a.Path)}");

            // Passing Encoding.UTF8 makes WriteAllText write a byte-order mark before the text.
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            StatusLine = "Exported CSV.";
        }

        /// <summary>
        /// Quotes a field only when it holds a quote, a comma or a line break, and doubles any
        /// inner quotes. Example: a,b becomes "a,b" and 5" disc becomes "5"" disc"; a plain value
        /// is returned unchanged.
        /// </summary>
        private static string EscapeCsv(string s)
        {
            if (s.Contains('"') || s.Contains(',') || s.Contains('\n') || s.Contains('\r'))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // =========================================================
        // Load / Scan
        // =========================================================

        private void LoadProject(string projectPath)
        {
            // Registering or promoting the project first puts it at the top of the recents and
            // saves settings before any scan, so the entry persists even if loading fails.
            AddOrPromoteRecent(projectPath);
            SaveSettingsFromUi();

            SelectedProject = RecentProjects.FirstOrDefault(p =>
                p.ProjectPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase));

            // A readable cached report is shown without scanning. If reading or parsing fails, the
            // exception is swallowed and a fresh scan starts instead.
            var latest = GetLatestScanPath(projectPath);
            if (File.Exists(latest))
            {
                try
                {
                    var report = LoadScanReport(latest);
                    LoadReportIntoUi(report);
                    StatusLine = "Loaded previous scan. Click Rescan to update.";
                    return;
                }
                catch { }
            }

            // The scan is started without awaiting. ScanAndLoadAsync disables the window itself
            // and reports its own errors.
            _ = ScanAndLoadAsync(projectPath);
        }

        /// <summary>
        /// Resets every dashboard field to its empty state and drops _currentReport, so exports and
        /// path lookups behave as if nothing was loaded.
        /// </summary>
        private void ClearDashboard(string header = "No project loaded.")
        {
            HeaderLine = header;
            HasLoadedProject = false;

            LargestAssets.Clear();
            SuspectedUnusedAssets.Clear();

            TotalSizeHuman = "—";
            UnusedCountHuman = "—";
            LargestAssetHuman = "—";

            _currentReport = null;
        }

        private async Task ScanAndLoadAsync(string projectPath)
        {
            // Both checks run before the window is disabled, so failing either one leaves the UI
            // usable and the dashboard untouched.
            if (!File.Exists(_scannerExePath))
            {
                MessageBox.Show(this,
                    $"Scanner not found:\n{_scannerExePath}\n\nMake sure you publish/bundle scanner into a 'scanner' folder next to the dashboard EXE.",
                    "AssetScope",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (!LooksLikeUnityProject(projectPath, out var reason))
            {
                MessageBox.Show(this,
                    $"Project path no longer looks like a Unity project.\nReason: {reason}",
                    "AssetScope",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The whole window is disabled during the scan, so no second scan or project
                // change can start meanwhile. The finally block re-enables it on every path out of
                // the try.
                IsEnabled = false;
                Title = "AssetScope (Scanning...)";
                StatusLine = "Scanning... (this can take a while on large projects)";

                // Scanner writes directly to cache (latest.json)
                var latestPath = GetLatestScanPath(projectPath);
                // The scanner writes its report straight to the cache path, so that path's
                // per-project folder has to exist before launch.
                Directory.CreateDirectory(Path.GetDirectoryName(latestPath)!);

                // ArgumentList passes the project path and the output path as two separate
                // arguments, with quoting handled for spaces. No shell and no console window are
                // used.
                var psi = new ProcessStartInfo
                {
                    FileName = _scannerExePath,
                    ArgumentList = { projectPath, latestPath },
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                using var proc = Process.Start(psi);
                if (proc == null) throw new Exception("Failed to start scanner.");

                // Awaiting keeps the UI thread free while the scanner runs. A nonzero exit code is
                // treated as failure, and the report file is then not read.
                await proc.WaitForExitAsync();

                if (proc.ExitCode != 0)
                    throw new Exception($"Scanner exited with code {proc.ExitCode}.");

                // Load what scanner wrote
                var report = LoadScanReport(latestPath);
                LoadReportIntoUi(report);

                // If Pro: save a timestamped snapshot too (feature unlock)
                if (ProManager.IsPro)
                {
                    // On Pro, the freshly written latest.json is also copied into history under a
                    // UTC stamp in yyyyMMdd-HHmmss form. Two scans in the same second share a
                    // name, and the later copy replaces the earlier one. A failed copy is ignored,
                    // so the scan still counts as complete.
                    var cacheDir = GetHistoryDir(projectPath);
                    Directory.CreateDirectory(cacheDir);

                    var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                    var dest = Path.Combine(cacheDir, $"{stamp}.json");

                    try { File.Copy(latestPath, dest, overwrite: true); } catch { }
                }

                // update recents timestamp
                var item = RecentProjects.FirstOrDefault(p =>
                    p.ProjectPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase));
                // The recent entry takes the report's own timestamp and moves to the top of the
                // list.
                if (item != null)
                {
                    item.LastScanUtc = report.TimestampUtc;
                    PromoteRecent(item);
                }

                SaveSettingsFromUi();
                StatusLine = "Scan complete.";
            }
            catch (Exception ex)
            {
                // Start failures, nonzero exits and unreadable reports all land here with their
                // message. When the failure happens before LoadReportIntoUi, the previously shown
                // report stays on screen.
                MessageBox.Show(this, ex.Message, "Scan failed", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusLine = "Scan failed.";
            }
            finally
            {
                Title = "AssetScope";
                IsEnabled = true;
            }
        }

        private static ScanReport LoadScanReport(string path)
        {
            var json = File.ReadAllText(path);
            // Property names match regardless of case. A file holding the JSON literal null gives
            // a null result, which becomes an exception; read and parse errors propagate to the
            // caller.
            var report = JsonSerializer.Deserialize<ScanReport>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            if (report == null) throw new Exception("Failed to parse scan file.");
            return report;
        }

        private void LoadReportIntoUi(ScanReport report)
        {
            // Clearing before refilling means the lists only ever show the rows of one report.
            _currentReport = report;

            // The header joins the project path, the total size and the scan time in the invariant
            // u format, which ends in Z.
            HeaderLine = $"{report.ProjectPath} • {FormatBytes(report.TotalBytes)} • {report.TimestampUtc:u}";
            HasLoadedProject = true;

            LargestAssets.Clear();
            SuspectedUnusedAssets.Clear();

            foreach (var a in report.LargestAssets)
                LargestAssets.Add(new ScanAssetRow(a));

            foreach (var a in report.SuspectedUnusedAssets)
                SuspectedUnusedAssets.Add(new ScanAssetRow(a));

            RefreshSummary(report);
        }

        private void RefreshSummary(ScanReport? report = null)
        {
            if (report == null)
            {
                TotalSizeHuman = "—";
                UnusedCountHuman = "—";
                LargestAssetHuman = "—";
                return;
            }

            TotalSizeHuman = FormatBytes(report.TotalBytes);
            // A null list counts as 0 items rather than failing.
            UnusedCountHuman = $"{report.SuspectedUnusedAssets?.Count ?? 0} items";

            // The largest entry is found by sorting on Bytes, so the list order is not relied on.
            // Ties keep the earlier entry because the sort is stable. A null list, an empty list
            // or a blank path shows a dash. Example: a Texture of 2,621,440 bytes at
            // Assets/Big/sky.png shows 2.5 MB • Texture • sky.png.
            var biggest = report.LargestAssets?.OrderByDescending(a => a.Bytes).FirstOrDefault();
            LargestAssetHuman = biggest == null || string.IsNullOrWhiteSpace(biggest.Path)
                ? "—"
                : $"{FormatBytes(biggest.Bytes)} • {biggest.Type} • {Path.GetFileName(biggest.Path)}";
        }

        // =========================================================
        // Settings
        // =========================================================

        private string SettingsPath => Path.Combine(_appDataDir, "settings.json");

        /// <summary>
        /// Rebuilds the recent list from disk and selects its first entry.
        /// AutoLoadLastProjectIfPossible restores the last selected project afterwards.
        /// </summary>
        private void LoadSettingsIntoUi()
        {
            RecentProjects.Clear();

            var s = LoadSettings();
            foreach (var p in s.RecentProjects)
                RecentProjects.Add(p);

            SelectedProject = RecentProjects.FirstOrDefault();
        }

        private void SaveSettingsFromUi()
        {
            // The whole list is written each time in its current order, so a project's position in
            // the list is the recency order that gets saved.
            var s = new AppSettings
            {
                RecentProjects = RecentProjects.ToList(),
                LastSelectedProjectPath = SelectedProject?.ProjectPath
            };

            Directory.CreateDirectory(_appDataDir);
            // Overwrites settings.json in full. A write failure throws to the caller.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        }

        private AppSettings LoadSettings()
        {
            try
            {
                // A missing, unreadable or malformed settings file, or one holding null, gives a
                // fresh default AppSettings instead of an error.
                if (!File.Exists(SettingsPath)) return new AppSettings();
                var json = File.ReadAllText(SettingsPath);
                return JsonSerializer.Deserialize<AppSettings>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                ) ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }

        private void AutoLoadLastProjectIfPossible()
        {
            // Reads the settings a second time for the last selected path. If that path is still
            // in the recent list, it is selected and its cached scan is shown; this method never
            // starts the scanner.
            var s = LoadSettings();
            if (string.IsNullOrWhiteSpace(s.LastSelectedProjectPath)) return;

            var last = s.LastSelectedProjectPath;
            var item = RecentProjects.FirstOrDefault(p =>
                p.ProjectPath.Equals(last, StringComparison.OrdinalIgnoreCase));

            if (item == null) return;

            SelectedProject = item;

            var latest = GetLatestScanPath(item.ProjectPath);
            if (File.Exists(latest))
            {
                try
                {
                    var report = LoadScanReport(latest);
                    LoadReportIntoUi(report);

                    StatusLine = "Loaded last project (cached scan). Click Rescan to update.";
                }
                catch
                {
                    StatusLine = "Loaded last project. Click Load Project to scan.";
                }
            }
            else
            {
                StatusLine = "Loaded last project. Click Load Project to scan.";
            }
        }

        private void AddOrPromoteRecent(string projectPath)
        {
            // Paths compare ignoring case, so the same folder with different capitalisation reuses
            // the existing entry. A known entry moves to the top; a new one is inserted at index 0
            // with no scan time. Either way it becomes the selection.
            var existing = RecentProjects.FirstOrDefault(p =>
                p.ProjectPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                PromoteRecent(existing);
                SelectedProject = existing;
                return;
            }

            var item = new RecentProjectItem { ProjectPath = projectPath, LastScanUtc = null };
            RecentProjects.Insert(0, item);
            SelectedProject = item;
        }

        private void PromoteRecent(RecentProjectItem item)
        {
            var idx = RecentProjects.IndexOf(item);
            // Index 0 means the item is already first, and -1 means it is not in the list. Both
            // return without touching the selection.
            if (idx <= 0) return;

            RecentProjects.RemoveAt(idx);
            RecentProjects.Insert(0, item);
            SelectedProject = item;
        }

        private string GetLatestScanPath(string projectPath)
        {
            var safe = MakeFileNameSafe(projectPath);
            return Path.Combine(_appDataDir, "scans", safe, "latest.json");
        }

        // History folder (only used when Pro)
        private string GetHistoryDir(string projectPath)
        {
            var safe = MakeFileNameSafe(projectPath);
            return Path.Combine(_appDataDir, "scans", safe, "history");
        }

        // =========================================================
        // Validation + Folder picker
        // =========================================================

        private static bool LooksLikeUnityProject(string folder, out string reason)
        {
            // Only the existence of the three folders is checked, in this order. The first missing
            // one sets the reason.
            var assets = Path.Combine(folder, "Assets");
            var projSettings = Path.Combine(folder, "ProjectSettings");
            var packages = Path.Combine(folder, "Packages");

            if (!Directory.Exists(assets)) { reason = "Missing Assets/"; return false; }
            if (!Directory.Exists(projSettings)) { reason = "Missing ProjectSettings/"; return false; }
            if (!Directory.Exists(packages)) { reason = "Missing Packages/"; return false; }

            reason = "OK";
            return true;
        }

        private static string? PickFolderWithOpenFolderDialog()
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Select your Unity project folder (contains Assets, ProjectSettings, Packages)."
            };

            // ShowDialog returns bool?, so cancelling or closing the dialog gives null here.
            // AddProject_Click treats null as no choice.
            var ok = dialog.ShowDialog();
            if (ok != true) return null;

            return dialog.FolderName;
        }

        private static string MakeFileNameSafe(string input)
        {
            // Characters that are invalid in file names are replaced with '_'. ':', '\' and '/'
            // are also replaced explicitly, so a whole path collapses into one folder name.
            var invalid = Path.GetInvalidFileNameChars();
            return new string(input.Select(ch => invalid.Contains(ch) ? '_' :
                (ch == ':' || ch == '\\' || ch == '/' ? '_' : ch)).ToArray());
        }

        private static string FormatBytes(long bytes)
        {
            // Divides by 1024 until the value is under 1024 or the unit reaches TB, then prints at
            // most two decimals. Example: 1536 gives 1.5 KB and 1,000,000 gives 976.56 KB. Values
            // below 1024, negatives included, stay in B.
            double val = bytes;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int u = 0;
            while (val >= 1024 && u < units.Length - 1) { val /= 1024; u++; }
            return $"{val:0.##} {units[u]}";
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument. The Pro properties have no setter, so their names are passed explicitly with
        /// nameof.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
