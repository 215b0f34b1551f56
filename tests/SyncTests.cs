/*
 * Drives the whole sync through MainForm against the services started once for the class by the
 * StandIns fixture. Each test writes GalraVia.ini with the fixture's ports and credentials, clicks
 * btnSync when the form is shown, and polls until the button is enabled again. It then checks the
 * table file in StoreDir, the log box, the status strip, the export zip or the ini file. The ini
 * is removed afterwards with PlaceIni(null).
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalraRix.Stubs;

namespace ZalraRix.Tests
{
    /// <summary>Starts the e-Fatura service and SQL Server stand-ins, the service capped at two rows a page.</summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// A fresh folder for each fixture instance keeps table files apart from other runs;
        /// Dispose deletes it recursively.
        /// </summary>
        internal readonly string StoreDir = Path.Combine(Path.GetTempPath(), "zalrarix-tests-" + Guid.NewGuid().ToString("N"));
        private readonly EFaturaServiceStandIn _service = new EFaturaServiceStandIn(18091, "ADMIN", "dogru", "users.json", 2);
        private readonly SqlServerStandIn _sql;

        public StandIns()
        {
            // Port 14391 and the sa/gizli pair match the Data Source and credentials in the
            // CONNSTR that PlaceIni writes.
            _sql = new SqlServerStandIn(14391, "sa", "gizli", StoreDir);
            _service.Start();
            _sql.Start();
        }

        public void Dispose()
        {
            _service.Stop();
            _sql.Stop();
            Directory.Delete(StoreDir, true);
        }
    }

    public class SyncTests : IClassFixture<StandIns>
    {
        private readonly StandIns _standIns;

        public SyncTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        /// <summary>
        /// servicePort lets a test point APIURL at a second service while the SQL side stays the
        /// same.
        /// </summary>
        private static void PlaceIni(string sifre, int servicePort = 18091)
        {
            FormRunner.PlaceIni("GalraVia.ini",
                "[SETTINGS]",
                "CONNSTR=Provider=SQLOLEDB.1;Password=gizli;Persist Security Info=True;User ID=sa;Initial Catalog=DB;Data Source=127.0.0.1,14391",
                "[EFATURA_EXPORT]",
                "APIURL=http://127.0.0.1:" + servicePort + "/",
                "APIKOD=ADMIN",
                "APISIFRE=" + sifre);
        }

        private static void Click(MainForm form)
        {
            ((Button)FormRunner.Find(form, "btnSync")).PerformClick();
        }

        /// <summary>
        /// Truncates the same way as the stored columns: ALIAS is cut to 200 characters, IDENTIFIER
        /// and TYPE to 20.
        /// </summary>
        private static string Cut(JToken value, int length)
        {
            string s = (string)value;
            return s.Length > length ? s.Substring(0, length) : s;
        }

        /// <summary>Syncs twice through the form, running betweenSyncs in between; returns the log of the second sync.</summary>
        private string SyncTwice(Action betweenSyncs, out string[] afterFirst, out string[] afterSecond)
        {
            string table = Path.Combine(_standIns.StoreDir, "TBL_CARI_EFATURA.tsv");
            string[] first = null, second = null;
            string log = null;
            // While the button is disabled a sync is running, so the callback returns false. The
            // first time it sees the button enabled, it snapshots the table, runs betweenSyncs and
            // clicks again. The next time, it snapshots again and reads the log, and returning
            // true closes the form.
            FormRunner.Run(Click, f =>
            {
                if (!FormRunner.Find(f, "btnSync").Enabled)
                    return false;
                if (first == null)
                {
                    first = File.ReadAllLines(table);
                    betweenSyncs();
                    Click(f);
                    return false;
                }
                second = File.ReadAllLines(table);
                log = FormRunner.Find(f, "txtLog").Text;
                return true;
            });
            afterFirst = first;
            afterSecond = second;
            return log;
        }

        [Fact]
        public void SyncStoresEveryPageAndASecondSyncReplacesTheRows()
        {
            PlaceIni("dogru");
            string[] afterFirst, afterSecond;
            string log = SyncTwice(() => { }, out afterFirst, out afterSecond);

            // users.json is read from the working directory; the fixture's service was constructed
            // with that same file name.
            JArray users = JArray.Parse(File.ReadAllText("users.json"));
            Assert.Contains("Tamamlandı. Toplam yazılan satır: " + users.Count, log);
            string[] expected = users.Select(u => string.Join("\t",
                Cut(u["ALIAS"], 200), Cut(u["IDENTIFIER"], 20), (bool)u["AKTIF"] ? "1" : "0", (string)u["TITLE"], Cut(u["TYPE"], 20))).ToArray();
            Assert.Equal("ID\tALIAS\tCREATEDATE\tIDENTIFIER\tAKTIF\tTITLE\tTYPE\tUPDATEDATE", afterFirst[0]);
            foreach (string[] rows in new[] { afterFirst, afterSecond })
            {
                // Compares columns 1, 3, 4, 5 and 6 (ALIAS, IDENTIFIER, AKTIF, TITLE, TYPE) in the
                // service's order. Both snapshots must match the same rows, so the second sync
                // replaces them rather than appending.
                Assert.Equal(expected, rows.Skip(1).Select(r => r.Split('\t')).Select(c => string.Join("\t", c[1], c[3], c[4], c[5], c[6])));
                // CREATEDATE is checked only on the first data row, formatted to the millisecond.
                Assert.Equal(((DateTime)users[0]["CREATEDATE"]).ToString("yyyy-MM-dd HH:mm:ss.fff"), rows[1].Split('\t')[2]);
            }

            // At two rows a page the zip must hold exactly three page files, numbered from 1 with
            // five digits.
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(Application.StartupPath, "EFaturaUsersExport.zip")))
                Assert.Equal(new[] { "TBL_EFATURA_USERS_p00001.json", "TBL_EFATURA_USERS_p00002.json", "TBL_EFATURA_USERS_p00003.json" },
                    zip.Entries.Select(e => e.FullName));
            // ToShortDateString follows the current culture, so the expected text matches whatever
            // format the writer used on this machine.
            Assert.Contains("EFATURAGUNCELTARIH=" + DateTime.Today.ToShortDateString(),
                File.ReadAllLines(Path.Combine(Application.StartupPath, "GalraVia.ini")));
            FormRunner.PlaceIni(null);
        }

        [Fact]
        public void AFailedPageLeavesTheTableAsItWas()
        {
            JArray users = JArray.Parse(File.ReadAllText("users.json"));
            // With two rows a page, index 2 is the first row of page 2, so the null CREATEDATE
            // makes only that page fail to convert.
            users[2]["CREATEDATE"] = null;
            string brokenUsers = Path.Combine(_standIns.StoreDir, "users-with-a-broken-page-2.json");
            File.WriteAllText(brokenUsers, users.ToString());
            var brokenService = new EFaturaServiceStandIn(18092, "ADMIN", "dogru", brokenUsers, 2);
            brokenService.Start();
            PlaceIni("dogru");
            string[] before, after;
            string log;
            try
            {
                // The first sync, from port 18091, fills the table. The ini is then pointed at
                // 18092, so the second sync reaches the broken page.
                log = SyncTwice(() => PlaceIni("dogru", 18092), out before, out after);
            }
            finally
            {
                brokenService.Stop();
                FormRunner.PlaceIni(null);
            }

            Assert.Contains("HATA: Error converting value {null} to type 'System.DateTime'", log);
            Assert.Equal(1 + users.Count, before.Length);
            // The table after the failed sync equals the earlier snapshot, header plus one row per
            // user, so rows from page 1 of the failed run were not kept.
            Assert.Equal(before, after);
        }

        [Fact]
        public void WrongApiPasswordEndsInError()
        {
            PlaceIni("yanlis");
            string log = null, durum = null;
            FormRunner.Run(Click, f =>
            {
                log = FormRunner.Find(f, "txtLog").Text;
                durum = FormRunner.Status(f, "stsDurum");
                // The callback ends on the first tick where the button is enabled again, that is,
                // after the login has failed.
                return FormRunner.Find(f, "btnSync").Enabled;
            });
            FormRunner.PlaceIni(null);

            Assert.Contains("HATA: Giriş başarısız: 401", log);
            Assert.Equal("Durum: hata", durum);
        }
    }
}
