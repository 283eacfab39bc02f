/*
 * Holds the last selected project path and the list of recent projects for the dashboard.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace AssetScopeDashboard
{
    public sealed class AppSettings
    {
        public string LastSelectedProjectPath { get; set; }

        public List<RecentProjectItem> RecentProjects { get; set; } = new List<RecentProjectItem>();
    }

}
