/*
 * Opens MainForm through FormRunner with zero, one or both settings files next to the program,
 * then reads its caption, header label, connection status and sync button on the first timer tick.
 * It also checks that the .NET Framework prerequisite check returns true.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ZalraRix.Tests
{
    public class MainFormTests
    {
        [Theory]
        [InlineData(new[] { "GalraviaManager.ini", "GalraVia.ini" }, "Galravia EFatura Kullanıcı Güncelleme Servisi", true)]
        [InlineData(new[] { "GalraviaManager.ini" }, "GalraviaManager EFatura Kullanıcı Güncelleme Servisi", true)]
        [InlineData(new string[0], "GalraVia.ini veya GalraviaManager.ini gerekli", false)]
        public void OnLoadFindsTheSettingsFile(string[] files, string title, bool enabled)
        {
            // Deletes both ini files before and after the test, so that files left by other tests
            // cannot change which title is chosen.
            FormRunner.PlaceIni(null);
            foreach (string file in files)
                File.WriteAllText(Path.Combine(Application.StartupPath, file), "[SETTINGS]\r\n");

            string text = null, header = null, connection = null;
            // Starts as the opposite of the expected value, so the assertion fails if the callback
            // never runs.
            bool buttonEnabled = !enabled;
            FormRunner.Run(f => { }, f =>
            {
                text = f.Text;
                header = FormRunner.Find(f, "lblTitle").Text;
                connection = FormRunner.Status(f, "stsConnection");
                buttonEnabled = FormRunner.Find(f, "btnSync").Enabled;
                return true;
            });
            FormRunner.PlaceIni(null);

            Assert.Equal(title, text);
            Assert.Equal(title, header);
            Assert.Equal(enabled, buttonEnabled);
            Assert.Contains(files.Length > 0 ? files[files.Length - 1] : "bulunamadı", connection);
        }

        [Fact]
        public void NetFrameworkCheckPassesWithTheRegistryStandIn()
        {
            Assert.True(DotNetFx452Prerequisite.TryEnsureInstalled());
        }
    }
}
