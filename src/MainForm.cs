/*
 * Downloads the e-invoice user list from a REST service page by page and replaces the contents of
 * dbo.TBL_CARI_EFATURA with it, all started from one form button. On load the form looks for an
 * ini file next to the executable, and if none is found the button stays disabled. A click reads
 * the SQL connection string and API settings from that ini, tests the database, gets a bearer
 * token, and then, in one transaction, clears the table and bulk-inserts each downloaded page.
 * Each page's JSON is also archived into a local zip. Only after the commit is today's date
 * written back into the ini. Awaits resume on the UI thread, so status labels and the log are
 * updated directly between steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalraRix
{
    /// <summary>
    /// <para>
    /// E-Fatura kullanıcı listesi için REST API’ye bağlanır:
    /// POST <c>/api/User</c> → JWT, ardından GET
    /// <c>/api/EFatura/EFaturaUsersExportZip?pageNumber=…&amp;pageSize=…&amp;includeTotalCount=…</c> (Bearer) → zip içinde JSON.
    /// </para>
    /// <para>
    /// Veritabanı için <c>GalraVia.ini</c> veya <c>GalraviaManager.ini</c> gerekir; bu dosyalar yoksa
    /// güncelleme düğmesi devre dışı kalır.
    /// </para>
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// e-Fatura sunucusundan bir sayfada <b>kaç satır</b> isteneceği (sayfa parametresi).
        /// </summary>
        private const int ApiDownloadPageSize = 100000;

        /// <summary>Veritabanına <see cref="SqlBulkCopy"/> ile bir seferde gidecek kayıt sayısı.</summary>
        private const int BulkInsertBatchSize = 50000;

        private const string ApiBaseUrl = "http://efatura.example:4242";
        private const string ApiKod = "ADMIN";
        private const string ApiSifre = "<API_PASSWORD>";


        // GalraVia.ini veya GalraviaManager.ini bilgileri.
        private string _iniPath;
        /// <summary>
        /// Folder where the export zip is written: the ini's directory when an ini is found,
        /// otherwise the executable's folder.
        /// </summary>
        private string _appRoot;
        /// <summary>
        /// Used only for display in the status bar and log; _iniPath decides whether a sync can
        /// start and whether the date is written back.
        /// </summary>
        private string _iniFileName;

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                // OR-ing keeps every protocol that was already enabled and adds TLS 1.1 and 1.2
                // process-wide; the catch swallows the exception raised when an enum value is not
                // supported.
                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol
                    | SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;
            }
            catch
            {
                // Hedef çerçeve bunu desteklemiyorsa yoksayılır.
            }

            lblNote.Text = "Not: GalraVia.ini veya GalraviaManager.ini ile çalışır.";
            lblNote.ForeColor = Color.FromArgb(255, 213, 79);

            // A result counts as found only if it is non-null and has a non-empty IniPath.
            AppIniInfo ini = GalraviaIniReader.FindAppIni(Application.StartupPath);
            if (ini != null && !string.IsNullOrEmpty(ini.IniPath))
            {
                _iniPath = ini.IniPath;
                _iniFileName = ini.IniFileName;
                // The export zip is later placed next to the ini, which need not be the exe
                // folder.
                _appRoot = Path.GetDirectoryName(_iniPath);
                Text = ini.WindowTitle;
                lblTitle.Text = ini.WindowTitle;
                stsConnection.Text = "Bağlantı: " + _iniFileName + " — " + _iniPath;
                btnSync.Enabled = true;
            }
            else
            {
                // Disabling the button here is what keeps RunSyncAsync from running with a null
                // ini path.
                _iniPath = null;
                _iniFileName = null;
                _appRoot = Application.StartupPath;
                Text = "GalraVia.ini veya GalraviaManager.ini gerekli";
                lblTitle.Text = "GalraVia.ini veya GalraviaManager.ini gerekli";
                lblNote.Text = "Not: Exe klasöründe GalraVia.ini veya GalraviaManager.ini bulunmalıdır.";
                lblNote.ForeColor = Color.FromArgb(255, 138, 128);
                stsConnection.Text = "Bağlantı: GalraVia.ini / GalraviaManager.ini bulunamadı (exe klasörü: " + Application.StartupPath + ")";
                btnSync.Enabled = false;
            }

            stsSync.Text = "Senkron periyodu: —";
            stsDurum.Text = "Durum: hazır";
        }

        private async void btnSync_Click(object sender, EventArgs e)
        {
            // Disabled for the whole run so a second click cannot start an overlapping sync; the
            // finally block re-enables it on both success and failure.
            btnSync.Enabled = false;
            txtLog.Clear();

            // Marquee shows indeterminate progress until UpdateProgressUi switches to Blocks once
            // a total row count is known.
            progressBar1.Style = ProgressBarStyle.Marquee;
            progressBar1.MarqueeAnimationSpeed = 30;
            stsDurum.Text = "Durum: çalışıyor…";
            stsSync.Text = "Senkron periyodu: başlatılıyor…";

            try
            {
                await RunSyncAsync();
            }
            catch (Exception ex)
            {
                // Every exception from RunSyncAsync ends here, so none escapes this async void
                // handler; only its message is logged.
                AppendLog("HATA: " + ex.Message);
                stsDurum.Text = "Durum: hata";
                stsSync.Text = "Senkron periyodu: —";
            }
            finally
            {
                progressBar1.Style = ProgressBarStyle.Blocks;
                progressBar1.MarqueeAnimationSpeed = 0;
                btnSync.Enabled = true;
                // Resets the status only while it still reads running or writing, so a
                // "tamamlandı" or "hata" status set earlier stays visible.
                if (stsDurum.Text.StartsWith("Durum: çalışıyor", StringComparison.Ordinal) ||
                    stsDurum.Text.StartsWith("Durum: veri", StringComparison.Ordinal))
                {
                    stsDurum.Text = "Durum: hazır";
                    stsSync.Text = "Senkron periyodu: —";
                    progressBar1.Value = 0;
                }
            }
        }

        private async Task RunSyncAsync()
        {
            string iniConnString;
            string iniHataMesaji;
            // Each step throws or lets SQL and HTTP exceptions propagate, so the first failure
            // stops the run and is reported by the click handler.
            if (!GalraviaIniReader.TryReadConnStr(_iniPath, out iniConnString, out iniHataMesaji))
            {
                throw new InvalidOperationException(iniHataMesaji);
            }

            string sqlConnStr;
            string csHataMesaji;
            // Converts the ini's connection string into one SqlConnection accepts; the helper's
            // error text becomes the exception message.
            if (!OleDbConnStrToSql.TryBuildSqlConnectionString(iniConnString, out sqlConnStr, out csHataMesaji))
            {
                throw new InvalidOperationException(csHataMesaji);
            }

            string apiBase, kod, sifre;
            // The API base address, code and password used below come from the ini, not from the
            // class constants.
            GalraviaIniReader.ReadEfaturaExportSection(_iniPath, out apiBase, out kod, out sifre);

            AppendLog("Veritabanı bağlantısı deneniyor…");
            stsConnection.Text = "Bağlantı: veritabanı deneniyor…";
            // Opens and closes a separate connection on a pool thread, so an unreachable server is
            // reported before the login and before anything is deleted.
            using (var probe = new SqlConnection(sqlConnStr))
            {
                await Task.Run(() => probe.Open()).ConfigureAwait(true);
            }

            stsConnection.Text = "Bağlantı: veritabanı tamam — " + (!string.IsNullOrEmpty(_iniPath) ? (_iniFileName ?? Path.GetFileName(_iniPath)) : "ini yok");

            AppendLog("API oturumu açılıyor…");
            string token = await LoginAsync(apiBase, kod, sifre).ConfigureAwait(true);

            // FileMode.Create below overwrites any zip left from an earlier run.
            string outZipPath = Path.Combine(_appRoot ?? Application.StartupPath, "EFaturaUsersExport.zip");
            AppendLog("Hedef zip: " + outZipPath);

            // Stays null unless page 1 reports a total; progress then falls back to page and row
            // counts.
            long? totalRows = null;
            long inserted = 0;
            int page = 1;

            // Temizleme ve tüm sayfalar tek işlemde: bir sayfa hata verirse işlem geri alınır, eski satırlar kalır.
            using (var conn = new SqlConnection(sqlConnStr))
            using (SqlTransaction tran = await Task.Run(() =>
            {
                // Runs on a pool thread. EnsureTable runs before BeginTransaction, so a newly
                // created table survives a rollback, while the clear happens inside the
                // transaction and is undone if any later page fails.
                conn.Open();
                EnsureTable(conn);
                SqlTransaction t = conn.BeginTransaction();
                ClearCariEfaturaTable(conn, t);
                return t;
            }).ConfigureAwait(true))
            using (var http = new HttpClient())
            {
                AppendLog("TBL_CARI_EFATURA içeriği temizlendi (TRUNCATE veya DELETE).");
                // TryAddWithoutValidation adds the bearer value as raw text, without header
                // parsing.
                http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + token);
                // Applies to each request; large pages of up to 100000 rows need the long limit.
                http.Timeout = TimeSpan.FromMinutes(30);

                // FileShare.Read lets other processes read the file meanwhile; leaveOpen leaves
                // outFs to its own using, which disposes it after the archive is finalized.
                using (var outFs = new FileStream(outZipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                using (var outZip = new ZipArchive(outFs, ZipArchiveMode.Create, leaveOpen: true))
                {
                    // Ends on an empty page with HasMore=false, on HasMore=false after a page is
                    // written, or on an empty page even when HasMore is true.
                    while (true)
                    {
                        // Checked before each request: page 5001 throws, so at most 5000 pages
                        // (5000 × 100000 = 500,000,000 rows) are read.
                        if (page > MAX_PAGES_SAFETY)
                        {
                            throw new InvalidOperationException("Çok fazla sayfa; güvenlik limiti (" + MAX_PAGES_SAFETY + ").");
                        }

                        string includeTotal = page == 1 ? "true" : "false";
                        // Page 2, for example, asks for
                        // pageNumber=2&pageSize=100000&includeTotalCount=false.
                        string uri = string.Format("{0}/api/EFatura/EFaturaUsersExportZip?pageNumber={1}&pageSize={2}&includeTotalCount={3}", apiBase, page, ApiDownloadPageSize, includeTotal);

                        AppendLog("İndiriliyor: sayfa " + page + " (API " + ApiDownloadPageSize + " kayıt; DB bulk " + BulkInsertBatchSize + " kayıt/paket)…");

                        byte[] zipBytes;
                        using (var resp = await http.GetAsync(uri).ConfigureAwait(true))
                        {
                            // The body is read before the status check so an error response can be
                            // quoted.
                            byte[] body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(true);
                            if (!resp.IsSuccessStatusCode)
                            {
                                string err = Encoding.UTF8.GetString(body);
                                // The error text is cut to 500 characters plus an ellipsis; the
                                // throw leaves tran uncommitted, and disposing it rolls back the
                                // clear and the inserts.
                                throw new InvalidOperationException("HTTP " + (int)resp.StatusCode + " — " + (err.Length > 500 ? err.Substring(0, 500) + "…" : err));
                            }

                            zipBytes = body;
                        }

                        string jsonText = ExtractJsonFromZip(zipBytes);

                        // A null result is treated as unparsable JSON.
                        var package = JsonConvert.DeserializeObject<EfaturaUsersExportPackage>(jsonText);
                        if (package == null)
                        {
                            throw new InvalidOperationException("ZIP içindeki JSON çözümlenemedi.");
                        }

                        // The total is taken only from page 1, the only page that requests it.
                        if (page == 1 && package.TotalRowCount.HasValue)
                        {
                            totalRows = package.TotalRowCount.Value;
                        }

                        // Null Rows is treated as an empty page.
                        List<EfaturaUserRow> rows = package.Rows ?? new List<EfaturaUserRow>();
                        // This break comes before archiving, so a final empty page leaves no entry
                        // in the zip.
                        if (rows.Count == 0 && !package.HasMore)
                        {
                            AppendLog("Boş sayfa; senkron bitti.");
                            break;
                        }

                        // Her sayfanın ham JSON'unu hedef zip içine arşivle.
                        string jsonEntryName = "TBL_EFATURA_USERS_p" + page.ToString("D5") + ".json";
                        // D5 pads the page number, so page 3 becomes TBL_EFATURA_USERS_p00003.json
                        // and entries sort in page order.
                        var jsonEntry = outZip.CreateEntry(jsonEntryName, CompressionLevel.Optimal);
                        // UTF8Encoding(false) writes no byte order mark; the page is archived
                        // before its insert, so a page that fails to insert still appears in the
                        // zip.
                        using (var entryStream = jsonEntry.Open())
                        using (var writer = new StreamWriter(entryStream, new UTF8Encoding(false)))
                        {
                            writer.Write(jsonText);
                        }

                        // Aynı sayfayı hemen SQL'e yaz (bulk insert) - API -> JSON -> DB, sayfa sayfa ilerler.
                        await Task.Run(() => BulkInsertRows(conn, tran, rows)).ConfigureAwait(true);

                        // Counts rows handed to the bulk insert and feeds the progress percentage.
                        inserted += rows.Count;

                        UpdateProgressUi(inserted, totalRows, page, rows.Count, package.HasMore);

                        if (!package.HasMore)
                        {
                            AppendLog("Sunucu HasMore=false; son sayfa.");
                            break;
                        }

                        // Reached only when HasMore is true but the page is empty; that page was
                        // archived, and no further page is requested.
                        if (rows.Count == 0)
                        {
                            break;
                        }

                        page++;
                    }
                }

                // Runs after the zip's using block has closed, so the archive is finalized first;
                // any exception above skips the commit.
                await Task.Run(() => tran.Commit()).ConfigureAwait(true);
            }

            AppendLog("Tamamlandı. Toplam yazılan satır: " + inserted);
            // Set to 100 on completion whether or not a total was known.
            progressBar1.Value = 100;
            stsSync.Text = "Senkron periyodu: %100 — " + inserted + " satır";
            stsDurum.Text = "Durum: tamamlandı";

            // Senkron başarıyla tamamlandı - güncelleme tarihini ini dosyasına kaydet.
            if (!string.IsNullOrEmpty(_iniPath) && File.Exists(_iniPath))
            {
                try
                {
                    // Yerel kültüre bağlı kısa tarih biçimi kullanılır.
                    string syncZamani = DateTime.Today.ToShortDateString();
                    // Written only after a successful commit; the short date follows the machine's
                    // current culture, so another locale produces a different string.
                    GalraviaIniWriter.SetKeyInSection(_iniPath, "EARCHIVE", "EFATURAGUNCELTARIH", syncZamani);
                    AppendLog((_iniFileName ?? Path.GetFileName(_iniPath))
                        + " [EARCHIVE] EFATURAGUNCELTARIH=" + syncZamani + " (Delphi DateToStr ile aynı yerel kısa tarih).");
                }
                catch (Exception ex)
                {
                    // A failed ini write is only logged: the data is already committed and the run
                    // still counts as completed.
                    AppendLog("Uyarı: EFATURAGUNCELTARIH ini'ye yazılamadı — " + ex.Message);
                }
            }
        }

        /// <summary>
        /// With a positive total, pct = round(100 × inserted / total), capped at 100: 250000 of
        /// 1000000 gives 25. With a null or zero total, only page and row counts are shown and the
        /// bar keeps its marquee.
        /// </summary>
        private void UpdateProgressUi(long inserted, long? totalRows, int page, int rowCount, bool hasMore)
        {
            if (totalRows.HasValue && totalRows.Value > 0)
            {
                // The cap keeps Value within the bar's default Maximum of 100 when the server
                // delivers more rows than it reported.
                int pct = (int)Math.Min(100, Math.Round(100.0 * inserted / totalRows.Value));
                progressBar1.Style = ProgressBarStyle.Blocks;
                progressBar1.Value = pct;
                stsSync.Text = string.Format("Senkron periyodu: %{0} — {1} / {2} satır (sayfa {3}, +{4})", pct, inserted, totalRows.Value, page, rowCount);
                stsDurum.Text = "Durum: veri yazılıyor…";
                AppendLog(string.Format("İlerleme: %{0} — {1} / {2} satır (sayfa {3}, bu sayfada {4}, HasMore={5})", pct, inserted, totalRows.Value, page, rowCount, hasMore));
            }
            else
            {
                stsSync.Text = string.Format("Senkron periyodu: sayfa {0} — {1} satır (toplam bilinmiyor)", page, inserted);
                stsDurum.Text = "Durum: veri yazılıyor…";
                AppendLog(string.Format("Sayfa {0}; toplam {1} satır yazıldı (sunucu toplam satır sayısı yok). HasMore={2}", page, inserted, hasMore));
            }
        }

        private static string ExtractJsonFromZip(byte[] zipBytes)
        {
            using (var ms = new MemoryStream(zipBytes))
            using (var arc = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                ZipArchiveEntry pick = null;
                // Picks the first entry whose name ends in .json, ignoring case.
                foreach (ZipArchiveEntry ent in arc.Entries)
                {
                    if (ent.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        pick = ent;
                        break;
                    }
                }

                // Falls back to the first entry of any name, so only an empty archive throws
                // below.
                if (pick == null && arc.Entries.Count > 0)
                {
                    pick = arc.Entries[0];
                }

                if (pick == null)
                {
                    throw new InvalidOperationException("ZIP içinde JSON girişi yok.");
                }

                // Reads the whole entry into memory as UTF-8 text.
                using (var sr = new StreamReader(pick.Open(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Posts {"kod":…,"sifre":…} as compact JSON to apiBase + /api/User and returns the token
        /// text, using its own HttpClient for this one call.
        /// </summary>
        private static async Task<string> LoginAsync(string apiBase, string kod, string sifre)
        {
            string url = apiBase + "/api/User";
            string body = new JObject { ["kod"] = kod, ["sifre"] = sifre }.ToString(Formatting.None);

            using (var http = new HttpClient())
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var resp = await http.PostAsync(url, content).ConfigureAwait(true))
            {
                // Read before the status check so a failed login reports the server's body.
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Giriş başarısız: " + (int)resp.StatusCode + " " + json);
                }

                // Parse throws if the body is not a JSON object.
                var root = JObject.Parse(json);
                // Accepts either capitalization and prefers "Token".
                JToken tok = root["Token"] ?? root["token"];
                // A missing or blank token is rejected rather than sent as an empty bearer value.
                if (tok == null || string.IsNullOrWhiteSpace(tok.ToString()))
                {
                    throw new InvalidOperationException("Yanıtta Token alanı yok.");
                }

                return tok.ToString();
            }
        }

        private const int MAX_PAGES_SAFETY = 5000; // sunucu HasMore döngüsünde sonsuz döngü takılırsa diye güvenlik

        /// <summary>
        /// Verilen satır listesini <see cref="SqlBulkCopy"/> kullanarak <c>dbo.TBL_CARI_EFATURA</c>
        /// tablosuna ekler. Veriyi ayrı bir Insert'le satır satır göndermek yerine, SqlBulkCopy paketleri sunucuya
        /// toplu iletir. Uzun veri alanları (ALIAS, IDENTIFIER, TYPE) şemadaki kolon uzunluğuna kırpılır.
        /// </summary>
        private static void BulkInsertRows(SqlConnection conn, SqlTransaction tran, IList<EfaturaUserRow> rows)
        {
            // An empty page writes nothing.
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            // Splits the page into chunks of BulkInsertBatchSize: 120000 rows give offsets 0,
            // 50000 and 100000 with takes 50000, 50000 and 20000, so a full 100000-row page makes
            // two chunks.
            for (int offset = 0; offset < rows.Count; offset += BulkInsertBatchSize)
            {
                int take = Math.Min(BulkInsertBatchSize, rows.Count - offset);
                using (DataTable dt = BuildBulkDataTable(rows, offset, take))
                using (var bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, tran))
                {
                    // The copy joins the caller's transaction and takes a table lock, so every
                    // page stays inside the single transaction opened in RunSyncAsync.
                    bulk.DestinationTableName = "dbo.TBL_CARI_EFATURA";
                    // Equal to the chunk size, so each chunk goes to the server as one batch.
                    bulk.BatchSize = BulkInsertBatchSize;
                    // Timeout in seconds for each WriteToServer call.
                    bulk.BulkCopyTimeout = 600;
                    // Mappings are by name; ID is left out so the identity column fills itself.
                    bulk.ColumnMappings.Add("ALIAS", "ALIAS");
                    bulk.ColumnMappings.Add("CREATEDATE", "CREATEDATE");
                    bulk.ColumnMappings.Add("IDENTIFIER", "IDENTIFIER");
                    bulk.ColumnMappings.Add("AKTIF", "AKTIF");
                    bulk.ColumnMappings.Add("TITLE", "TITLE");
                    bulk.ColumnMappings.Add("TYPE", "TYPE");
                    bulk.ColumnMappings.Add("UPDATEDATE", "UPDATEDATE");
                    bulk.WriteToServer(dt);
                }
            }
        }

        private static DataTable BuildBulkDataTable(IList<EfaturaUserRow> rows, int offset, int count)
        {
            var table = new DataTable();
            table.Columns.Add("ALIAS", typeof(string));
            table.Columns.Add("CREATEDATE", typeof(DateTime));
            table.Columns.Add("IDENTIFIER", typeof(string));
            table.Columns.Add("AKTIF", typeof(bool));
            table.Columns.Add("TITLE", typeof(string));
            table.Columns.Add("TYPE", typeof(string));
            table.Columns.Add("UPDATEDATE", typeof(DateTime));

            int end = offset + count;
            for (int i = offset; i < end; i++)
            {
                var r = rows[i];
                // Values must follow the column order above. Strings become empty instead of null
                // because those target columns are NOT NULL; ALIAS is cut to 200 characters and
                // IDENTIFIER and TYPE to 20 to fit the varchar lengths in EnsureTable, while
                // TITLE, which is varchar(max), is kept whole.
                table.Rows.Add(
                    Truncate(EmptyIfNull(r.ALIAS), 200),
                    r.CREATEDATE,
                    Truncate(EmptyIfNull(r.IDENTIFIER), 20),
                    r.AKTIF,
                    EmptyIfNull(r.TITLE),
                    Truncate(EmptyIfNull(r.TYPE), 20),
                    r.UPDATEDATE);
            }

            return table;
        }

        private static string EmptyIfNull(string s)
        {
            return s ?? string.Empty;
        }

        private static string Truncate(string s, int maxLen)
        {
            // Null or empty input gives an empty string, so Truncate handles null on its own.
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            // A 25-character IDENTIFIER with maxLen 20 keeps its first 20 characters.
            if (s.Length > maxLen)
            {
                return s.Substring(0, maxLen);
            }

            return s;
        }

        private static void ClearCariEfaturaTable(SqlConnection conn, SqlTransaction tran)
        {
            // TRUNCATE is tried first; if the server rejects it with a SqlException, a DELETE of
            // all rows runs on the same connection and transaction.
            try
            {
                using (var cmd = new SqlCommand("TRUNCATE TABLE dbo.TBL_CARI_EFATURA;", conn, tran))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException)
            {
                using (var cmd = new SqlCommand("DELETE FROM dbo.TBL_CARI_EFATURA;", conn, tran))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Tablo yoksa <c>dbo.TBL_CARI_EFATURA</c> tablosunu ve indekslerini oluşturur
        /// (IF OBJECT_ID … BEGIN … END).
        /// </summary>
        private static void EnsureTable(SqlConnection conn)
        {
            // OBJECT_ID with type 'U' checks for a user table; if one exists nothing changes, so
            // an existing table is used with whatever shape it has. Runs without a transaction.
            const string ddl = @"
IF OBJECT_ID(N'dbo.TBL_CARI_EFATURA', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[TBL_CARI_EFATURA](
        [ID] [int] IDENTITY(1,1) NOT NULL,
        [ALIAS] [varchar](200) NOT NULL,
        [CREATEDATE] [datetime] NOT NULL,
        [IDENTIFIER] [varchar](20) NOT NULL,
        [AKTIF] [bit] NOT NULL,
        [TITLE] [varchar](max) NOT NULL,
        [TYPE] [varchar](20) NOT NULL,
        [UPDATEDATE] [datetime] NOT NULL,
     CONSTRAINT [PK_TBL_CARI_EFATURA] PRIMARY KEY CLUSTERED ([ID] ASC));
    CREATE NONCLUSTERED INDEX [IX_TBL_CARI_EFATURA] ON [dbo].[TBL_CARI_EFATURA]([ALIAS] ASC, [IDENTIFIER] ASC);
    CREATE NONCLUSTERED INDEX [IX_TBL_CARI_EFATURA_1] ON [dbo].[TBL_CARI_EFATURA]([IDENTIFIER] ASC);
END";
            using (var cmd = new SqlCommand(ddl, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private void AppendLog(string line)
        {
            // When called off the UI thread it re-enters itself through Invoke and waits until the
            // UI thread has appended the line.
            if (txtLog.InvokeRequired)
            {
                txtLog.Invoke(new Action(() => AppendLog(line)));
                return;
            }

            // Prefixes each line with the local time as HH:mm:ss in brackets.
            txtLog.AppendText(
                "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line + Environment.NewLine);
        }
    }
}
