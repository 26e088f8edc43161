/*
 * Drives a WPF setup wizard across five pages (mode choice, configuration, progress, result and
 * uninstall) and hands the actual install and uninstall to InstallerEngine. Startup arguments seed
 * the inputs, may open the uninstall page directly, and may start an automatic install or
 * uninstall once the window has loaded. The page held in _currentPage decides which panels and
 * footer buttons are visible. The Next handler validates the paths, checks that the game is not
 * running, and then either relaunches elevated or runs the install, feeding InstallProgress
 * reports into the progress bar and log. An in-window modal returns the user's answer through a
 * TaskCompletionSource, and the two path boxes intercept paste so pasted text loses line breaks
 * and surrounding quotes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AzForgeSetup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Command-line options for this run; never null after the constructor, which falls back to
        /// a default StartupArgs.
        /// </summary>
        private readonly StartupArgs _startup;
        /// <summary>
        /// Localized text table; replaced whole when the language buttons are clicked, after which
        /// ApplyLocalization repaints every caption from it.
        /// </summary>
        private Strings _s;

        /// <summary>
        /// Page currently shown; ShowPage sets it, and the Next, caption and status logic branch on
        /// it.
        /// </summary>
        private PageId _currentPage = PageId.Mode;
        private SetupMode _selectedMode = SetupMode.Developer;
        /// <summary>
        /// Record of a previous install, or null when none was found; it controls whether the
        /// uninstall link, the uninstall button or the nothing-found close button is offered, and a
        /// successful uninstall clears it.
        /// </summary>
        private InstalledManifest? _existingManifest;
        /// <summary>
        /// Plan of the most recent install run, read later by the Done page's launch-game and .vsix
        /// buttons so they act on the folders actually installed to.
        /// </summary>
        private InstallPlan? _lastPlan;
        /// <summary>
        /// True while an install or uninstall is running; Next, Back, the uninstall link, the
        /// uninstall button and window close all return early while it is set.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Marks that the last operation was an uninstall; it selects the uninstall texts on the
        /// Done page and makes closing the window call ScheduleSelfDeleteIfUninstaller.
        /// </summary>
        private bool _wasUninstallDone;
        /// <summary>
        /// Whether InstallerEngine found an editor command line at startup; the editor-extension
        /// option is disabled and forced off in the plan when it is false.
        /// </summary>
        private bool _vsCodeAvailable;
        /// <summary>
        /// Pending answer of the visible modal; the OK and Cancel handlers complete it with true or
        /// false.
        /// </summary>
        private TaskCompletionSource<bool>? _modalTcs;

        // ------------------------------------------------------------------
        // Clipboard helpers — Win32 clipboard interop.
        // ------------------------------------------------------------------
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        /// <summary>
        /// Standard Win32 clipboard format identifier for UTF-16 text, passed to GetClipboardData.
        /// </summary>
        private const uint CF_UNICODETEXT = 13u;

        internal MainWindow(StartupArgs startup)
        {
            InitializeComponent();

            // A null startup object is replaced with defaults so the rest of the constructor can
            // read its properties without null checks.
            _startup = startup ?? new StartupArgs();
            _s = new Strings(_startup.Lang ?? UiLang.En);
            TxtVersion.Text = "v" + InstallerEngine.AppVersion;

            // The manifest is read once here; the uninstall link reloads it before opening the
            // uninstall page.
            _existingManifest = InstallerEngine.LoadExistingManifest();
            _vsCodeAvailable = InstallerEngine.FindVsCodeCmd() != null;

            // An explicit startup folder wins; otherwise the engine's detection result fills the
            // box, and both boxes later go through CleanPath before use.
            InputGameDir.Text = !string.IsNullOrWhiteSpace(_startup.GameDir) ? _startup.GameDir! : InstallerEngine.DetectGameDirectory();
            InputSdkDir.Text  = !string.IsNullOrWhiteSpace(_startup.SdkDir)  ? _startup.SdkDir!  : InstallerEngine.DetectSdkDirectory();

            if (_startup.Mode != null) _selectedMode = _startup.Mode.Value;

            // Unset options fall back to per-mode defaults: the sample mod is off for players but
            // on for developers, PATH and the .vsix option default on, and the editor extension
            // defaults to whether the editor was found.
            ChkPlayerSample.IsChecked  = _startup.InstallSampleMod ?? false;
            ChkDevSample.IsChecked     = _startup.InstallSampleMod ?? true;
            ChkAddPath.IsChecked       = _startup.AddToPath ?? true;
            ChkVsCode.IsChecked        = _startup.InstallVsCodeExt ?? _vsCodeAvailable;
            // With no editor found the checkbox cannot be changed, and BuildCurrentPlan also
            // ignores it in that case.
            ChkVsCode.IsEnabled        = _vsCodeAvailable;
            ChkVs.IsChecked            = _startup.IncludeVsVsix ?? true;

            AttachSafePaste(InputGameDir);
            AttachSafePaste(InputSdkDir);

            // Texts are applied before the mode visuals and game status, since both of those read
            // strings from _s.
            ApplyLocalization();
            UpdateModeCardVisuals();
            UpdateGameDirStatus();

            // An uninstall launch skips the wizard and opens the uninstall page directly, without
            // animation, with its summary filled first.
            if (_startup.Uninstall)
            {
                PopulateUninstallSummary();
                ShowPage(PageId.Uninstall, animate: false);
            }
            else
            {
                ShowPage(PageId.Mode, animate: false);
            }

            // Automatic runs are deferred to Loaded so they start once the window is shown rather
            // than inside the constructor.
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // Auto-install builds its plan from the controls the constructor just filled.
            // Auto-uninstall is skipped silently when no manifest was found.
            if (_startup.AutoInstall)
            {
                await RunInstallAsync(BuildCurrentPlan());
            }
            else if (_startup.AutoUninstall && _existingManifest != null)
            {
                await RunUninstallAsync(_existingManifest);
            }
        }

        // ------------------------------------------------------------------
        // Localization
        // ------------------------------------------------------------------

        private void ApplyLocalization()
        {
            // Rewrites every visible caption from _s, so switching language mid-wizard only needs
            // this one call.
            Title = _s.WindowTitle;

            var accentTint   = (Brush)FindResource("AccentTintBrush");
            var accent       = (Brush)FindResource("AccentBrush");
            var textDim      = (Brush)FindResource("TextDimBrush");

            // The active language button gets the accent tint and accent text, and the other one
            // is drawn transparent with dimmed text.
            BtnLangRu.Background = _s.Lang == UiLang.Ru ? accentTint : Brushes.Transparent;
            BtnLangRu.Foreground = _s.Lang == UiLang.Ru ? accent : textDim;
            BtnLangEn.Background = _s.Lang == UiLang.En ? accentTint : Brushes.Transparent;
            BtnLangEn.Foreground = _s.Lang == UiLang.En ? accent : textDim;

            Step1Label.Text = _s.Step1; Step2Label.Text = _s.Step2;
            Step3Label.Text = _s.Step3; Step4Label.Text = _s.Step4;

            TxtModeKicker.Text   = _s.ModeKicker;
            TxtModeTitle.Text    = _s.ModeTitle;
            TxtModeSubtitle.Text = _s.ModeSubtitle;

            TxtCardPlayerTitle.Text = _s.CardPlayerTitle;
            TxtPlayerBadge.Text     = _s.CardPlayerBadge;
            TxtCardPlayerDesc.Text  = _s.CardPlayerDesc;
            TxtCardDevTitle.Text    = _s.CardDevTitle;
            TxtDevBadge.Text        = _s.CardDevBadge;
            TxtCardDevDesc.Text     = _s.CardDevDesc;
            TxtFooterNote.Text      = _s.FooterNote;
            BtnUninstallLink.Content = _s.BtnUninstallLink;

            // Config titles depend on the selected mode, so a language switch keeps the Player or
            // Developer wording.
            TxtConfigTitle.Text   = _selectedMode == SetupMode.Player ? _s.ConfigTitlePlayer : _s.ConfigTitleDev;
            TxtConfigSub.Text     = _selectedMode == SetupMode.Player ? _s.ConfigSubPlayer   : _s.ConfigSubDev;
            TxtLabelGameDir.Text  = _s.LabelGameDir;
            TxtLabelSdkDir.Text   = _s.LabelSdkDir;
            BtnBrowseGame.Content = _s.BtnBrowse;
            BtnBrowseSdk.Content  = _s.BtnBrowse;

            TxtPlayerInfoTitle.Text   = _s.PlayerInfoTitle;
            TxtPlayerInfoBody.Text    = _s.PlayerInfoBody;
            TxtPlayerSampleTitle.Text = _s.OptSampleMod;
            TxtPlayerSampleHint.Text  = _s.OptSampleModHint;

            TxtDevSampleTitle.Text  = _s.OptSampleMod;
            TxtDevSampleHint.Text   = _s.OptSampleModHint;
            TxtAddPathTitle.Text    = _s.OptAddPath;
            TxtAddPathHint.Text     = _s.OptAddPathHint;
            TxtVsCodeTitle.Text     = _s.OptVsCode;
            // The hint for the editor extension switches between a found and a missing message,
            // matching the disabled state set in the constructor.
            TxtVsCodeHint.Text      = _vsCodeAvailable ? _s.OptVsCodeHintFound : _s.OptVsCodeHintMissing;
            TxtVsTitle.Text         = _s.OptVs;
            TxtVsHint.Text          = _s.OptVsHint;

            // The Done texts follow _wasUninstallDone so a language switch on the result page
            // keeps the install or uninstall wording.
            TxtDoneTitle.Text    = _wasUninstallDone ? _s.UninstallDoneTitle    : _s.DoneTitle;
            TxtDoneSubtitle.Text = _wasUninstallDone ? _s.UninstallDoneSubtitle : _s.DoneSubtitle;
            TxtDoneGameLabel.Text = _s.DoneGameLabel;
            TxtDoneSdkLabel.Text  = _s.DoneSdkLabel;

            BtnOpenGameDir.Content = _s.DoneOpenHint;
            BtnOpenSdkDir.Content  = _s.DoneOpenHint;
            BtnLaunchGame.Content  = _s.BtnLaunchGame;
            BtnOpenDocs.Content    = _s.BtnOpenDocs;
            BtnInstallVsix.Content = _s.BtnInstallVsix;

            TxtUninstTitle.Text     = _s.UninstallTitle;
            TxtUninstSub.Text       = _s.UninstallSubtitle;
            TxtUninstWillRemove.Text = _s.UninstallWillRemove;
            TxtUninstNotice.Text    = _s.UninstallNotice;
            BtnDoUninstall.Content  = _s.BtnUninstallNow;

            BtnBack.Content  = "←  " + _s.BtnBack;
            BtnFinish.Content = _s.BtnClose;

            // Both calls below produce localized text that depends on current state, so they are
            // refreshed here as well.
            UpdateNextButtonCaption();
            UpdateGameDirStatus();
        }

        private void UpdateNextButtonCaption()
        {
            // Only the Mode and Config pages show the Next button; on other pages the caption is
            // left as it was.
            if (_currentPage == PageId.Mode)
            {
                BtnNext.Content = _s.BtnContinue + "  →";
            }
            else if (_currentPage == PageId.Config)
            {
                var gameDir = CleanPath(InputGameDir.Text);
                var sdkDir  = CleanPath(InputSdkDir.Text);

                // The caption asks for elevation only when not already admin and a syntactically
                // valid folder is not writable; the SDK folder counts only in Developer mode.
                // Invalid or empty paths never trigger it, because IsValidFolderPath is checked
                // before CanWriteDirectory.
                bool needsAdmin = !InstallerEngine.IsAdministrator()
                    && ((IsValidFolderPath(gameDir) && !InstallerEngine.CanWriteDirectory(gameDir))
                        || (_selectedMode == SetupMode.Developer && IsValidFolderPath(sdkDir) && !InstallerEngine.CanWriteDirectory(sdkDir)));

                BtnNext.Content = needsAdmin ? _s.BtnInstallAdmin : _s.BtnInstall;
            }
        }

        // ------------------------------------------------------------------
        // Mode card visuals
        // ------------------------------------------------------------------

        private void UpdateModeCardVisuals()
        {
            // Repaints both mode cards from _selectedMode. It also undoes any hover border set by
            // ModeCard_MouseEnter, which is why MouseLeave just calls it.
            var accent      = (Brush)FindResource("AccentBrush");
            var border      = (Brush)FindResource("BorderBrushDark");
            var borderStrong= (Brush)FindResource("BorderStrongBrush");
            var bgPanel     = (Brush)FindResource("BgPanelBrush");
            // A fixed background for the selected card, built from literal RGB values rather than
            // from a resource.
            var hoverBg     = new SolidColorBrush(Color.FromRgb(27, 32, 46));

            bool isPlayer = _selectedMode == SetupMode.Player;

            CardPlayer.BorderBrush = isPlayer ? accent : border;
            CardPlayer.Background  = isPlayer ? hoverBg : bgPanel;
            CheckPlayer.Background = isPlayer ? accent  : Brushes.Transparent;
            CheckPlayer.BorderBrush= isPlayer ? accent  : borderStrong;
            CheckPlayerMark.Visibility = isPlayer ? Visibility.Visible : Visibility.Collapsed;

            // The Developer card mirrors the Player card: exactly one of the two is drawn selected
            // with its check mark visible.
            CardDev.BorderBrush = !isPlayer ? accent : border;
            CardDev.Background  = !isPlayer ? hoverBg : bgPanel;
            CheckDev.Background = !isPlayer ? accent  : Brushes.Transparent;
            CheckDev.BorderBrush= !isPlayer ? accent  : borderStrong;
            CheckDevMark.Visibility = !isPlayer ? Visibility.Visible : Visibility.Collapsed;

            // The Config page shows only the option panel for the chosen mode.
            PanelPlayerConfig.Visibility = isPlayer ? Visibility.Visible : Visibility.Collapsed;
            PanelDevConfig.Visibility    = !isPlayer ? Visibility.Visible : Visibility.Collapsed;

            // Repeats the mode-dependent config title logic from ApplyLocalization so a mode
            // change updates the titles without a full relocalization.
            TxtConfigTitle.Text = isPlayer ? _s.ConfigTitlePlayer : _s.ConfigTitleDev;
            TxtConfigSub.Text   = isPlayer ? _s.ConfigSubPlayer   : _s.ConfigSubDev;
        }

        // ------------------------------------------------------------------
        // Path sanitization + strict validation (avoids ArgumentException and
        // wildcard-only paths crashing setup at startup).
        // ------------------------------------------------------------------

        private static string SanitizePastedText(string raw)
        {
            // Null and empty input both give an empty string.
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            // Line breaks are removed everywhere, not just at the ends. Example:
            // "\"C:\\Games\"\r\n" becomes "\"C:\\Games\"", and the quote check below then yields
            // C:\Games.
            var t = raw.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
            // A single pair of surrounding double quotes is removed, and the inner text is trimmed
            // again; a lone quote is kept.
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"')
                t = t.Substring(1, t.Length - 2).Trim();

            return t;
        }

        /// <summary>
        /// Cleans a path box value and strips trailing backslashes. The length limit keeps a drive
        /// root intact: "D:\Mods\\" becomes "D:\Mods", while "C:\" stays "C:\".
        /// </summary>
        private static string CleanPath(string raw)
        {
            var t = SanitizePastedText(raw);
            while (t.Length > 3 && t[t.Length - 1] == '\\') t = t.Substring(0, t.Length - 1);
            return t;
        }

        private static bool IsValidFolderPath(string? dir)
        {
            // Rejects null, empty and whitespace, characters from GetInvalidPathChars, and the
            // wildcards '*' and '?'. GetInvalidPathChars does not list the wildcards, so they are
            // checked separately.
            if (string.IsNullOrWhiteSpace(dir)) return false;
            if (dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            if (dir.IndexOfAny(new[] { '*', '?' }) >= 0) return false;

            try
            {
                // GetFullPath throws on malformed paths; any exception makes the path invalid
                // instead of reaching the caller.
                var full = Path.GetFullPath(dir);
                if (string.IsNullOrWhiteSpace(full)) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks for a file only inside a folder that passed IsValidFolderPath, and reports false
        /// rather than throwing on I/O or format errors.
        /// </summary>
        private static bool SafeFileExistsIn(string? dir, string fileName)
        {
            if (!IsValidFolderPath(dir)) return false;
            try
            {
                return File.Exists(Path.Combine(dir!, fileName));
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Clipboard reading (WPF Clipboard + classic Win32 fallback)
        // ------------------------------------------------------------------

        private static string? TryReadClipboardTextWin32()
        {
            // Up to six attempts, each followed by a 20 ms sleep when OpenClipboard fails because
            // another process holds the clipboard, so the worst case waits about 120 ms.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // A null owner window is passed, so the clipboard is opened without tying it to
                // this window.
                if (OpenClipboard(IntPtr.Zero))
                {
                    try
                    {
                        var h = GetClipboardData(CF_UNICODETEXT);
                        // Once the clipboard is open, missing text or a failed lock returns null
                        // at once without retrying; the finally below still closes the clipboard.
                        if (h == IntPtr.Zero) return null;
                        // The handle is a global memory block that has to be locked to get a
                        // readable pointer. PtrToStringUni reads UTF-16 characters up to the
                        // terminating null, and the inner finally unlocks the block before the
                        // clipboard is closed.
                        var ptr = GlobalLock(h);
                        if (ptr == IntPtr.Zero) return null;
                        try { return Marshal.PtrToStringUni(ptr); }
                        finally { GlobalUnlock(h); }
                    }
                    catch { return null; }
                    finally { CloseClipboard(); }
                }

                // Clipboard still busy — brief back-off and retry.
                Thread.Sleep(20);
            }

            return null;
        }

        /// <summary>
        /// Tries the raw Win32 read first and falls back to the WPF Clipboard API only when that
        /// returns null.
        /// </summary>
        private static string? TryReadClipboardText()
        {
            var win32 = TryReadClipboardTextWin32();
            if (win32 != null) return win32;

            // Up to four WPF attempts. An exception, such as the clipboard being busy, sleeps 20
            // ms and retries, while a clipboard with no text returns null at once.
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    return Clipboard.ContainsText() ? Clipboard.GetText() : null;
                }
                catch
                {
                    Thread.Sleep(20);
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the current selection with the text and puts the caret after it. Example: text
        /// "abcdef" with selection start 2 and length 3, inserting "X", gives "abXf" and caret 3.
        /// </summary>
        private static void InsertTextAtSelection(TextBox tb, string text)
        {
            var current = tb.Text ?? string.Empty;
            // Start and length are clamped to the current text, so Substring cannot go out of
            // range even if the selection values are stale.
            var start = Math.Max(0, Math.Min(tb.SelectionStart, current.Length));
            var len   = Math.Max(0, Math.Min(tb.SelectionLength, current.Length - start));

            // Setting Text raises TextChanged, so a paste into the game box refreshes the game
            // status badge and the Next caption.
            tb.Text        = current.Substring(0, start) + text + current.Substring(start + len);
            tb.CaretIndex  = start + text.Length;
        }

        /// <summary>
        /// Installs two paste interceptions on the box; both route the text through
        /// SanitizePastedText before inserting it at the selection.
        /// </summary>
        private void AttachSafePaste(TextBox tb)
        {
            // Preview Paste: the clipboard is read through TryReadClipboardText.
            CommandManager.AddPreviewExecutedHandler(tb, (sender, e) =>
            {
                // Every other command, such as Copy or Cut, passes through untouched.
                if (!ReferenceEquals(e.Command, ApplicationCommands.Paste)) return;

                e.Handled = true;       // Stop the native TextBox paste.
                var raw = TryReadClipboardText();
                // When no clipboard text can be read, the paste does nothing, because the native
                // paste has already been suppressed.
                if (raw == null) return;

                InsertTextAtSelection(tb, SanitizePastedText(raw));
            });

            // Fallback for pastes that arrive through the data object.
            DataObject.AddPastingHandler(tb, (sender, e) =>
            {
                try
                {
                    // Only Unicode text is taken over; other formats are left to the TextBox's own
                    // handling.
                    if (e.DataObject != null && e.DataObject.GetDataPresent(DataFormats.UnicodeText))
                    {
                        var raw = e.DataObject.GetData(DataFormats.UnicodeText) as string;
                        if (raw != null)
                        {
                            // The native paste is cancelled before the sanitized text is inserted,
                            // so the text is not inserted twice.
                            e.CancelCommand();
                            InsertTextAtSelection(tb, SanitizePastedText(raw));
                        }
                    }
                }
                catch
                {
                    // If reading the data object throws, the paste is cancelled and nothing is
                    // inserted.
                    e.CancelCommand();
                }
            });
        }

        // ------------------------------------------------------------------
        // Page navigation
        // ------------------------------------------------------------------

        private void UpdateGameDirStatus()
        {
            // The badge reflects only whether the cleaned game folder contains game.exe; a missing
            // or invalid folder shows the warning state.
            var dir = CleanPath(InputGameDir.Text);
            bool ok = SafeFileExistsIn(dir, "game.exe");

            if (ok)
            {
                // Found state uses literal translucent ARGB brushes for the badge plus the OkBrush
                // resource for the dot and text.
                BadgeGameStatus.Background  = new SolidColorBrush(Color.FromArgb(26,  74, 222, 128));
                BadgeGameStatus.BorderBrush = new SolidColorBrush(Color.FromArgb(68,  74, 222, 128));
                DotGameStatus.Fill  = (Brush)FindResource("OkBrush");
                TxtGameStatus.Foreground = (Brush)FindResource("OkBrush");
                TxtGameStatus.Text = _s.GameFound;
            }
            else
            {
                // Missing state uses a second pair of literal translucent ARGB brushes plus the
                // WarnBrush resource.
                BadgeGameStatus.Background  = new SolidColorBrush(Color.FromArgb(26,  251, 191, 36));
                BadgeGameStatus.BorderBrush = new SolidColorBrush(Color.FromArgb(68,  251, 191, 36));
                DotGameStatus.Fill  = (Brush)FindResource("WarnBrush");
                TxtGameStatus.Foreground = (Brush)FindResource("WarnBrush");
                TxtGameStatus.Text = _s.GameMissing;
            }

            // The Next caption depends on the game folder's writability, so it is refreshed when
            // the Config page is showing.
            if (_currentPage == PageId.Config)
                UpdateNextButtonCaption();
        }

        private void ShowPage(PageId page, bool animate = true)
        {
            // Sets the page and then derives every page panel, the stepper and the footer buttons
            // from it, so no earlier visibility survives a page change.
            _currentPage = page;

            PageMode.Visibility      = page == PageId.Mode      ? Visibility.Visible : Visibility.Collapsed;
            PageConfig.Visibility    = page == PageId.Config    ? Visibility.Visible : Visibility.Collapsed;
            PageProgress.Visibility  = page == PageId.Progress  ? Visibility.Visible : Visibility.Collapsed;
            PageDone.Visibility      = page == PageId.Done      ? Visibility.Visible : Visibility.Collapsed;
            PageUninstall.Visibility = page == PageId.Uninstall ? Visibility.Visible : Visibility.Collapsed;

            // The uninstall page is outside the four-step flow, so the stepper is hidden there.
            StepperPanel.Visibility = page == PageId.Uninstall ? Visibility.Collapsed : Visibility.Visible;
            UpdateStepper(page);

            // Back appears on Config, and on the uninstall page only when it was reached from the
            // Mode page; a window launched for uninstall has no Mode step to return to.
            bool showBack = page == PageId.Config || (page == PageId.Uninstall && !_startup.Uninstall);
            BtnBack.Visibility        = showBack ? Visibility.Visible : Visibility.Collapsed;
            // With a manifest present the Mode page offers the uninstall link; without one it
            // shows the footer note instead.
            BtnUninstallLink.Visibility = page == PageId.Mode && _existingManifest != null ? Visibility.Visible : Visibility.Collapsed;
            TxtFooterNote.Visibility  = page == PageId.Mode && _existingManifest == null ? Visibility.Visible : Visibility.Collapsed;

            bool showNext = page == PageId.Mode || page == PageId.Config;
            BtnNext.Visibility         = showNext ? Visibility.Visible : Visibility.Collapsed;
            // The uninstall page shows the uninstall button when a manifest exists, and otherwise
            // a close button, since there is nothing to remove.
            BtnDoUninstall.Visibility  = page == PageId.Uninstall && _existingManifest != null ? Visibility.Visible : Visibility.Collapsed;
            BtnFinish.Visibility       = page == PageId.Done || (page == PageId.Uninstall && _existingManifest == null) ? Visibility.Visible : Visibility.Collapsed;

            UpdateNextButtonCaption();

            if (animate)
            {
                // Each change fades the page host from 0 to 1 opacity and slides it up 10 units to
                // 0 over 180 ms with ease-out. The constructor passes animate: false for the first
                // page.
                var fade  = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                var slide = new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                PageHost.BeginAnimation(OpacityProperty, fade);
                PageSlide.BeginAnimation(TranslateTransform.YProperty, slide);
            }
        }

        private void UpdateStepper(PageId page)
        {
            // Maps pages to steps 1 to 4; Uninstall falls to the default of 1, but the stepper is
            // hidden on that page anyway.
            var step = page switch
            {
                PageId.Mode     => 1,
                PageId.Config   => 2,
                PageId.Progress => 3,
                PageId.Done     => 4,
                _ => 1
            };

            SetStepStyle(Step1Pill, Step1Num, Step1Label, 1, step);
            SetStepStyle(Step2Pill, Step2Num, Step2Label, 2, step);
            SetStepStyle(Step3Pill, Step3Num, Step3Label, 3, step);
            SetStepStyle(Step4Pill, Step4Num, Step4Label, 4, step);
        }

        /// <summary>
        /// Draws one stepper pill as current (accent), completed (OkBrush number and dimmed label)
        /// or upcoming (faint). Example: with active = 3, steps 1 and 2 show as completed and step
        /// 4 as upcoming.
        /// </summary>
        private void SetStepStyle(Border pill, TextBlock num, TextBlock label, int step, int active)
        {
            var accentTint= (Brush)FindResource("AccentTintBrush");
            var accent    = (Brush)FindResource("AccentBrush");
            var ok        = (Brush)FindResource("OkBrush");
            var textFaint = (Brush)FindResource("TextFaintBrush");
            var text      = (Brush)FindResource("TextBrush");

            if (step == active)
            {
                pill.Background    = accentTint;
                num.Foreground     = accent;
                label.Foreground   = text;
            }
            else if (step < active)
            {
                pill.Background    = Brushes.Transparent;
                num.Foreground     = ok;
                label.Foreground   = (Brush)FindResource("TextDimBrush");
            }
            else
            {
                pill.Background    = Brushes.Transparent;
                num.Foreground     = textFaint;
                label.Foreground   = textFaint;
            }
        }

        // ------------------------------------------------------------------
        // Plan building
        // ------------------------------------------------------------------

        private InstallPlan BuildCurrentPlan() => new InstallPlan
        {
            Mode              = _selectedMode,
            GameDir           = CleanPath(InputGameDir.Text),
            SdkDir            = CleanPath(InputSdkDir.Text),
            InstallSampleMod  = _selectedMode == SetupMode.Player
                                    ? (ChkPlayerSample.IsChecked ?? false)
                                    : (ChkDevSample.IsChecked ?? false),
            AddToPath         = _selectedMode == SetupMode.Developer && (ChkAddPath.IsChecked ?? false),
            InstallVsCodeExt  = _selectedMode == SetupMode.Developer && _vsCodeAvailable && (ChkVsCode.IsChecked ?? false),
            IncludeVsVsix     = _selectedMode == SetupMode.Developer && (ChkVs.IsChecked ?? false),
        };

        /// <summary>
        /// The list is built from the manifest's stored paths and flags, not from what is on disk.
        /// Entries appear only for non-empty folders, the sample mod only when the manifest says it
        /// was installed, and the result has no trailing newline.
        /// </summary>
        private void PopulateUninstallSummary()
        {
            if (_existingManifest == null)
            {
                TxtUninstSummary.Text = _s.UninstallNothingFound;
                return;
            }

            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(_existingManifest.GameDir))
            {
                sb.AppendLine("• " + Path.Combine(_existingManifest.GameDir, "d3d8.dll"));
                sb.AppendLine("• " + Path.Combine(_existingManifest.GameDir, "AzForge.dll"));
                if (_existingManifest.InstalledSampleMod)
                    sb.AppendLine("• " + Path.Combine(_existingManifest.GameDir, "mods", "SampleMod.amod"));
            }
            if (!string.IsNullOrEmpty(_existingManifest.SdkDir))
                sb.AppendLine("• " + _existingManifest.SdkDir + "  (SDK & tools)");
            if (!string.IsNullOrEmpty(_existingManifest.AddedPathDir))
                sb.AppendLine("• PATH: " + _existingManifest.AddedPathDir);

            TxtUninstSummary.Text = sb.ToString().TrimEnd();
        }

        // ------------------------------------------------------------------
        // Custom modal dialog (replaces MessageBox)
        // ------------------------------------------------------------------

        private Task<bool> ShowModalAsync(string title, string message, bool showCancel = true, string? okText = null, string? cancelText = null)
        {
            // Shows the in-window overlay and returns a task the caller awaits. The default button
            // captions follow the UI language when no texts are given.
            ModalTitle.Text   = title;
            ModalMessage.Text = message;
            ModalBtnOk.Content     = okText ?? (_s.Lang == UiLang.Ru ? "Да" : "Yes");
            ModalBtnCancel.Content = cancelText ?? (_s.Lang == UiLang.Ru ? "Отмена" : "Cancel");
            ModalBtnCancel.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
            ModalOverlay.Visibility   = Visibility.Visible;

            // A fresh source for each modal; the OK and Cancel handlers complete it, and
            // TrySetResult keeps a repeated click from throwing.
            _modalTcs = new TaskCompletionSource<bool>();
            return _modalTcs.Task;
        }

        /// <summary>
        /// OK hides the overlay and answers true. Callers that showed no Cancel button just await
        /// it as an acknowledgement.
        /// </summary>
        private void ModalBtnOk_Click(object sender, RoutedEventArgs e)
        {
            ModalOverlay.Visibility = Visibility.Collapsed;
            _modalTcs?.TrySetResult(true);
        }

        private void ModalBtnCancel_Click(object sender, RoutedEventArgs e)
        {
            ModalOverlay.Visibility = Visibility.Collapsed;
            _modalTcs?.TrySetResult(false);
        }

        // ------------------------------------------------------------------
        // Event handlers — chrome
        // ------------------------------------------------------------------

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the custom title bar move the window; DragMove is called only while the left
            // button is still pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing is refused while an operation runs, so an install or uninstall cannot be cut
            // off by the window's close button.
            if (_isBusy) return;

            if (_wasUninstallDone)
                InstallerEngine.ScheduleSelfDeleteIfUninstaller();

            Close();
        }

        // ------------------------------------------------------------------
        // Event handlers — localization
        // ------------------------------------------------------------------

        private void BtnLangRu_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the string table for the chosen language and repaints all captions; the
            // page and inputs are kept.
            _s = new Strings(UiLang.Ru);
            ApplyLocalization();
        }

        private void BtnLangEn_Click(object sender, RoutedEventArgs e)
        {
            _s = new Strings(UiLang.En);
            ApplyLocalization();
        }

        // ------------------------------------------------------------------
        // Event handlers — mode cards
        // ------------------------------------------------------------------

        private void CardPlayer_Click(object sender, MouseButtonEventArgs e)
        {
            // A single click selects the card; a double click also moves straight to the Config
            // page.
            _selectedMode = SetupMode.Player;
            UpdateModeCardVisuals();
            if (e.ClickCount == 2) ShowPage(PageId.Config);
        }

        private void CardDev_Click(object sender, MouseButtonEventArgs e)
        {
            _selectedMode = SetupMode.Developer;
            UpdateModeCardVisuals();
            if (e.ClickCount == 2) ShowPage(PageId.Config);
        }

        private void ModeCard_MouseEnter(object sender, MouseEventArgs e)
        {
            var border = sender as Border;
            if (border == null) return;

            // The hover border is applied only to the card that is not selected, so the selected
            // card keeps its accent border.
            bool isPlayerSelected = border == CardPlayer && _selectedMode == SetupMode.Player;
            bool isDevSelected    = border == CardDev    && _selectedMode == SetupMode.Developer;

            if (!isPlayerSelected && !isDevSelected)
            {
                border.BorderBrush = (Brush)FindResource("AccentBorderBrush");
            }
        }

        private void ModeCard_MouseLeave(object sender, MouseEventArgs e)
        {
            UpdateModeCardVisuals();
        }

        // ------------------------------------------------------------------
        // Event handlers — config page
        // ------------------------------------------------------------------

        private void InputGameDir_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing in the game box refreshes the badge, and on the Config page also the Next
            // caption.
            UpdateGameDirStatus();
        }

        private void InputSdkDir_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The SDK folder has no badge, so only the admin-aware Next caption needs updating.
            if (_currentPage == PageId.Config)
                UpdateNextButtonCaption();
        }

        private void BtnBrowseGame_Click(object sender, RoutedEventArgs e)
        {
            // The current box value, cleaned, is passed to the picker; cancelling returns empty or
            // whitespace and leaves the box unchanged.
            var picked = FolderPicker.PickFolder(this, _s.PickerGameTitle, CleanPath(InputGameDir.Text));
            if (!string.IsNullOrWhiteSpace(picked))
                InputGameDir.Text = CleanPath(picked!);
        }

        private void BtnBrowseSdk_Click(object sender, RoutedEventArgs e)
        {
            var picked = FolderPicker.PickFolder(this, _s.PickerSdkTitle, CleanPath(InputSdkDir.Text));
            if (!string.IsNullOrWhiteSpace(picked))
                InputSdkDir.Text = CleanPath(picked!);
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            ShowPage(PageId.Mode);
        }

        private void BtnUninstallLink_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            // The manifest is read again here, so an install done in this session is listed for
            // removal.
            _existingManifest = InstallerEngine.LoadExistingManifest();
            PopulateUninstallSummary();
            ShowPage(PageId.Uninstall);
        }

        private async void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            // From the Mode page Next only moves on; validation happens when leaving Config.
            if (_currentPage == PageId.Mode)
            {
                ShowPage(PageId.Config);
                return;
            }

            if (_currentPage == PageId.Config)
            {
                var plan = BuildCurrentPlan();

                // Checks run in a fixed order: empty paths, malformed paths, a missing game.exe
                // (which the user may accept), a running game, and finally write access. The SDK
                // folder is checked only in Developer mode.
                if (string.IsNullOrWhiteSpace(plan.GameDir) || (plan.Mode == SetupMode.Developer && string.IsNullOrWhiteSpace(plan.SdkDir)))
                {
                    await ShowModalAsync(_s.WindowTitle, _s.ErrEmptyPath, showCancel: false, okText: "OK");
                    return;
                }

                if (!IsValidFolderPath(plan.GameDir) ||
                    (plan.Mode == SetupMode.Developer && !IsValidFolderPath(plan.SdkDir)))
                {
                    await ShowModalAsync(_s.WindowTitle, _s.ErrInvalidPath, showCancel: false, okText: "OK");
                    return;
                }

                // A folder without game.exe is only a warning; the user can confirm and install
                // there anyway.
                if (!SafeFileExistsIn(plan.GameDir, "game.exe"))
                {
                    bool proceed = await ShowModalAsync(_s.ConfirmMissingGameTitle, _s.ConfirmMissingGameText(plan.GameDir), showCancel: true);
                    if (!proceed) return;
                }

                // A running game blocks the install outright, with no option to proceed.
                if (InstallerEngine.IsGameRunning(plan.GameDir))
                {
                    await ShowModalAsync(_s.ErrGameRunningTitle, _s.ErrGameRunningText, showCancel: false, okText: "OK");
                    return;
                }

                // Admin gating: if the chosen folder is not writable and we are
                // not already elevated — offer a gracefully elevated relaunch.
                bool needsElevation = !InstallerEngine.IsAdministrator()
                    && (!InstallerEngine.CanWriteDirectory(plan.GameDir)
                        || (plan.Mode == SetupMode.Developer && !InstallerEngine.CanWriteDirectory(plan.SdkDir)));

                if (needsElevation)
                {
                    var ask = await ShowModalAsync(_s.AdminNeededTitle, _s.AdminNeededText, showCancel: true);
                    if (!ask) return;

                    // The plan and UI language are turned into arguments for an elevated copy of
                    // the setup program. This window closes only when that relaunch reports
                    // success; otherwise it stays open on the Config page.
                    var admArgs = InstallerEngine.BuildResumeInstallArgs(plan, _s.Lang);
                    if (InstallerEngine.RestartElevated(admArgs))
                    {
                        Close();
                    }
                    return;
                }

                await RunInstallAsync(plan);
            }
        }

        private async void BtnDoUninstall_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while busy or when no install record exists.
            if (_isBusy || _existingManifest == null) return;

            if (!string.IsNullOrEmpty(_existingManifest.GameDir) && InstallerEngine.IsGameRunning(_existingManifest.GameDir))
            {
                await ShowModalAsync(_s.ErrGameRunningTitle, _s.ErrGameRunningText, showCancel: false, okText: "OK");
                return;
            }

            // Only the game folder's write access decides whether elevation is needed for
            // uninstall.
            if (!InstallerEngine.IsAdministrator()
                && !string.IsNullOrEmpty(_existingManifest.GameDir)
                && !InstallerEngine.CanWriteDirectory(_existingManifest.GameDir))
            {
                var ask = await ShowModalAsync(_s.AdminNeededTitle, _s.AdminNeededText, showCancel: true);
                if (!ask) return;

                // The elevated copy receives the auto-uninstall flag and the current language. It
                // uninstalls from Loaded once it has loaded its own manifest.
                var lang = _s.Lang == UiLang.Ru ? "ru" : "en";
                if (InstallerEngine.RestartElevated("--auto-uninstall --lang " + lang))
                {
                    Close();
                }
                return;
            }

            await RunUninstallAsync(_existingManifest);
        }

        // ------------------------------------------------------------------
        // Install / Uninstall orchestration (progress page)
        // ------------------------------------------------------------------

        private async Task RunInstallAsync(InstallPlan plan)
        {
            // Busy is set first, so navigation and closing are blocked before any UI changes.
            _isBusy = true;
            _wasUninstallDone = false;
            _lastPlan = plan;

            BtnClose.IsEnabled = false;

            TxtProgressTitle.Text   = _s.ProgressTitleInstall;
            TxtProgressStatus.Text  = _s.ProgressPreparing;
            TxtProgressPercent.Text = "0%";
            // The last run's animation still holds Width, so it is released before the reset.
            ProgressFill.BeginAnimation(FrameworkElement.WidthProperty, null);
            ProgressFill.Width      = 0;
            TxtLog.Text             = string.Empty;

            ShowPage(PageId.Progress);

            var logBuilder = new System.Text.StringBuilder();
            // Progress<T> created on the UI thread runs this callback on that thread, so the
            // controls can be updated directly. The whole log is rebuilt from the builder on each
            // new line and scrolled to the end.
            var progress   = new Progress<InstallProgress>(p =>
            {
                TxtProgressPercent.Text = p.Percent + "%";
                if (!string.IsNullOrEmpty(p.Status))
                    TxtProgressStatus.Text = p.Status;

                UpdateProgressBar(p.Percent);

                if (!string.IsNullOrEmpty(p.LogLine))
                {
                    logBuilder.AppendLine(p.LogLine);
                    TxtLog.Text = logBuilder.ToString().TrimEnd();
                    LogScroll.ScrollToEnd();
                }
            });

            try
            {
                // The 250 ms pause that follows lets progress callbacks still queued to the UI
                // thread run before the Done page replaces the progress page.
                await InstallerEngine.InstallAsync(plan, _s, progress);
                await Task.Delay(250);

                TxtDoneTitle.Text    = _s.DoneTitle;
                TxtDoneSubtitle.Text = _s.DoneSubtitle;

                RowDoneGame.Visibility   = Visibility.Visible;
                TxtDoneGamePath.Text     = plan.GameDir;

                // The SDK row is shown only for Developer installs.
                RowDoneSdk.Visibility    = plan.Mode == SetupMode.Developer ? Visibility.Visible : Visibility.Collapsed;
                TxtDoneSdkPath.Text      = plan.SdkDir;

                // The launch button appears only if game.exe exists after the install, independent
                // of the earlier confirmation.
                bool gameExe = SafeFileExistsIn(plan.GameDir, "game.exe");
                BtnLaunchGame.Visibility = gameExe ? Visibility.Visible : Visibility.Collapsed;

                // The .vsix button is offered only when the Developer plan asked for it, the SDK
                // folder is valid and the package file actually exists there.
                var vsixPath = plan.Mode == SetupMode.Developer && plan.IncludeVsVsix && IsValidFolderPath(plan.SdkDir)
                    ? Path.Combine(plan.SdkDir, "plugins", "vs2026", "AzForge.Templates.vsix")
                    : string.Empty;
                BtnInstallVsix.Visibility = !string.IsNullOrEmpty(vsixPath) && File.Exists(vsixPath) ? Visibility.Visible : Visibility.Collapsed;

                DoneActionsPanel.Visibility = Visibility.Visible;

                // Busy is cleared and Close re-enabled before the page switch, on both the success
                // and the failure path.
                _isBusy = false;
                BtnClose.IsEnabled = true;

                ShowPage(PageId.Done);
            }
            catch (Exception ex)
            {
                _isBusy = false;
                BtnClose.IsEnabled = true;

                TxtProgressStatus.Text = _s.ProgressFailed;
                // The error is appended to the same log the progress callback writes to, so
                // earlier lines are kept above it.
                logBuilder.AppendLine("[ERROR] " + ex.Message);
                TxtLog.Text = logBuilder.ToString().TrimEnd();
                LogScroll.ScrollToEnd();

                await ShowModalAsync(_s.ProgressFailed, ex.Message, showCancel: false, okText: "OK");
                // A failed install returns to the Config page with the user's inputs untouched,
                // ready for another try.
                ShowPage(PageId.Config);
            }
        }

        private async Task RunUninstallAsync(InstalledManifest manifest)
        {
            _isBusy = true;
            // Set at the start so the close and Done logic treat this as an uninstall; the catch
            // below resets it.
            _wasUninstallDone = true;

            BtnClose.IsEnabled = false;

            TxtProgressTitle.Text   = _s.ProgressTitleUninstall;
            TxtProgressStatus.Text  = _s.ProgressPreparing;
            TxtProgressPercent.Text = "0%";
            // The last run's animation still holds Width, so it is released before the reset.
            ProgressFill.BeginAnimation(FrameworkElement.WidthProperty, null);
            ProgressFill.Width      = 0;
            TxtLog.Text             = string.Empty;

            ShowPage(PageId.Progress);

            var logBuilder = new System.Text.StringBuilder();
            // Same progress handling as the install path: percent, status, animated bar and an
            // appended, auto-scrolled log.
            var progress   = new Progress<InstallProgress>(p =>
            {
                TxtProgressPercent.Text = p.Percent + "%";
                if (!string.IsNullOrEmpty(p.Status))
                    TxtProgressStatus.Text = p.Status;

                UpdateProgressBar(p.Percent);

                if (!string.IsNullOrEmpty(p.LogLine))
                {
                    logBuilder.AppendLine(p.LogLine);
                    TxtLog.Text = logBuilder.ToString().TrimEnd();
                    LogScroll.ScrollToEnd();
                }
            });

            try
            {
                await InstallerEngine.UninstallAsync(manifest, _s, progress);
                await Task.Delay(250);

                TxtDoneTitle.Text    = _s.UninstallDoneTitle;
                TxtDoneSubtitle.Text = _s.UninstallDoneSubtitle;

                // After uninstall only the game folder row can show, and only if the manifest had
                // one; the SDK row and the post-install actions are hidden.
                RowDoneGame.Visibility = !string.IsNullOrEmpty(manifest.GameDir) ? Visibility.Visible : Visibility.Collapsed;
                TxtDoneGamePath.Text = manifest.GameDir;

                RowDoneSdk.Visibility = Visibility.Collapsed;
                DoneActionsPanel.Visibility = Visibility.Collapsed;

                // Clearing the manifest means a return to the Mode page shows the footer note
                // instead of the uninstall link.
                _existingManifest = null;

                _isBusy = false;
                BtnClose.IsEnabled = true;

                ShowPage(PageId.Done);
            }
            catch (Exception ex)
            {
                _isBusy = false;
                // Nothing was uninstalled, so closing must not schedule the setup program's deletion.
                _wasUninstallDone = false;
                BtnClose.IsEnabled = true;
                await ShowModalAsync(_s.ProgressFailed, ex.Message, showCancel: false, okText: "OK");
                // A failed uninstall goes back to the uninstall page with the manifest still set,
                // so the user can retry.
                ShowPage(PageId.Uninstall);
            }
        }

        private void UpdateProgressBar(int percent)
        {
            // Width is the track's measured width minus 2; before the track has been measured
            // (width 2 or less) a fixed 720 is used. Example: percent 50 on a 402-wide track
            // targets 50/100 × 400 = 200.
            double totalWidth = ProgressTrack.ActualWidth > 2 ? ProgressTrack.ActualWidth - 2 : 720;
            // Percent is clamped to 0–100, and each report animates from the current width to the
            // new target over 160 ms.
            var anim = new DoubleAnimation(Math.Max(0, Math.Min(100, percent)) / 100.0 * totalWidth, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            ProgressFill.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }

        /// <summary>
        /// The button opens whatever path the Done page is showing, for either the install or the
        /// uninstall result.
        /// </summary>
        private void BtnOpenGameDir_Click(object sender, RoutedEventArgs e)
        {
            OpenPath(TxtDoneGamePath.Text);
        }

        private void BtnOpenSdkDir_Click(object sender, RoutedEventArgs e)
        {
            OpenPath(TxtDoneSdkPath.Text);
        }

        private void BtnLaunchGame_Click(object sender, RoutedEventArgs e)
        {
            // Uses the last plan and checks game.exe again, because the file may have been removed
            // since the Done page appeared. Launch errors are swallowed.
            if (_lastPlan == null || !SafeFileExistsIn(_lastPlan.GameDir, "game.exe")) return;
            var exe = Path.Combine(_lastPlan.GameDir, "game.exe");
            try
            {
                // The working directory is set to the game folder so the game starts from its own
                // directory.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName         = exe,
                    WorkingDirectory = _lastPlan.GameDir,
                    UseShellExecute  = true
                });
            }
            catch { }
        }

        private void BtnInstallVsix_Click(object sender, RoutedEventArgs e)
        {
            // Re-checks the SDK folder and the package file, then hands the .vsix to the shell to
            // open with its registered handler.
            if (_lastPlan == null || !IsValidFolderPath(_lastPlan.SdkDir)) return;
            var vsix = Path.Combine(_lastPlan.SdkDir, "plugins", "vs2026", "AzForge.Templates.vsix");
            if (File.Exists(vsix)) OpenPath(vsix);
        }

        private void BtnOpenDocs_Click(object sender, RoutedEventArgs e)
        {
            // The docs address from InstallerEngine is opened through the shell, which hands URLs
            // to the default browser.
            OpenPath(InstallerEngine.DocsUrl);
        }

        /// <summary>
        /// With UseShellExecute the shell opens folders, files and URLs with their default
        /// handlers. Empty targets are ignored and any launch error is swallowed.
        /// </summary>
        private static void OpenPath(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = target,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Mode, Config, Progress and Done map to stepper steps 1–4; Uninstall is a separate page
        /// with the stepper hidden.
        /// </summary>
        private enum PageId
        {
            Mode,
            Config,
            Progress,
            Done,
            Uninstall
        }
    }
}
