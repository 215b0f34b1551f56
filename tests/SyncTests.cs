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
        internal readonly string StoreDir = Path.Combine(Path.GetTempPath(), "zalrarix-tests-" + Guid.NewGuid().ToString("N"));
        private readonly EFaturaServiceStandIn _service = new EFaturaServiceStandIn(18091, "ADMIN", "dogru", "users.json", 2);
        private readonly SqlServerStandIn _sql;

        public StandIns()
        {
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

        private static void PlaceIni(string sifre)
        {
            FormRunner.PlaceIni("GalraVia.ini",
                "[SETTINGS]",
                "CONNSTR=Provider=SQLOLEDB.1;Password=gizli;Persist Security Info=True;User ID=sa;Initial Catalog=DB;Data Source=127.0.0.1,14391",
                "[EFATURA_EXPORT]",
                "APIURL=http://127.0.0.1:18091/",
                "APIKOD=ADMIN",
                "APISIFRE=" + sifre);
        }

        private static void Click(MainForm form)
        {
            ((Button)FormRunner.Find(form, "btnSync")).PerformClick();
        }

        private static string Cut(JToken value, int length)
        {
            string s = (string)value;
            return s.Length > length ? s.Substring(0, length) : s;
        }

        [Fact]
        public void SyncStoresEveryPageAndASecondSyncReplacesTheRows()
        {
            PlaceIni("dogru");
            string table = Path.Combine(_standIns.StoreDir, "TBL_CARI_EFATURA.tsv");
            string[] afterFirst = null, afterSecond = null;
            string log = null;
            FormRunner.Run(Click, f =>
            {
                if (!FormRunner.Find(f, "btnSync").Enabled)
                    return false;
                if (afterFirst == null)
                {
                    afterFirst = File.ReadAllLines(table);
                    Click(f);
                    return false;
                }
                afterSecond = File.ReadAllLines(table);
                log = FormRunner.Find(f, "txtLog").Text;
                return true;
            });

            JArray users = JArray.Parse(File.ReadAllText("users.json"));
            Assert.Contains("Tamamlandı. Toplam yazılan satır: " + users.Count, log);
            string[] expected = users.Select(u => string.Join("\t",
                Cut(u["ALIAS"], 200), Cut(u["IDENTIFIER"], 20), (bool)u["AKTIF"] ? "1" : "0", (string)u["TITLE"], Cut(u["TYPE"], 20))).ToArray();
            Assert.Equal("ID\tALIAS\tCREATEDATE\tIDENTIFIER\tAKTIF\tTITLE\tTYPE\tUPDATEDATE", afterFirst[0]);
            foreach (string[] rows in new[] { afterFirst, afterSecond })
            {
                Assert.Equal(expected, rows.Skip(1).Select(r => r.Split('\t')).Select(c => string.Join("\t", c[1], c[3], c[4], c[5], c[6])));
                Assert.Equal(((DateTime)users[0]["CREATEDATE"]).ToString("yyyy-MM-dd HH:mm:ss.fff"), rows[1].Split('\t')[2]);
            }

            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(Application.StartupPath, "EFaturaUsersExport.zip")))
                Assert.Equal(new[] { "TBL_EFATURA_USERS_p00001.json", "TBL_EFATURA_USERS_p00002.json", "TBL_EFATURA_USERS_p00003.json" },
                    zip.Entries.Select(e => e.FullName));
            Assert.Contains("EFATURAGUNCELTARIH=" + DateTime.Today.ToShortDateString(),
                File.ReadAllLines(Path.Combine(Application.StartupPath, "GalraVia.ini")));
            FormRunner.PlaceIni(null);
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
                return FormRunner.Find(f, "btnSync").Enabled;
            });
            FormRunner.PlaceIni(null);

            Assert.Contains("HATA: Giriş başarısız: 401", log);
            Assert.Equal("Durum: hata", durum);
        }
    }
}
