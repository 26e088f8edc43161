/*
 * Reflects over the public string properties of Strings and requires each to have a non-blank
 * English text and a different Russian one. It then checks separately that both language versions
 * of ConfirmMissingGameText contain the path they were given.
 */
using Xunit;

namespace AzForgeSetup.Tests
{
    public class StringsTests
    {
        [Fact]
        public void EveryTextHasAnEnglishAndADifferentRussianVersion()
        {
            var en = new Strings(UiLang.En);
            var ru = new Strings(UiLang.Ru);
            foreach (var p in typeof(Strings).GetProperties())
            {
                if (p.PropertyType != typeof(string))
                    continue;
                var english = (string)p.GetValue(en);
                Assert.False(string.IsNullOrWhiteSpace(english), p.Name);
                Assert.NotEqual(english, (string)p.GetValue(ru));
            }

            Assert.Contains(@"C:\My Game", en.ConfirmMissingGameText(@"C:\My Game"));
            Assert.Contains(@"C:\My Game", ru.ConfirmMissingGameText(@"C:\My Game"));
        }
    }
}
