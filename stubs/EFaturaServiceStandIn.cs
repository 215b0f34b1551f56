/*
 * Stand-in for the e-Fatura REST service (HTTP on 127.0.0.1). POST /api/User checks the kod and
 * sifre it was given at its start and hands out a new token; GET
 * /api/EFatura/EFaturaUsersExportZip answers a holder of such a token with a zip holding one JSON
 * page cut from the users data file. pageCap caps the page size, so that a few rows span pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalraRix.Stubs
{
    /// <summary>
    /// Start runs one background thread that takes each request from the listener and passes it to
    /// Handle, so requests are served one at a time and any exception becomes a 500 reply. Stop
    /// closes the listener, which ends that loop. Tokens handed out by POST /api/User go into a set
    /// that is shared under a lock. A page skips (pageNumber − 1) × pageSize rows: with 5 rows and
    /// pageCap 2, page 3 gives one row, and HasMore is false because 3 × 2 is not below 5.
    /// </summary>
    internal sealed class EFaturaServiceStandIn
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _kod;
        private readonly string _sifre;
        private readonly JArray _users;
        private readonly int _pageCap;
        private readonly HashSet<string> _tokens = new HashSet<string>();

        internal EFaturaServiceStandIn(int port, string kod, string sifre, string usersPath, int pageCap)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _kod = kod;
            _sifre = sifre;
            _users = JArray.Parse(File.ReadAllText(usersPath, Encoding.UTF8));
            _pageCap = pageCap;
        }

        internal void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    try { Handle(ctx); }
                    catch (Exception ex) { Reply(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
                }
            }) { IsBackground = true }.Start();
        }

        internal void Stop()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            Console.WriteLine("service: " + req.HttpMethod + " " + req.Url.PathAndQuery);
            string path = req.Url.AbsolutePath;
            if (req.HttpMethod == "POST" && path == "/api/User")
            {
                JObject body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                    body = JObject.Parse(reader.ReadToEnd());
                if ((string)body["kod"] != _kod || (string)body["sifre"] != _sifre)
                {
                    Reply(ctx, 401, "text/plain", Encoding.UTF8.GetBytes("Kod veya şifre hatalı."));
                    return;
                }

                string token = Guid.NewGuid().ToString("N");
                lock (_tokens) _tokens.Add(token);
                Reply(ctx, 200, "application/json", Encoding.UTF8.GetBytes(new JObject { ["Token"] = token }.ToString()));
            }
            else if (req.HttpMethod == "GET" && path == "/api/EFatura/EFaturaUsersExportZip")
            {
                string auth = req.Headers["Authorization"] ?? "";
                bool known;
                lock (_tokens) known = auth.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.Contains(auth.Substring(7));
                if (!known)
                {
                    Reply(ctx, 401, "text/plain", Encoding.UTF8.GetBytes("Geçerli bir token gerekli."));
                    return;
                }

                int pageNumber = int.Parse(req.QueryString["pageNumber"]);
                int pageSize = Math.Min(int.Parse(req.QueryString["pageSize"]), _pageCap);
                JToken[] rows = _users.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToArray();
                var package = new JObject
                {
                    ["SchemaVersion"] = 1,
                    ["SourceTable"] = "TBL_EFATURA_USERS",
                    ["ExportedAtUtc"] = DateTime.UtcNow,
                    ["PageNumber"] = pageNumber,
                    ["PageSize"] = pageSize
                };
                if (req.QueryString["includeTotalCount"] == "true")
                    package["TotalRowCount"] = _users.Count;
                package["RowCount"] = rows.Length;
                package["HasMore"] = (long)pageNumber * pageSize < _users.Count;
                package["Rows"] = new JArray(rows);

                using (var ms = new MemoryStream())
                {
                    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    using (var writer = new StreamWriter(zip.CreateEntry("TBL_EFATURA_USERS_p" + pageNumber.ToString("D5") + ".json").Open(), new UTF8Encoding(false)))
                        writer.Write(package.ToString(Formatting.None));
                    Reply(ctx, 200, "application/zip", ms.ToArray());
                }
            }
            else
            {
                Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Bulunamadı."));
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
