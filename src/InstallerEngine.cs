/*
 * Installs, detects and removes a mod loader and its developer kit for a Windows game, entirely
 * per user under the current user's registry hive and local app data. InstallAsync unpacks folders
 * of an embedded zip into the game and SDK folders and records every written path. It then saves
 * those paths to a plain key=value manifest and registers an uninstall entry. LoadExistingManifest
 * reads that manifest back, or rebuilds a partial one from registry values. UninstallAsync deletes
 * the recorded files, prunes empty folders and undoes the PATH and registry changes. When it runs
 * from the copied uninstaller, ScheduleSelfDeleteIfUninstaller removes that executable after the
 * process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AzForgeSetup
{
    internal static class InstallerEngine
    {
        public const string AppName = "AzForge";
        public const string DocsUrl = "https://melmedor.github.io/AzForge/docs/index.html#/overview";
        /// <summary>
        /// Holds the GameDirectory and SdkDirectory values. InstallAsync writes them, the Detect
        /// methods and the manifest fallback read them, and UninstallAsync deletes the whole key.
        /// </summary>
        public const string TemplatesRegKey = @"Software\AzForge\Templates";
        /// <summary>
        /// Opened under HKEY_CURRENT_USER, not the machine hive, so registering the uninstaller
        /// needs no elevation.
        /// </summary>
        public const string UninstallRegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AzForge";

        /// <summary>
        /// The zip is laid out in top-level folders core/, samplemod/, sdk/, vs/ and vscode/.
        /// InstallAsync extracts each one by passing its folder name as the prefix to
        /// ExtractPrefix.
        /// </summary>
        private const string PayloadResourceName = "AzForgeSetup.payload.zip";

        /// <summary>
        /// Used only by BroadcastEnvironmentChange. lParam is marshalled as a string so the
        /// "Environment" area name can be passed directly.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, string lParam, uint fuFlags, uint uTimeout, out UIntPtr lpdwResult);

        public static string AppVersion
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "0.1.0";
            }
        }

        /// <summary>
        /// The manifest and the copied uninstaller executable live here, outside both the game and
        /// SDK folders.
        /// </summary>
        public static string UninstallDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName, "Uninstall");

        public static string UninstallExePath => Path.Combine(UninstallDir, "AzForge-Uninstall.exe");
        public static string ManifestPath => Path.Combine(UninstallDir, "install-manifest.cfg");

        /// <summary>
        /// True when the running executable is the copy that SaveManifestAndRegisterUninstaller
        /// placed in UninstallDir. UninstallAsync and ScheduleSelfDeleteIfUninstaller use this to
        /// decide who deletes that file. The comparison ignores case, matching Windows path rules.
        /// </summary>
        public static bool IsRunningFromUninstallLocation()
        {
            var self = Assembly.GetExecutingAssembly().Location;
            return !string.IsNullOrEmpty(self) &&
                   self.Equals(UninstallExePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any failure while querying the token is reported as not elevated rather than thrown.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests writability by actually creating a file, since attribute checks cannot reveal ACL
        /// denials. A target that does not exist yet is tested at its nearest existing ancestor.
        /// </summary>
        public static bool CanWriteDirectory(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir))
                return false;

            try
            {
                string checkDir = dir;
                // Walks up until a folder exists. For example, C:\Games\New\Sub, where only
                // C:\Games exists, is checked at C:\Games. At a root, GetDirectoryName returns
                // null and the loop stops; a parent equal to the child is a second guard against
                // looping forever.
                while (!string.IsNullOrEmpty(checkDir) && !Directory.Exists(checkDir))
                {
                    var parent = Path.GetDirectoryName(checkDir);
                    if (parent == checkDir)
                        break;
                    checkDir = parent;
                }

                if (string.IsNullOrEmpty(checkDir) || !Directory.Exists(checkDir))
                    return false;

                // A random GUID name avoids clashing with an existing file. The file is created
                // and deleted at once, so nothing is left behind on success.
                string testFile = Path.Combine(checkDir, ".azforge_perm_" + Guid.NewGuid().ToString("N") + ".tmp");
                using (File.Create(testFile)) { }
                File.Delete(testFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses two independent signals and answers true on either one. The first is a process
        /// named game whose main module is this folder's game.exe. The second is one of the two
        /// loader DLLs in the folder being locked by another process.
        /// </summary>
        public static bool IsGameRunning(string gameDir)
        {
            if (string.IsNullOrWhiteSpace(gameDir))
                return false;

            try
            {
                string expectedExe = Path.GetFullPath(Path.Combine(gameDir, "game.exe"));
                foreach (var p in Process.GetProcessesByName("game"))
                {
                    try
                    {
                        // Reading MainModule of another user's or an elevated process can throw.
                        // The inner catch skips just that process and keeps scanning the others.
                        var fileName = p.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(fileName) &&
                            Path.GetFullPath(fileName).Equals(expectedExe, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // ignore access denied
                    }
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                string[] files = new[] { "AzForge.dll", "d3d8.dll" };
                foreach (var file in files)
                {
                    string path = Path.Combine(gameDir, file);
                    if (File.Exists(path))
                    {
                        try
                        {
                            // Opening for read-write with FileShare.None fails with IOException
                            // when any other process holds the file open. That is the lock signal.
                            // UnauthorizedAccessException only means no write rights, so it is not
                            // counted as running.
                            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            {
                                // locked if exception
                            }
                        }
                        catch (IOException)
                        {
                            return true;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // lacking permissions
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        /// <summary>
        /// Resolves the game folder in three steps. First the registry value, if that folder still
        /// exists. Then the first fixed candidate folder that holds both game.exe and data.pak.
        /// Otherwise the first candidate path is returned even though nothing was found there.
        /// </summary>
        public static string DetectGameDirectory()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(TemplatesRegKey))
                {
                    var game = key?.GetValue("GameDirectory") as string;
                    // A remembered path is returned normalized by TrimDir, while candidate paths
                    // are returned as written.
                    if (!string.IsNullOrWhiteSpace(game) && Directory.Exists(game))
                        return TrimDir(game);
                }
            }
            catch
            {
                // ignore
            }

            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string[] candidates =
            {
                @"C:\Games\Azangara",
                @"D:\Games\Azangara",
                Path.Combine(programFilesX86, "Azangara"),
                Path.Combine(programFilesX86, @"AxySoft\Azangara"),
                Path.Combine(programFilesX86, @"Alawar\Azangara"),
                Path.Combine(programFilesX86, @"MyPlayCity.com\Azangara"),
                Path.Combine(programFilesX86, @"Nevosoft\Azangara"),
                @"C:\Azangara",
                @"C:\Games\az_orginal"
            };
            foreach (var c in candidates)
            {
                // Requiring two known files avoids picking an unrelated folder that merely shares
                // the name.
                if (File.Exists(Path.Combine(c, "game.exe")) && File.Exists(Path.Combine(c, "data.pak")))
                    return c;
            }

            return @"C:\Games\Azangara";
        }

        /// <summary>
        /// Unlike DetectGameDirectory, the registry value is returned without checking that the
        /// folder exists. This lets a later run offer the same SDK location even after that folder
        /// was removed.
        /// </summary>
        public static string DetectSdkDirectory()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(TemplatesRegKey))
                {
                    var sdk = key?.GetValue("SdkDirectory") as string;
                    if (!string.IsNullOrWhiteSpace(sdk))
                        return TrimDir(sdk);
                }
            }
            catch
            {
                // ignore
            }

            return @"C:\AzForge";
        }

        /// <summary>
        /// Searches the per-user install location first, then Program Files, then each PATH entry
        /// in order. Returns null when no code.cmd is found, and InstallAsync then skips the editor
        /// extension step.
        /// </summary>
        public static string FindVsCodeCmd()
        {
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string vscCmd = Path.Combine(localApp, @"Programs\Microsoft VS Code\bin\code.cmd");
            if (File.Exists(vscCmd))
                return vscCmd;

            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string vscPf = Path.Combine(programFiles, @"Microsoft VS Code\bin\code.cmd");
            if (File.Exists(vscPf))
                return vscPf;

            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (var dir in pathEnv.Split(';'))
            {
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    // Path.Combine throws on entries with illegal characters, so one malformed
                    // PATH entry is skipped without ending the search.
                    try
                    {
                        string candidate = Path.Combine(dir.Trim(), "code.cmd");
                        if (File.Exists(candidate))
                            return candidate;
                    }
                    catch
                    {
                        // invalid path format
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the primary manifest when it names a game or SDK folder. Otherwise it rebuilds a
        /// partial one from the registry. Returns null when neither source yields anything.
        /// </summary>
        public static InstalledManifest LoadExistingManifest()
        {
            if (File.Exists(ManifestPath))
            {
                try
                {
                    var m = new InstalledManifest();
                    foreach (var line in File.ReadAllLines(ManifestPath, Encoding.UTF8))
                    {
                        // Lines with no '=' or starting with '=' are skipped, and unknown keys
                        // fall through the switch unchanged. Only the first '=' splits a line, so
                        // "file=C:\a=b.txt" keeps the value C:\a=b.txt.
                        int eq = line.IndexOf('=');
                        if (eq <= 0)
                            continue;
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        switch (key)
                        {
                            case "game":
                                m.GameDir = value;
                                break;
                            case "sdk":
                                m.SdkDir = value;
                                break;
                            case "path":
                                m.AddedPathDir = value;
                                break;
                            case "sample":
                                // Only the exact value 1 counts as true; "0", "true" or an empty
                                // value all read as false.
                                m.InstalledSampleMod = value == "1";
                                break;
                            case "file":
                                // Repeated file lines accumulate, one path per line, in the order
                                // SaveManifestAndRegisterUninstaller wrote them.
                                if (!string.IsNullOrEmpty(value))
                                    m.InstalledFiles.Add(value);
                                break;
                        }
                    }

                    // A manifest naming neither folder is treated like a missing one, so parsing
                    // continues to the registry fallback.
                    if (!string.IsNullOrEmpty(m.GameDir) || !string.IsNullOrEmpty(m.SdkDir))
                        return m;
                }
                catch
                {
                    // ignore parse errors
                }
            }

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(TemplatesRegKey))
                {
                    var game = key?.GetValue("GameDirectory") as string;
                    if (!string.IsNullOrWhiteSpace(game))
                    {
                        // The fallback is accepted only if one of the loader DLLs is actually
                        // present in the remembered game folder. The rebuilt manifest has no file
                        // list, so UninstallAsync removes only those two DLLs and the registry and
                        // SDK leftovers.
                        if (File.Exists(Path.Combine(game, "d3d8.dll")) ||
                            File.Exists(Path.Combine(game, "AzForge.dll")))
                        {
                            var m = new InstalledManifest { GameDir = game };
                            var sdk = key?.GetValue("SdkDirectory") as string;
                            // Unlike the game folder, the SDK folder is taken only if it still
                            // exists on disk.
                            if (!string.IsNullOrWhiteSpace(sdk) && Directory.Exists(sdk))
                                m.SdkDir = sdk;
                            return m;
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// The runas verb asks Windows to elevate and needs UseShellExecute. Returns true once the
        /// new process starts, without waiting for it. A declined elevation prompt throws, so this
        /// returns false.
        /// </summary>
        public static bool RestartElevated(string arguments)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = Assembly.GetExecutingAssembly().Location,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(psi);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the command line for RestartElevated so the new process can repeat the install
        /// with the same plan. For a player plan with game folder C:\Games\X, the result is:
        /// --install --lang en --mode player --game "C:\Games\X" --sdk "" --sample 0 --path 0
        /// --vscode 0 --vs 0.
        /// </summary>
        public static string BuildResumeInstallArgs(InstallPlan plan, UiLang lang)
        {
            // Q wraps a value in quotes and escapes inner quotes, so paths with spaces survive as
            // single arguments; null becomes "". Trailing backslashes are doubled so that a drive
            // root such as D:\ does not escape the closing quote.
            string Q(string v) => "\"" + Regex.Replace((v ?? string.Empty).Replace("\"", "\\\""), @"\\+$", "$0$0") + "\"";
            return string.Join(" ", new[]
            {
                "--install",
                "--lang", lang == UiLang.Ru ? "ru" : "en",
                "--mode", plan.Mode == SetupMode.Developer ? "dev" : "player",
                "--game", Q(plan.GameDir),
                "--sdk", Q(plan.SdkDir),
                "--sample", plan.InstallSampleMod ? "1" : "0",
                "--path", plan.AddToPath ? "1" : "0",
                "--vscode", plan.InstallVsCodeExt ? "1" : "0",
                "--vs", plan.IncludeVsVsix ? "1" : "0"
            });
        }

        /// <summary>
        /// Runs on a thread-pool thread and reports milestones through progress, which may be null.
        /// Any exception, such as a missing payload or a locked file, ends the task faulted.
        /// Because the manifest and uninstall entry are written at the very end, a failed install
        /// registers no uninstaller.
        /// </summary>
        public static Task InstallAsync(InstallPlan plan, Strings s, IProgress<InstallProgress> progress)
        {
            return Task.Run(() =>
            {
                // Reports a fixed percentage with a status line and an optional log line.
                // Percentages rise from 10 to 100 only as each step finishes, not in proportion to
                // file count.
                void P(int pct, string status, string log = null)
                {
                    progress?.Report(new InstallProgress { Percent = pct, Status = status, LogLine = log });
                }

                // Player installs store an empty SDK folder, which turns off every SDK, PATH and
                // editor step below.
                var manifest = new InstalledManifest
                {
                    GameDir = TrimDir(plan.GameDir),
                    SdkDir = plan.Mode == SetupMode.Developer ? TrimDir(plan.SdkDir) : string.Empty,
                    InstalledSampleMod = plan.InstallSampleMod
                };

                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(PayloadResourceName))
                {
                    if (stream == null)
                        throw new InvalidOperationException("Embedded payload.zip not found in executable.");

                    using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        // Created before extraction so that a fresh game path works. ExtractPrefix
                        // also creates subfolders as needed.
                        Directory.CreateDirectory(manifest.GameDir);
                        P(10, s.LogExtractCore, s.LogExtractCore);

                        void AddFile(string rel) => P(18, s.LogExtractCore, "  + " + rel);
                        ExtractPrefix(zip, "core/", manifest.GameDir, manifest.InstalledFiles, AddFile);

                        P(24, s.LogCreateMods, s.LogCreateMods);
                        string modsDir = Path.Combine(manifest.GameDir, "mods");
                        // The mods folder is created even without the sample mod. It is not added
                        // to the file list, so uninstalling leaves it in place.
                        Directory.CreateDirectory(modsDir);

                        if (plan.InstallSampleMod)
                        {
                            P(32, s.LogSampleMod, s.LogSampleMod);
                            void AddSample(string rel) => P(36, s.LogSampleMod, "  + mods\\" + rel);
                            ExtractPrefix(zip, "samplemod/", modsDir, manifest.InstalledFiles, AddSample);
                        }

                        if (plan.Mode == SetupMode.Developer && !string.IsNullOrWhiteSpace(manifest.SdkDir))
                        {
                            Directory.CreateDirectory(manifest.SdkDir);
                            P(42, s.LogExtractSdk, s.LogExtractSdk);
                            // No per-file callback here, so the many SDK files produce the single
                            // summary log line that follows rather than one line each.
                            ExtractPrefix(zip, "sdk/", manifest.SdkDir, manifest.InstalledFiles, null);

                            P(64, s.LogExtractSdk,
                                "  + SDK, AmodPack.exe, AzmPack.exe, SampleMod, AzForge.Mod.props");

                            if (plan.IncludeVsVsix)
                            {
                                P(70, s.LogExtractVs, s.LogExtractVs);
                                void AddVs(string rel) => P(74, s.LogExtractVs, "  + " + rel);
                                ExtractPrefix(zip, "vs/", manifest.SdkDir, manifest.InstalledFiles, AddVs);
                            }

                            P(78, s.LogExtractVsCode, s.LogExtractVsCode);
                            void AddVsCode(string rel) => P(80, s.LogExtractVsCode, "  + " + rel);
                            ExtractPrefix(zip, "vscode/", manifest.SdkDir, manifest.InstalledFiles, AddVsCode);
                        }

                        P(84, s.LogRegistry, s.LogRegistry);
                        // CreateSubKey opens the key if it exists, so a reinstall overwrites the
                        // values. SdkDirectory is left untouched for player installs.
                        using (var key = Registry.CurrentUser.CreateSubKey(TemplatesRegKey))
                        {
                            key?.SetValue("GameDirectory", manifest.GameDir, RegistryValueKind.String);
                            if (!string.IsNullOrEmpty(manifest.SdkDir))
                                key?.SetValue("SdkDirectory", manifest.SdkDir, RegistryValueKind.String);
                        }

                        if (plan.Mode == SetupMode.Developer && plan.AddToPath && !string.IsNullOrEmpty(manifest.SdkDir))
                        {
                            P(88, s.LogPath, s.LogPath);
                            string releaseDir = Path.Combine(manifest.SdkDir, "Release");
                            AddUserPathEntry(releaseDir);
                            // Only the Release subfolder goes on PATH, and it is recorded so that
                            // uninstall removes exactly this entry.
                            manifest.AddedPathDir = releaseDir;
                        }

                        if (plan.Mode == SetupMode.Developer && plan.InstallVsCodeExt &&
                            !string.IsNullOrEmpty(manifest.SdkDir))
                        {
                            string codeCmd = FindVsCodeCmd();
                            string vsixDir = Path.Combine(manifest.SdkDir, "plugins", "vscode");
                            // Only the first .vsix found in plugins\vscode is installed, in file
                            // system enumeration order.
                            string firstVsix = Directory.GetFiles(vsixDir, "*.vsix").FirstOrDefault();
                            if (!string.IsNullOrEmpty(codeCmd) && !string.IsNullOrEmpty(firstVsix))
                            {
                                P(92, s.LogInstallVsCode, s.LogInstallVsCode);
                                try
                                {
                                    var psi = new ProcessStartInfo
                                    {
                                        FileName = "cmd.exe",
                                        Arguments = $"/c \"\"{codeCmd}\" --install-extension \"{firstVsix}\" --force\"",
                                        UseShellExecute = false,
                                        CreateNoWindow = true,
                                        RedirectStandardOutput = true,
                                        RedirectStandardError = true
                                    };
                                    using (var proc = Process.Start(psi))
                                    {
                                        // Waits at most 30 seconds and does not check the exit
                                        // code. A slow or failed extension install therefore does
                                        // not stop the rest of setup.
                                        proc?.WaitForExit(30000);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Only a failure to start the process is logged. It is logged
                                    // as a warning line and setup continues.
                                    P(93, s.LogInstallVsCode, "  ! VS Code: " + ex.Message);
                                }
                            }
                        }

                        P(96, s.LogUninstaller, s.LogUninstaller);
                        // Runs last so the manifest lists every file extracted above, including
                        // ones from optional steps.
                        SaveManifestAndRegisterUninstaller(manifest);
                        P(100, s.ProgressDone, s.LogComplete);
                    }
                }
            });
        }

        /// <summary>
        /// Deletes whatever the manifest lists on a best-effort basis. Each failure is logged and
        /// skipped, so one locked file does not stop the rest of the cleanup.
        /// </summary>
        public static Task UninstallAsync(InstalledManifest manifest, Strings s, IProgress<InstallProgress> progress)
        {
            return Task.Run(() =>
            {
                void P(int pct, string status, string log = null)
                {
                    progress?.Report(new InstallProgress { Percent = pct, Status = status, LogLine = log });
                }

                P(10, s.ProgressTitleUninstall, s.ProgressTitleUninstall);

                // The case-insensitive set merges duplicates from the manifest. The two DLLs are
                // always added for a known game folder, so a fallback manifest with no file list
                // still removes the loader.
                var allFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in manifest.InstalledFiles)
                    allFiles.Add(f);

                if (!string.IsNullOrEmpty(manifest.GameDir))
                {
                    allFiles.Add(Path.Combine(manifest.GameDir, "d3d8.dll"));
                    allFiles.Add(Path.Combine(manifest.GameDir, "AzForge.dll"));
                }

                // Max(1, …) avoids dividing by zero when the set is empty. Progress then spans 10
                // to 75: with 6 files, the third gives 10 + (int)(3 × 65 / 6) = 10 + 32 = 42.
                int total = Math.Max(1, allFiles.Count);
                int done = 0;

                foreach (var path in allFiles)
                {
                    // Counted before the existence check, so missing files still advance the
                    // progress bar.
                    done++;
                    if (!File.Exists(path))
                        continue;
                    try
                    {
                        // Clearing read-only and other attributes first lets File.Delete succeed
                        // on files marked read-only.
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                        int pct = 10 + (int)(done * 65.0 / total);
                        // Only binaries, packaged mods and extension packages are logged on
                        // success, to keep the log short; every other file is deleted silently.
                        if (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                            path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                            path.EndsWith(".amod", StringComparison.OrdinalIgnoreCase) ||
                            path.EndsWith(".vsix", StringComparison.OrdinalIgnoreCase))
                        {
                            P(pct, s.ProgressTitleUninstall, "  - " + path);
                        }
                    }
                    catch (Exception ex)
                    {
                        P(10 + (int)(done * 65.0 / total), s.ProgressTitleUninstall,
                            "  ! " + path + ": " + ex.Message);
                    }
                }

                if (!string.IsNullOrEmpty(manifest.SdkDir) && Directory.Exists(manifest.SdkDir))
                {
                    P(80, s.ProgressTitleUninstall, "  - " + manifest.SdkDir);
                    // Removes only folders that end up empty, so anything the user added to the
                    // SDK folder survives along with its parents.
                    DeleteEmptyDirsRecursive(manifest.SdkDir);
                }

                if (!string.IsNullOrEmpty(manifest.AddedPathDir))
                {
                    P(88, s.ProgressTitleUninstall, "  - PATH: " + manifest.AddedPathDir);
                    RemoveUserPathEntry(manifest.AddedPathDir);
                }

                P(94, s.ProgressTitleUninstall, "  - Registry cleanup");
                try
                {
                    // Both keys are deleted as whole trees. Passing throwOnMissingSubKey false
                    // makes a repeat uninstall a no-op here.
                    Registry.CurrentUser.DeleteSubKeyTree(UninstallRegKey, throwOnMissingSubKey: false);
                }
                catch
                {
                    // ignore
                }

                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(TemplatesRegKey, throwOnMissingSubKey: false);
                }
                catch
                {
                    // ignore
                }

                try
                {
                    if (File.Exists(ManifestPath))
                        File.Delete(ManifestPath);
                }
                catch
                {
                    // ignore
                }

                // A running executable cannot delete its own file. In that case the exe and its
                // folder are left to ScheduleSelfDeleteIfUninstaller.
                if (!IsRunningFromUninstallLocation())
                {
                    try
                    {
                        if (File.Exists(UninstallExePath))
                            File.Delete(UninstallExePath);
                        DeleteEmptyDirsRecursive(UninstallDir);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                P(100, s.ProgressDone, s.UninstallDoneTitle);
            });
        }

        /// <summary>
        /// Does nothing unless running from the uninstall copy. Otherwise it starts a detached cmd
        /// that outlives this process and removes the exe and its folders after a short delay.
        /// </summary>
        public static void ScheduleSelfDeleteIfUninstaller()
        {
            if (!IsRunningFromUninstallLocation())
                return;

            try
            {
                string exe = UninstallExePath;
                string dir = UninstallDir;
                string folder = Path.GetDirectoryName(dir);

                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments =
                        $"/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{exe}\" & rmdir \"{dir}\" & rmdir \"{folder}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process.Start(psi);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Copies every file entry whose path starts with prefix into targetRoot, keeping the path
        /// after the prefix. For example, with prefix sdk/, entry sdk/Release/x.exe becomes
        /// targetRoot\Release\x.exe. Existing files are overwritten. Each full destination path is
        /// appended to trackedFiles, and onFile, if given, receives the relative path.
        /// </summary>
        private static void ExtractPrefix(ZipArchive zip, string prefix, string targetRoot,
            List<string> trackedFiles, Action<string> onFile)
        {
            foreach (var entry in zip.Entries)
            {
                // The prefix match ignores case, so Core/ and core/ entries are both taken.
                if (!entry.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Directory entries have an empty Name and are skipped. Folders are created on
                // demand from each file's own path instead.
                if (string.IsNullOrEmpty(entry.Name))
                    continue;

                string rel = entry.FullName.Substring(prefix.Length)
                    .Replace('/', Path.DirectorySeparatorChar);
                string dest = Path.Combine(targetRoot, rel);
                string destDir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(destDir))
                    Directory.CreateDirectory(destDir);

                using (var es = entry.Open())
                using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                    es.CopyTo(fs);

                trackedFiles.Add(dest);
                onFile?.Invoke(rel);
            }
        }

        /// <summary>
        /// Must run after all extraction, since it persists the file list. It also copies the
        /// running executable into UninstallDir as the uninstaller, skipping the copy when that is
        /// already the running file.
        /// </summary>
        private static void SaveManifestAndRegisterUninstaller(InstalledManifest manifest)
        {
            Directory.CreateDirectory(UninstallDir);
            string self = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(self) &&
                !self.Equals(UninstallExePath, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(self, UninstallExePath, overwrite: true);
            }

            var sb = new StringBuilder();
            // Writes the same keys that LoadExistingManifest parses. sdk and path are omitted when
            // empty, and each distinct file gets its own line.
            sb.AppendLine("game=" + manifest.GameDir);
            if (!string.IsNullOrEmpty(manifest.SdkDir))
                sb.AppendLine("sdk=" + manifest.SdkDir);
            if (!string.IsNullOrEmpty(manifest.AddedPathDir))
                sb.AppendLine("path=" + manifest.AddedPathDir);
            sb.AppendLine("sample=" + (manifest.InstalledSampleMod ? "1" : "0"));
            foreach (var f in manifest.InstalledFiles.Distinct(StringComparer.OrdinalIgnoreCase))
                sb.AppendLine("file=" + f);
            // Written as UTF-8 without a byte order mark. LoadExistingManifest reads it back with
            // Encoding.UTF8.
            File.WriteAllText(ManifestPath, sb.ToString(), new UTF8Encoding(false));

            // Files that vanished or cannot be read are left out of the size rather than failing
            // registration.
            long totalBytes = 0;
            foreach (var f in manifest.InstalledFiles.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (File.Exists(f))
                        totalBytes += new FileInfo(f).Length;
                }
                catch
                {
                    // ignore
                }
            }

            using (var key = Registry.CurrentUser.CreateSubKey(UninstallRegKey))
            {
                // A null key means the uninstall entry could not be created. The manifest is
                // already on disk at this point, so LoadExistingManifest can still find the
                // install.
                if (key == null)
                    return;

                key.SetValue("DisplayName", "AzForge " + AppVersion, RegistryValueKind.String);
                key.SetValue("DisplayVersion", AppVersion, RegistryValueKind.String);
                key.SetValue("Publisher", "MELMEDOR", RegistryValueKind.String);
                key.SetValue("URLInfoAbout", "https://melmedor.github.io/AzForge/", RegistryValueKind.String);
                key.SetValue("DisplayIcon", UninstallExePath, RegistryValueKind.String);
                key.SetValue("InstallLocation", manifest.GameDir, RegistryValueKind.String);
                key.SetValue("UninstallString", "\"" + UninstallExePath + "\" --uninstall", RegistryValueKind.String);
                // Stored in kilobytes with a minimum of 1: 5,000,000 bytes gives 5,000,000 / 1024
                // = 4882.
                key.SetValue("EstimatedSize", (int)Math.Max(1, totalBytes / 1024), RegistryValueKind.DWord);
                // NoModify and NoRepair mark the entry as supporting only removal.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        // Drops trailing backslashes but keeps the one a drive root such as D:\ needs; a bare D:
        // would mean that drive's current folder.
        private static string TrimDir(string dir)
        {
            var t = dir.TrimEnd('\\');
            return t.EndsWith(":") ? t + "\\" : t;
        }

        /// <summary>
        /// Recurses before checking the current folder, so emptied children are gone by the time
        /// their parent is tested. For example, with SDK\a\b empty and a file in SDK\a, b is
        /// removed while a and SDK stay.
        /// </summary>
        private static void DeleteEmptyDirsRecursive(string dir)
        {
            if (!Directory.Exists(dir))
                return;

            foreach (var sub in Directory.GetDirectories(dir))
                DeleteEmptyDirsRecursive(sub);

            try
            {
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Changes only the per-user Path value. Trailing backslashes are ignored when comparing,
        /// so C:\Sdk\Release\ counts as already present and nothing is written or broadcast.
        /// </summary>
        private static void AddUserPathEntry(string dirToAdd)
        {
            string normalized = dirToAdd.TrimEnd('\\');
            using (var env = Registry.CurrentUser.OpenSubKey(@"Environment", writable: true))
            {
                if (env == null)
                    return;
                // Reading without expansion keeps entries such as %USERPROFILE%\bin literal.
                // Writing back as ExpandString keeps them expandable. Empty segments and
                // surrounding spaces are dropped in the rewrite.
                var parts = (env.GetValue("Path", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames) as string
                             ?? string.Empty)
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim())
                    .ToList();
                if (parts.Any(p => p.TrimEnd('\\').Equals(normalized, StringComparison.OrdinalIgnoreCase)))
                    return;
                parts.Add(normalized);
                env.SetValue("Path", string.Join(";", parts), RegistryValueKind.ExpandString);
            }

            BroadcastEnvironmentChange();
        }

        /// <summary>
        /// Removes every entry that matches after trimming trailing backslashes. The value is
        /// rewritten and a broadcast sent even when no entry matched.
        /// </summary>
        private static void RemoveUserPathEntry(string dirToRemove)
        {
            string normalized = dirToRemove.TrimEnd('\\');
            using (var env = Registry.CurrentUser.OpenSubKey(@"Environment", writable: true))
            {
                if (env == null)
                    return;
                var parts = (env.GetValue("Path", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames) as string
                             ?? string.Empty)
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim())
                    .Where(p => !p.TrimEnd('\\').Equals(normalized, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                env.SetValue("Path", string.Join(";", parts), RegistryValueKind.ExpandString);
            }

            BroadcastEnvironmentChange();
        }

        /// <summary>
        /// Sends WM_SETTINGCHANGE with "Environment" so that Explorer and other listening windows
        /// reload the user environment. Without it, newly started shells might not see the PATH
        /// change until the next logon. SMTO_ABORTIFHUNG and the 2000 ms timeout keep a hung window
        /// from stalling setup.
        /// </summary>
        private static void BroadcastEnvironmentChange()
        {
            try
            {
                const uint HWND_BROADCAST = 0xFFFF;
                const uint WM_SETTINGCHANGE = 0x001A;
                const uint SMTO_ABORTIFHUNG = 0x0002;
                SendMessageTimeout(
                    (IntPtr)HWND_BROADCAST,
                    WM_SETTINGCHANGE,
                    UIntPtr.Zero,
                    "Environment",
                    SMTO_ABORTIFHUNG,
                    2000,
                    out _);
            }
            catch
            {
                // ignore
            }
        }
    }
}
