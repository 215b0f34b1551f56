/*
 * Checks the registry for an installed .NET Framework 4.x release at or above a fixed threshold
 * and, if none is found, helps the user download and start Microsoft's web installer.
 * TryEnsureInstalled takes the highest Release value from both registry views and then asks the
 * user. Declining or a failed download opens the download page; a failed launch shows the
 * downloaded file's path. It returns true only when the framework is already present, and after
 * starting setup it still returns false, telling the user to restart the application.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using Microsoft.Win32;
using System.Windows.Forms;

namespace ZalraRix
{
    internal static class DotNetFx452Prerequisite
    {
        private const int MinimumRelease452 = 379893;
        private const string Net452WebInstallerFwlink = "https://go.microsoft.com/fwlink/?LinkId=397707";
        private const string Net452DownloadPage = "https://www.microsoft.com/en-us/download/details.aspx?id=42643";

        /// <summary>
        /// .NET 4.5.2 (veya üzeri) yüklü değilse kullanıcıya indirme/kurulum önerir; yüklüyse <c>true</c>.
        /// </summary>
        internal static bool TryEnsureInstalled()
        {
            // A result of 0 from GetInstalledNet45PlusRelease means nothing usable was found, and
            // it is always below the threshold.
            if (GetInstalledNet45PlusRelease() >= MinimumRelease452)
                return true;

            // Protocols are added before the WebClient below is created, so the download can use
            // them.
            EnableTls12IfPossible();

            DialogResult answer = MessageBox.Show(
                "Bu uygulama Microsoft .NET Framework 4.5.2 veya daha yenisini gerektirir.\r\n\r\n" +
                "Microsoft resmi web yükleyicisi (yaklaşık 1 MB) indirilip kurulum başlatılacak; yönetici onayı istenebilir.\r\n\r\n" +
                "Devam edilsin mi?",
                "Galravia EFatura Kullanıcı Güncelleme Servisi",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (answer != DialogResult.Yes)
            {
                // Declining still opens the download page in the browser so the user can install
                // by hand.
                TryOpenUrl(Net452DownloadPage);
                return false;
            }

            // The installer is saved under a fixed name in the temp folder; an old copy is deleted
            // first, and a failure there is ignored, leaving the download to report any problem.
            string tempExe = Path.Combine(Path.GetTempPath(), "NDP452-KB2901954-Web.exe");
            try
            {
                if (File.Exists(tempExe))
                    File.Delete(tempExe);
            }
            catch
            {
                // önceki dosya kilitliyse sessizce devam
            }

            try
            {
                using (var wc = new WebClient())
                    wc.DownloadFile(Net452WebInstallerFwlink, tempExe);
            }
            catch (Exception dlEx)
            {
                MessageBox.Show(
                    "İndirme başarısız:\r\n" + dlEx.Message + "\r\n\r\nTarayıcıda Microsoft indirme sayfası açılıyor.",
                    "Galravia EFatura Kullanıcı Güncelleme Servisi",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                TryOpenUrl(Net452DownloadPage);
                return false;
            }

            try
            {
                // UseShellExecute with the "runas" verb asks Windows for elevation; if the user
                // refuses the prompt, Process.Start throws and the catch below reports it.
                var psi = new ProcessStartInfo
                {
                    FileName = tempExe,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(psi);
                MessageBox.Show(
                    ".NET Framework kurulumu başlatıldı.\r\n\r\nKurulum bittikten sonra bu uygulamayı yeniden çalıştırın.",
                    "Galravia EFatura Kullanıcı Güncelleme Servisi",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception startEx)
            {
                MessageBox.Show(
                    "Kurulum başlatılamadı:\r\n" + startEx.Message + "\r\n\r\nİndirilen dosyayı elle çalıştırmayı deneyin:\r\n" + tempExe,
                    "Galravia EFatura Kullanıcı Güncelleme Servisi",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return false;
        }

        private static int GetInstalledNet45PlusRelease()
        {
            int max = 0;
            // Both the 32-bit and 64-bit views are read and the largest Release wins, so the
            // result does not depend on the process's bitness.
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", false))
                    {
                        if (key == null)
                            continue;
                        int install = Convert.ToInt32(key.GetValue("Install", 0), CultureInfo.InvariantCulture);
                        // Entries whose Install value is not 1 are skipped even if they carry a
                        // Release number.
                        if (install != 1)
                            continue;
                        int release = Convert.ToInt32(key.GetValue("Release", 0), CultureInfo.InvariantCulture);
                        if (release > max)
                            max = release;
                    }
                }
                catch
                {
                    // kayıt defteri görünümü açılamazsa yoksay
                }
            }
            return max;
        }

        private static void EnableTls12IfPossible()
        {
            try
            {
                // The |= keeps the protocols that are already enabled and only adds these two.
                ServicePointManager.SecurityProtocol |=
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            }
            catch
            {
            }
        }

        private static void TryOpenUrl(string url)
        {
            try
            {
                // Passing a URL to Process.Start opens it in the default browser; any failure is
                // ignored.
                Process.Start(url);
            }
            catch
            {
            }
        }
    }
}
