/*
 * Bindable entry for a recent project, labelled by folder name and last scan time. Setting
 * LastScanUtc raises change notifications for itself and for DisplayName, since the label depends
 * on it. Setting ProjectPath raises none.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AssetScopeDashboard
{
    public sealed class RecentProjectItem : INotifyPropertyChanged
    {
        public string ProjectPath { get; set; } = "";
        private DateTime? _lastScanUtc;
        public DateTime? LastScanUtc
        {
            get => _lastScanUtc;
            set
            {
                _lastScanUtc = value;
                OnPropertyChanged(nameof(LastScanUtc));
                OnPropertyChanged(nameof(DisplayName));
            }
        }
        public string DisplayName
        {
            get
            {
                // friendly label: folder name + last scan date
                var folder = System.IO.Path.GetFileName(ProjectPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
                // Trailing separators are trimmed first, so "C:\Games\MyProj\" gives "MyProj"; a
                // path with no usable last segment falls back to the full path.
                if (string.IsNullOrWhiteSpace(folder)) folder = ProjectPath;

                // The time is stored in UTC but shown in local time to the minute.
                var ts = LastScanUtc is null
                    ? ""
                    : $" (scanned {LastScanUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm})";

                return $"{folder}{ts}";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

}
