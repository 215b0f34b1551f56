/*
 * Finds the product's settings file in a single directory and reads values from it. FindAppIni
 * returns the first file it finds, and its IniPath is what TryReadConnStr and
 * ReadEfaturaExportSection expect. Both of those go through ReadSection, which parses the whole
 * file again on every call and returns one section as a case-insensitive map. A missing file
 * yields null, false with a message, or defaults instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalraRix
{
    internal static class GalraviaIniReader
    {
        private const string GalraViaIniName = "GalraVia.ini";
        private const string GalraviaManagerIniName = "GalraviaManager.ini";

        /// <summary>
        /// Tek dizinde GalraVia.ini önce aranır; bulunamazsa GalraviaManager.ini.
        /// Ne biri ne diğeri yoksa <c>null</c>.
        /// </summary>
        internal static AppIniInfo FindAppIni(string startDirectory)
        {
            // An empty or null directory falls back to the process's current directory, so callers
            // may pass null.
            if (string.IsNullOrEmpty(startDirectory))
                startDirectory = Environment.CurrentDirectory;

            string galraViaPath = Path.Combine(startDirectory, GalraViaIniName);
            if (File.Exists(galraViaPath))
            {
                return new AppIniInfo
                {
                    AppDisplayName = "Galravia",
                    IniFileName = GalraViaIniName,
                    IniPath = galraViaPath
                };
            }

            // Only reached when GalraVia.ini is absent, so if both files exist the GalraVia.ini entry
            // wins.
            string mgrPath = Path.Combine(startDirectory, GalraviaManagerIniName);
            if (File.Exists(mgrPath))
            {
                return new AppIniInfo
                {
                    AppDisplayName = "GalraviaManager",
                    IniFileName = GalraviaManagerIniName,
                    IniPath = mgrPath
                };
            }

            return null;
        }

        /// <summary>
        /// Yalnızca <b>GalraVia.ini</b> bulunursa yolunu döndürür; yoksa null.
        /// </summary>
        internal static string FindGalraViaIniPath(string startDirectory)
        {
            AppIniInfo info = FindAppIni(startDirectory);
            if (info == null)
                return null;
            // Returns null when only GalraviaManager.ini exists, even though FindAppIni found a
            // file.
            return string.Equals(info.IniFileName, GalraViaIniName, StringComparison.OrdinalIgnoreCase)
                ? info.IniPath
                : null;
        }

        internal static bool TryReadConnStr(string iniPath, out string connStr, out string error)
        {
            connStr = null;
            error = null;
            if (string.IsNullOrWhiteSpace(iniPath) || !File.Exists(iniPath))
            {
                error = "GalraVia.ini veya GalraviaManager.ini bulunamadı.";
                return false;
            }

            Dictionary<string, string> section = ReadSection(iniPath, "SETTINGS");
            // A missing CONNSTR key, or one whose value is blank, counts as not found; in the
            // blank case connStr still holds that blank value while false is returned.
            if (section == null || !section.TryGetValue("CONNSTR", out connStr) || string.IsNullOrWhiteSpace(connStr))
            {
                error = "[" + Path.GetFileName(iniPath) + "] [SETTINGS] bölümünde CONNSTR bulunamadı.";
                return false;
            }

            connStr = connStr.Trim();
            return true;
        }

        /// <summary>EFATURA_EXPORT bölümündeki API anahtarları. Dosyada yoksa varsayılanlar.</summary>
        internal static void ReadEfaturaExportSection(
            string iniPath,
            out string apiBaseUrl,
            out string apiKod,
            out string apiSifre)
        {
            // These defaults stay for every key that is absent, so a missing file or section still
            // gives a URL and empty credentials.
            apiBaseUrl = "http://efatura.vendor.example:4242";
            apiKod = "";
            apiSifre = "";
            if (string.IsNullOrWhiteSpace(iniPath) || !File.Exists(iniPath))
                return;

            Dictionary<string, string> map = ReadSection(iniPath, "EFATURA_EXPORT");
            if (map == null)
                return;

            string v;
            if (map.TryGetValue("APIURL", out v) && !string.IsNullOrWhiteSpace(v))
                apiBaseUrl = v.Trim().TrimEnd('/');
            // Credentials are taken as stored, so an empty value stays empty; v is never null here
            // because ReadSection stores trimmed substrings.
            if (map.TryGetValue("APIKOD", out v)) apiKod = v ?? "";
            if (map.TryGetValue("APISIFRE", out v)) apiSifre = v ?? "";
        }

        private static Dictionary<string, string> ReadSection(string iniPath, string sectionName)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Encoding.Default reads the file in the system ANSI code page, the same encoding
            // GalraviaIniWriter writes with.
            string[] lines = File.ReadAllLines(iniPath, Encoding.Default);
            bool inSection = false;
            string expect = "[" + sectionName + "]";

            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    // Every header line resets the state, so keys are collected only between the
                    // wanted header and the next header; if the wanted section appears again
                    // later, it is read again.
                    inSection = string.Equals(line, expect, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inSection)
                    continue;

                int eq = line.IndexOf('=');
                // A line without '=' is ignored, and so is one starting with '=', which would have
                // an empty key.
                if (eq <= 0)
                    continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                // The first occurrence wins: a duplicate key later in the section, or in a
                // repeated section, does not replace the earlier value.
                if (!result.ContainsKey(key))
                    result.Add(key, val);
            }

            return result;
        }
    }
}
