/*
 * Holds the data that setup code passes around: the chosen mode, directories and optional steps in
 * InstallPlan; a percent, status and optional log line in InstallProgress; and a record of
 * installed directories, any added PATH directory, the sample-mod flag and file paths in
 * InstalledManifest.
 */
using System.Collections.Generic;

namespace AzForgeSetup
{
    internal enum SetupMode
    {
        Player,
        Developer
    }

    internal sealed class InstallPlan
    {
        public string GameDir { get; set; } = string.Empty;
        public string SdkDir { get; set; } = string.Empty;
        public SetupMode Mode { get; set; }
        public bool InstallSampleMod { get; set; }
        public bool AddToPath { get; set; }
        public bool InstallVsCodeExt { get; set; }
        public bool IncludeVsVsix { get; set; }
    }

    internal sealed class InstallProgress
    {
        public int Percent { get; set; }
        public string Status { get; set; }
        public string? LogLine { get; set; }
    }

    internal sealed class InstalledManifest
    {
        public string GameDir { get; set; } = string.Empty;
        public string SdkDir { get; set; } = string.Empty;
        public string AddedPathDir { get; set; } = string.Empty;
        public bool InstalledSampleMod { get; set; }
        /// <summary>
        /// The list is created once and has no setter, so callers add entries to it rather than
        /// replacing it.
        /// </summary>
        public List<string> InstalledFiles { get; } = new List<string>();
    }
}
