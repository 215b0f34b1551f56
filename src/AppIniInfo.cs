/*
 * Holds what GalraviaIniReader.FindAppIni found: the matching settings file name, its full path, and
 * a display name that also builds the window title.
 */
namespace ZalraRix
{
    /// <summary>
    /// INI taramasında bulunan uygulama anahtarının görüntü/pencere bilgisi.
    /// </summary>
    internal sealed class AppIniInfo
    {
        /// <summary>Örn. "Galravia" veya "GalraviaManager".</summary>
        public string AppDisplayName { get; set; }
        /// <summary>Örn. "GalraVia.ini" veya "GalraviaManager.ini".</summary>
        public string IniFileName { get; set; }
        /// <summary>
        /// Full path built with Path.Combine from the searched directory and IniFileName.
        /// </summary>
        public string IniPath { get; set; }
        /// <summary>Pencere başlığı için tam metin.</summary>
        public string WindowTitle
        {
            get { return AppDisplayName + " EFatura Kullanıcı Güncelleme Servisi"; }
        }
    }
}
