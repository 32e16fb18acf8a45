using System;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace IxnoFen.Tests
{
    public class LTests
    {
        // The language job as the main screen runs it: a pick in the scene's language dropdown goes
        // to LauncherForm.LanguageChanged, which switches the texts and saves the game's registry
        // value that the next start reads back.
        [Fact]
        public void LanguageDropdownSwitchesTextsAndNextStartKeepsIt()
        {
            string saved = GameSettings.ReadLang(), code = L.Code;
            string dir = Path.Combine(Path.GetTempPath(), "ltests-" + Guid.NewGuid().ToString("N"));
            try
            {
                L.Code = "Eng";
                using (var form = new LauncherForm(LauncherMode.Installer, dir, false))
                {
                    var scene = new Scene(ArtAssets.Load(), form, LauncherMode.Launcher, dir, 1);
                    scene.OpenDropdownForTest(true);
                    // The list opens upwards from the dropdown at y 622 with 28 px rows starting at
                    // y 531, so y 573 is the second row, Español.
                    scene.MouseDown(new Point(800, 573));
                }
                Assert.Equal("Jugar", L.Get("btn_play"));
                L.Code = "Eng";
                Assert.Equal("Spn", L.DetectDefault());
            }
            finally
            {
                L.Code = code;
                using (var k = Registry.CurrentUser.CreateSubKey(Config.GameConfigKey))
                    if (saved != null) k.SetValue(GameSettings.LangValue, saved);
                    else k.DeleteValue(GameSettings.LangValue, false);
            }
        }

        // Status lines come as StatusArg.Split('|'), which may not match the text's placeholders.
        [Fact]
        public void FmtReadsWithTooFewOrTooManyArguments()
        {
            string few = L.Fmt("st_disk_space", "5 MB");
            Assert.Contains("5 MB", few);
            Assert.DoesNotContain("{1}", few);
            Assert.Equal(L.Get("st_ready"), L.Fmt("st_ready", "", "extra"));
        }

        [Fact]
        public void GapFallsBackToEnglishThenToKeyAndAllCompleteNamesIt()
        {
            string code = L.Code, missing;
            L.Texts["test_gap"] = new[] { "", "Hola", "Hello" };
            try
            {
                L.Code = "Por";
                Assert.Equal("Hello", L.Get("test_gap"));
                Assert.Equal("no_such_key", L.Get("no_such_key"));
                Assert.False(L.AllComplete(out missing));
                Assert.Equal("test_gap (Por)", missing);
            }
            finally { L.Texts.Remove("test_gap"); L.Code = code; }
            Assert.True(L.AllComplete(out missing));
            Assert.Null(missing);
        }
    }
}
