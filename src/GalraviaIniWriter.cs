/*
 * Sets one key in one section by rewriting the whole settings file, keeping every other line in
 * its place. It reads and writes with Encoding.Default and follows the same header, comment and
 * key=value rules as GalraviaIniReader, so a value written here is found on the next read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalraRix
{
    /// <summary>Galravia ini yazma (ANSI, satır bazlı değişiklik).</summary>
    internal static class GalraviaIniWriter
    {
        /// <summary>Belirtilen bölümde anahtar varsa değiştirir, yoksa ekler; bölüm yoksa bölüm başı dahil ekler.</summary>
        internal static void SetKeyInSection(string iniPath, string sectionName, string key, string value)
        {
            // Unlike the reader, a blank path or a missing file throws instead of returning
            // quietly, and no new file is ever created.
            if (string.IsNullOrWhiteSpace(iniPath)) throw new ArgumentException("iniPath boş olamaz.", "iniPath");
            if (!File.Exists(iniPath)) throw new FileNotFoundException("INI dosyası bulunamadı: " + iniPath, iniPath);

            var lines = new List<string>(File.ReadAllLines(iniPath, Encoding.Default));
            string secBracket = "[" + sectionName + "]";
            int secIdx = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                // Only the first matching header is used; it is compared after trimming and
                // without regard to case.
                if (string.Equals(lines[i].Trim(), secBracket, StringComparison.OrdinalIgnoreCase))
                {
                    secIdx = i;
                    break;
                }
            }

            if (secIdx < 0)
            {
                // A blank separator line goes before a new section unless the file is empty or
                // already ends with a blank line.
                if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
                    lines.Add(string.Empty);
                lines.Add(secBracket);
                lines.Add(key + "=" + value);
                File.WriteAllLines(iniPath, lines.ToArray(), Encoding.Default);
                return;
            }

            // The section runs until the next header or the end of the file, so with no later
            // header the new key is appended at the very end.
            int sectionEnd = lines.Count;
            for (int i = secIdx + 1; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.Length > 1 && t[0] == '[' && t[t.Length - 1] == ']')
                {
                    sectionEnd = i;
                    break;
                }
            }

            int keyIdx = -1;
            for (int i = secIdx + 1; i < sectionEnd; i++)
            {
                string tt = lines[i].Trim();
                if (tt.Length == 0 || tt[0] == ';' || tt[0] == '#')
                    continue;
                int eq = tt.IndexOf('=');
                if (eq <= 0) continue;
                string k = tt.Substring(0, eq).Trim();
                // Only the first matching key is replaced, and commented-out keys never match.
                if (k.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    keyIdx = i;
                    break;
                }
            }

            string newLine = key + "=" + value;
            if (keyIdx >= 0)
                lines[keyIdx] = newLine;
            else
                lines.Insert(sectionEnd, newLine);

            File.WriteAllLines(iniPath, lines.ToArray(), Encoding.Default);
        }
    }
}
