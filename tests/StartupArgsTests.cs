/*
 * Checks StartupArgs.Parse. Option values land in their members and option names match regardless
 * of case. Absent options stay null, unrecognised values give the default, and unknown options are
 * ignored. The theory round-trips a plan through InstallerEngine.BuildResumeInstallArgs and
 * SplitAsWindows, so a restart as administrator resumes with the same choices.
 */
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace AzForgeSetup.Tests
{
    public class StartupArgsTests
    {
        [Fact]
        public void EachOptionLandsInItsMember()
        {
            // "--unknown" at the end must be skipped without disturbing the options before it.
            var a = StartupArgs.Parse(new[]
            {
                "--lang", "ru", "--mode", "dev", "--game", @"C:\Games\Azangara", "--sdk", @"D:\AzForge",
                "--sample", "1", "--path", "1", "--vscode", "1", "--vs", "1", "--install", "--unknown"
            });

            Assert.Equal(UiLang.Ru, a.Lang);
            Assert.Equal(SetupMode.Developer, a.Mode);
            Assert.Equal(@"C:\Games\Azangara", a.GameDir);
            Assert.Equal(@"D:\AzForge", a.SdkDir);
            Assert.True(a.InstallSampleMod);
            Assert.True(a.AddToPath);
            Assert.True(a.InstallVsCodeExt);
            Assert.True(a.IncludeVsVsix);
            Assert.True(a.AutoInstall);
            // --install sets AutoInstall only; it must not be read as an uninstall request.
            Assert.False(a.Uninstall);
        }

        [Fact]
        public void UninstallOptions()
        {
            // Upper case still matches, so option names are compared case-insensitively.
            var plain = StartupArgs.Parse(new[] { "--UNINSTALL" });
            Assert.True(plain.Uninstall);
            Assert.False(plain.AutoUninstall);

            // --auto-uninstall implies Uninstall as well as setting AutoUninstall.
            var auto = StartupArgs.Parse(new[] { "--auto-uninstall" });
            Assert.True(auto.Uninstall);
            Assert.True(auto.AutoUninstall);
        }

        [Fact]
        public void AbsentOptionsStayNullAndOtherValuesGiveTheDefault()
        {
            var none = StartupArgs.Parse(new string[0]);
            Assert.Null(none.Lang);
            Assert.Null(none.Mode);
            Assert.Null(none.GameDir);
            Assert.Null(none.InstallSampleMod);

            // Only the exact values seen above count: "de" falls back to En, "developer" to Player
            // and "yes" to false. A trailing --game with no value gives an empty string, not null.
            var other = StartupArgs.Parse(new[] { "--lang", "de", "--mode", "developer", "--sample", "yes", "--game" });
            Assert.Equal(UiLang.En, other.Lang);
            Assert.Equal(SetupMode.Player, other.Mode);
            Assert.False(other.InstallSampleMod);
            Assert.Equal(string.Empty, other.GameDir);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ElevatedRestartResumesTheSamePlan(bool on)
        {
            // Across the two cases every boolean member is seen both true and false, so a flag
            // that is dropped or inverted fails one of them.
            bool off = !on;
            var lang = on ? UiLang.Ru : UiLang.En;
            var mode = on ? SetupMode.Developer : SetupMode.Player;
            var plan = new InstallPlan
            {
                Mode = mode,
                GameDir = @"C:\Program Files (x86)\My Game",
                SdkDir = @"D:\AzForge SDK",
                InstallSampleMod = on,
                AddToPath = off,
                InstallVsCodeExt = on,
                IncludeVsVsix = off
            };

            // The built argument string is split the way Windows would split it before Parse sees
            // it.
            var a = StartupArgs.Parse(SplitAsWindows(InstallerEngine.BuildResumeInstallArgs(plan, lang)));

            Assert.True(a.AutoInstall);
            Assert.Equal(lang, a.Lang);
            Assert.Equal(mode, a.Mode);
            Assert.Equal(plan.GameDir, a.GameDir);
            Assert.Equal(plan.SdkDir, a.SdkDir);
            Assert.Equal(on, a.InstallSampleMod);
            Assert.Equal(off, a.AddToPath);
            Assert.Equal(on, a.InstallVsCodeExt);
            Assert.Equal(off, a.IncludeVsVsix);
        }

        /// <summary>
        /// Splits a command line as a Windows program's startup code does: blanks separate
        /// arguments outside quotes, and backslashes escape only before a quote.
        /// </summary>
        private static string[] SplitAsWindows(string line)
        {
            // Characters accumulate in current; hasArg records that an argument has started, even
            // an empty quoted one.
            var args = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false, hasArg = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // A run of backslashes followed by a quote yields half that many backslashes; an
                // odd count also makes the quote literal, while an even count toggles quoting.
                // Without a following quote every backslash is literal, and i-- steps back so the
                // loop's i++ lands on the character after the run. For example, a\\"b c" gives one
                // argument, a\b c.
                if (c == '\\')
                {
                    int slashes = 0;
                    while (i < line.Length && line[i] == '\\') { slashes++; i++; }
                    bool quote = i < line.Length && line[i] == '"';
                    current.Append('\\', quote ? slashes / 2 : slashes);
                    if (quote && slashes % 2 == 1) current.Append('"');
                    else if (quote) inQuotes = !inQuotes;
                    else i--;
                    hasArg = true;
                }
                else if (c == '"')
                {
                    inQuotes = !inQuotes;
                    hasArg = true;
                }
                else if ((c == ' ' || c == '\t') && !inQuotes)
                {
                    // Only a started argument is added, so repeated blanks add nothing while ""
                    // adds an empty argument.
                    if (hasArg) args.Add(current.ToString());
                    current.Clear();
                    hasArg = false;
                }
                else
                {
                    current.Append(c);
                    hasArg = true;
                }
            }
            // Adds the last argument, which has no blank after it.
            if (hasArg) args.Add(current.ToString());
            return args.ToArray();
        }
    }
}
