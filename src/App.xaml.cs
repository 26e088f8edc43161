/*
 * Turns command-line switches into a StartupArgs object and opens the main window with them at
 * startup. OnStartup registers the dispatcher exception handler before parsing and building the
 * window, so an exception that reaches the dispatcher during window creation or showing goes to
 * that handler. The handler marks one specific COM error code as handled and leaves every other
 * exception to default handling.
 */
using System.Windows;
using System.Windows.Threading;

namespace AzForgeSetup
{
    /// <summary>
    /// Nullable properties stay null when their switch is absent, so a consumer can tell "not
    /// given" apart from an explicit value.
    /// </summary>
    internal sealed class StartupArgs
    {
        public bool Uninstall { get; set; }
        public bool AutoInstall { get; set; }
        public bool AutoUninstall { get; set; }
        public UiLang? Lang { get; set; }
        public SetupMode? Mode { get; set; }
        public string? GameDir { get; set; }
        public string? SdkDir { get; set; }
        public bool? InstallSampleMod { get; set; }
        public bool? AddToPath { get; set; }
        public bool? InstallVsCodeExt { get; set; }
        public bool? IncludeVsVsix { get; set; }

        public static StartupArgs Parse(string[] args)
        {
            var result = new StartupArgs();
            if (args == null) return result;
            for (var i = 0; i < args.Length; i++)
            {
                var a = args[i];
                // Next consumes the following argument by advancing i, so a value is never parsed
                // again as a switch. When a switch is last it returns empty: "--lang" alone yields
                // En, "--mode" alone yields Player, "--sample" alone yields false, and "--game"
                // alone yields an empty GameDir.
                string Next() => i + 1 < args.Length ? args[++i] : string.Empty;
                // Switch names match case-insensitively, while the "1" values must match exactly.
                // Unknown arguments are skipped, and a repeated switch overwrites the earlier
                // value.
                if (a.Equals("--uninstall", System.StringComparison.OrdinalIgnoreCase))
                    result.Uninstall = true;
                else if (a.Equals("--auto-uninstall", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Auto-uninstall also sets Uninstall, so either switch puts the run in
                    // uninstall mode.
                    result.Uninstall = true;
                    result.AutoUninstall = true;
                }
                else if (a.Equals("--install", System.StringComparison.OrdinalIgnoreCase))
                    result.AutoInstall = true;
                else if (a.Equals("--lang", System.StringComparison.OrdinalIgnoreCase))
                    result.Lang = Next().Equals("ru", System.StringComparison.OrdinalIgnoreCase) ? UiLang.Ru : UiLang.En;
                else if (a.Equals("--mode", System.StringComparison.OrdinalIgnoreCase))
                    result.Mode = Next().Equals("dev", System.StringComparison.OrdinalIgnoreCase) ? SetupMode.Developer : SetupMode.Player;
                else if (a.Equals("--game", System.StringComparison.OrdinalIgnoreCase))
                    result.GameDir = Next();
                else if (a.Equals("--sdk", System.StringComparison.OrdinalIgnoreCase))
                    result.SdkDir = Next();
                else if (a.Equals("--sample", System.StringComparison.OrdinalIgnoreCase))
                    result.InstallSampleMod = Next() == "1";
                else if (a.Equals("--path", System.StringComparison.OrdinalIgnoreCase))
                    result.AddToPath = Next() == "1";
                else if (a.Equals("--vscode", System.StringComparison.OrdinalIgnoreCase))
                    result.InstallVsCodeExt = Next() == "1";
                else if (a.Equals("--vs", System.StringComparison.OrdinalIgnoreCase))
                    result.IncludeVsVsix = Next() == "1";
            }
            return result;
        }
    }

    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            var argsInfo = StartupArgs.Parse(e.Args);
            var window = new MainWindow(argsInfo);
            MainWindow = window;
            window.Show();
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Only a COMException with this exact error code is marked handled; any other
            // exception keeps its default handling.
            if (e.Exception is System.Runtime.InteropServices.COMException com && com.ErrorCode == unchecked((int)0x800401D0))
                e.Handled = true;
        }
    }
}
