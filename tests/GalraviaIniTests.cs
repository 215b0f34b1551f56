/*
 * Tests GalraviaIniReader and GalraviaIniWriter against one temporary file. Each test writes the
 * file's lines, calls the reader or writer, and then asserts on the out values or on the file's
 * new lines. xUnit makes a new instance for each test, so each test gets its own file, and Dispose
 * deletes it afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace ZalraRix.Tests
{
    public class GalraviaIniTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, so the file always exists; tests that need a
        /// missing file append ".none" to the path.
        /// </summary>
        private readonly string _path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_path);
        }

        [Fact]
        public void ReaderSkipsCommentsAndOtherSectionsAndKeepsTheFirstKey()
        {
            // CONNSTR first appears under another section, then in lines commented with ';' and
            // '#', then padded with spaces, then twice more. The result "Data Source=A" shows that
            // the section name is matched regardless of case, both comment marks are skipped, key
            // and value are trimmed, and the first match wins, even over a repeated [SETTINGS]
            // section.
            File.WriteAllLines(_path, new[]
            {
                "[OTHER]", "CONNSTR=wrong",
                "[settings]", "; CONNSTR=commented", "#CONNSTR=hashed", "=no key", "  CONNSTR =  Data Source=A  ", "CONNSTR=second",
                "[EFATURA_EXPORT]", "APIURL= http://host:1/ ", "APIKOD=K",
                "[SETTINGS]", "CONNSTR=third"
            });

            string connStr, error, url, kod, sifre;
            Assert.True(GalraviaIniReader.TryReadConnStr(_path, out connStr, out error));
            Assert.Equal("Data Source=A", connStr);

            GalraviaIniReader.ReadEfaturaExportSection(_path, out url, out kod, out sifre);
            // The reader trims spaces and the trailing slash from APIURL, and it returns an absent
            // APISIFRE as "" rather than null.
            Assert.Equal("http://host:1", url);
            Assert.Equal("K", kod);
            Assert.Equal("", sifre);
        }

        [Fact]
        public void ReaderReportsMissingFileAndBlankConnStr()
        {
            string connStr, error;
            Assert.False(GalraviaIniReader.TryReadConnStr(_path + ".none", out connStr, out error));
            Assert.Contains("bulunamadı", error);

            // A value that is only whitespace fails in the same way as a missing key.
            File.WriteAllLines(_path, new[] { "[SETTINGS]", "CONNSTR=   " });
            Assert.False(GalraviaIniReader.TryReadConnStr(_path, out connStr, out error));
            Assert.Contains("CONNSTR bulunamadı", error);
        }

        [Fact]
        public void WriterReplacesOrInsertsInItsSectionAndAppendsNewSections()
        {
            // The ';CONNSTR=old' line checks that the writer leaves commented lines untouched and
            // replaces only the live key.
            File.WriteAllLines(_path, new[] { "[SETTINGS]", ";CONNSTR=old", "CONNSTR=old", "[EFATURA_EXPORT]", "APIKOD=K" });

            GalraviaIniWriter.SetKeyInSection(_path, "settings", "CONNSTR", "new");
            GalraviaIniWriter.SetKeyInSection(_path, "EFATURA_EXPORT", "APIURL", "http://u");
            GalraviaIniWriter.SetKeyInSection(_path, "EARCHIVE", "EFATURAGUNCELTARIH", "18.12.2026");

            // CONNSTR is replaced in place even though the section was given in lower case. APIURL
            // is added at the end of its own section, and the unknown EARCHIVE section is appended
            // after one blank line.
            Assert.Equal(new[]
            {
                "[SETTINGS]", ";CONNSTR=old", "CONNSTR=new", "[EFATURA_EXPORT]", "APIKOD=K", "APIURL=http://u",
                "", "[EARCHIVE]", "EFATURAGUNCELTARIH=18.12.2026"
            }, File.ReadAllLines(_path));

            string connStr, error, url, kod, sifre;
            Assert.True(GalraviaIniReader.TryReadConnStr(_path, out connStr, out error));
            Assert.Equal("new", connStr);
            GalraviaIniReader.ReadEfaturaExportSection(_path, out url, out kod, out sifre);
            Assert.Equal("http://u", url);
        }

        [Fact]
        public void WriterNeverCreatesAFile()
        {
            Assert.Throws<FileNotFoundException>(() => GalraviaIniWriter.SetKeyInSection(_path + ".none", "EARCHIVE", "K", "V"));
        }
    }
}
