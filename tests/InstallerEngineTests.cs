/*
 * Runs the installer engine against real per-user state and checks the results. Each test gets a
 * fresh temp root whose "Game Dir" and "SDK Dir" names contain spaces. It calls InstallAsync or
 * UninstallAsync with English strings and a null progress argument, then checks the files on disk,
 * the user PATH in HKCU\Environment, the uninstall key and the manifest. The constructor records
 * whether HKCU\Environment and its Path value existed. Dispose deletes the AzForge keys, the
 * uninstall folder's parent and the temp root, and puts Path back as it was.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace AzForgeSetup.Tests
{
    /// <summary>
    /// The engine keeps its state per user (registry, manifest), so these tests never run in
    /// parallel and each removes what it made.
    /// </summary>
    [Collection("Engine state")]
    public class InstallerEngineTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form, 32 hex digits with no hyphens, gives every test instance its own
        /// folder, so leftovers from one test cannot affect another.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "azforge-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Tells Dispose whether to delete the whole Environment key or only restore its Path
        /// value.
        /// </summary>
        private readonly bool _environmentExisted;
        /// <summary>
        /// Null when the key or the Path value was absent. It is read unexpanded so that %VAR%
        /// references are restored as written.
        /// </summary>
        private readonly object _originalPath;

        public InstallerEngineTests()
        {
            Directory.CreateDirectory(_root);
            // Read before the CreateSubKey below, so the snapshot reflects the machine's state and
            // not the one this constructor makes.
            using (var env = Registry.CurrentUser.OpenSubKey("Environment"))
            {
                _environmentExisted = env != null;
                _originalPath = env?.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
            // Windows always has HKCU\Environment; Mono's registry has it only once created.
            Registry.CurrentUser.CreateSubKey("Environment").Dispose();
        }

        /// <summary>
        /// Neither folder is created here; tests that need an existing game folder create it
        /// themselves.
        /// </summary>
        private string Game => Path.Combine(_root, "Game Dir");
        private string Sdk => Path.Combine(_root, "SDK Dir");
        private string Release => Path.Combine(Sdk, "Release");
        /// <summary>
        /// The Visual Studio templates package; it exists only when a plan sets IncludeVsVsix.
        /// </summary>
        private string VsTemplates => Path.Combine(Sdk, "plugins", "vs2026", "AzForge.Templates.vsix");

        public void Dispose()
        {
            // Both keys are removed whether or not the test reached them, since
            // throwOnMissingSubKey is false.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\AzForge", throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(InstallerEngine.UninstallRegKey, throwOnMissingSubKey: false);
            // If the constructor created the Environment key, removing the whole tree returns the
            // registry to its earlier state.
            if (!_environmentExisted)
                Registry.CurrentUser.DeleteSubKeyTree("Environment", throwOnMissingSubKey: false);
            else
                using (var env = Registry.CurrentUser.OpenSubKey("Environment", writable: true))
                {
                    // env cannot be null here, because the constructor made sure the key exists.
                    // Path is restored as ExpandString so unexpanded references keep working.
                    if (_originalPath == null) env.DeleteValue("Path", throwOnMissingValue: false);
                    else env.SetValue("Path", _originalPath, RegistryValueKind.ExpandString);
                }
            // Deletes the parent of UninstallDir with everything in it, not just the uninstall
            // folder.
            var appDir = Path.GetDirectoryName(InstallerEngine.UninstallDir);
            if (Directory.Exists(appDir))
                Directory.Delete(appDir, recursive: true);
            Directory.Delete(_root, recursive: true);
        }

        /// <summary>
        /// AddToPath follows the mode, true only for Developer. InstallVsCodeExt keeps its default,
        /// so no test runs the VS Code command line.
        /// </summary>
        private InstallPlan Plan(SetupMode mode, bool sample = false, bool vs = false) => new InstallPlan
        {
            Mode = mode,
            GameDir = Game,
            SdkDir = Sdk,
            InstallSampleMod = sample,
            AddToPath = mode == SetupMode.Developer,
            IncludeVsVsix = vs
        };

        /// <summary>
        /// Every install uses English strings and a null third argument.
        /// </summary>
        private static Task Install(InstallPlan plan) => InstallerEngine.InstallAsync(plan, new Strings(UiLang.En), null);

        /// <summary>
        /// Reads the raw Path value, empty when missing, and splits on ';'. "a;b" gives ["a","b"],
        /// while an empty value gives one empty entry.
        /// </summary>
        private static string[] UserPathEntries()
        {
            using (var env = Registry.CurrentUser.OpenSubKey("Environment"))
                return (env.GetValue("Path", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? string.Empty).Split(';');
        }

        /// <summary>
        /// Null when the uninstall key is absent, which the uninstall test relies on.
        /// </summary>
        private static string UninstallString()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(InstallerEngine.UninstallRegKey))
                return key?.GetValue("UninstallString") as string;
        }

        [Fact]
        public async Task PlayerInstallPutsTheCoreInTheGameFolderAndRegistersTheUninstaller()
        {
            await Install(Plan(SetupMode.Player));

            string d3d8 = Path.Combine(Game, "d3d8.dll"), core = Path.Combine(Game, "AzForge.dll");
            Assert.True(File.Exists(d3d8));
            Assert.True(File.Exists(core));
            Assert.True(Directory.Exists(Path.Combine(Game, "mods")));
            // A Player plan without the sample mod creates the mods folder but leaves it without
            // SampleMod.amod, and makes no SDK folder.
            Assert.False(File.Exists(Path.Combine(Game, "mods", "SampleMod.amod")));
            Assert.False(Directory.Exists(Sdk));
            Assert.Equal(Game, InstallerEngine.DetectGameDirectory());

            var manifest = InstallerEngine.LoadExistingManifest();
            Assert.Equal(Game, manifest.GameDir);
            // Ordinal ordering puts "AzForge.dll" first because 'A' (0x41) sorts before 'd'
            // (0x64), so the expected array lists core before d3d8.
            Assert.Equal(new[] { core, d3d8 }, manifest.InstalledFiles.OrderBy(f => f, StringComparer.Ordinal));
            Assert.True(File.Exists(InstallerEngine.UninstallExePath));
            // The registered uninstall command ends with the --uninstall option that StartupArgs
            // parses.
            Assert.EndsWith(" --uninstall", UninstallString());
        }

        [Fact]
        public async Task DeveloperInstallAddsTheSdkAndPutsItsReleaseFolderOnPathOnce()
        {
            await Install(Plan(SetupMode.Developer, sample: true));

            Assert.True(File.Exists(Path.Combine(Sdk, "AzForge.Mod.props")));
            Assert.True(File.Exists(Path.Combine(Release, "AmodPack.exe")));
            Assert.True(File.Exists(Path.Combine(Release, "AzmPack.exe")));
            Assert.True(File.Exists(Path.Combine(Sdk, "plugins", "vscode", "AzForge.VsCode.vsix")));
            Assert.True(File.Exists(Path.Combine(Game, "mods", "SampleMod.amod")));
            // The first Developer install has vs false, so the templates package is absent until
            // the second run.
            Assert.False(File.Exists(VsTemplates));

            // A second install over the first; the templates now appear, and PATH must still hold
            // Release exactly once.
            await Install(Plan(SetupMode.Developer, sample: true, vs: true));

            Assert.True(File.Exists(VsTemplates));
            Assert.Single(UserPathEntries(), Release);
            Assert.Equal(Sdk, InstallerEngine.DetectSdkDirectory());
        }

        [Fact]
        public async Task UninstallRemovesWhatTheInstallAddedAndKeepsTheUsersFiles()
        {
            // game.exe exists before installing, so the test can check that uninstall leaves files
            // it did not install.
            Directory.CreateDirectory(Game);
            string gameExe = Path.Combine(Game, "game.exe");
            File.WriteAllText(gameExe, "game");
            await Install(Plan(SetupMode.Developer, sample: true, vs: true));
            // Created after install, inside the SDK folder, so the SDK folder is not left empty
            // and must survive.
            string userFile = Path.Combine(Sdk, "MyMod", "main.cs");
            Directory.CreateDirectory(Path.GetDirectoryName(userFile));
            File.WriteAllText(userFile, "mine");

            await InstallerEngine.UninstallAsync(InstallerEngine.LoadExistingManifest(), new Strings(UiLang.En), null);

            Assert.False(File.Exists(Path.Combine(Game, "d3d8.dll")));
            Assert.False(File.Exists(Path.Combine(Game, "AzForge.dll")));
            Assert.False(File.Exists(Path.Combine(Game, "mods", "SampleMod.amod")));
            Assert.False(File.Exists(Path.Combine(Sdk, "AzForge.Mod.props")));
            Assert.True(File.Exists(gameExe));
            Assert.True(File.Exists(userFile));
            // Release and plugins disappear because uninstall emptied them, while Sdk itself
            // remains because MyMod is still inside it.
            Assert.False(Directory.Exists(Release));
            Assert.False(Directory.Exists(Path.Combine(Sdk, "plugins")));
            Assert.DoesNotContain(Release, UserPathEntries());
            Assert.Null(UninstallString());
            Assert.Null(Registry.CurrentUser.OpenSubKey(InstallerEngine.TemplatesRegKey));
            Assert.False(File.Exists(InstallerEngine.ManifestPath));
            Assert.False(File.Exists(InstallerEngine.UninstallExePath));
            Assert.Null(InstallerEngine.LoadExistingManifest());
        }

        [Fact]
        public void WithoutAManifestTheTemplatesKeyFindsAnInstallOnlyWhileACoreDllIsThere()
        {
            Directory.CreateDirectory(Game);
            using (var key = Registry.CurrentUser.CreateSubKey(InstallerEngine.TemplatesRegKey))
                key.SetValue("GameDirectory", Game);
            Assert.Null(InstallerEngine.LoadExistingManifest());

            File.WriteAllText(Path.Combine(Game, "d3d8.dll"), "core");
            Assert.Equal(Game, InstallerEngine.LoadExistingManifest().GameDir);
        }

        [Fact]
        public void ACoreDllHeldOpenMeansTheGameIsRunning()
        {
            Directory.CreateDirectory(Game);
            string core = Path.Combine(Game, "AzForge.dll");
            File.WriteAllText(core, "core");

            // FileShare.None blocks any other open of the file, which IsGameRunning reports as
            // running. Once the stream is disposed, the same check returns false.
            using (new FileStream(core, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.True(InstallerEngine.IsGameRunning(Game));
            Assert.False(InstallerEngine.IsGameRunning(Game));
        }

        [Fact]
        public void AFolderNotYetMadeIsCheckedForWritingAtItsNearestExistingParent()
        {
            // The path does not exist yet. The check must succeed without creating "new" and
            // without leaving any file in _root. A blank path must fail.
            Assert.True(InstallerEngine.CanWriteDirectory(Path.Combine(_root, "new", "folder")));
            Assert.False(Directory.Exists(Path.Combine(_root, "new")));
            Assert.Empty(Directory.GetFiles(_root));
            Assert.False(InstallerEngine.CanWriteDirectory(" "));
        }
    }
}
