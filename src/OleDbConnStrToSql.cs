/*
 * Turns the host application's ADO / OLE DB connection string ([SETTINGS] CONNSTR) into one that
 * System.Data.SqlClient takes: OLE DB's key names are mapped to SqlClient's, Integrated
 * Security=SSPI included, and Provider and every other key SqlClient does not know are left out.
 * An empty string, one that cannot be parsed, or one without a Data Source yields false with a
 * message instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace ZalraRix
{
    internal static class OleDbConnStrToSql
    {
        private static readonly Dictionary<string, string> SqlKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Data Source", "Data Source" },
            { "Server", "Data Source" },
            { "Address", "Data Source" },
            { "Initial Catalog", "Initial Catalog" },
            { "Database", "Initial Catalog" },
            { "User ID", "User ID" },
            { "UID", "User ID" },
            { "Password", "Password" },
            { "PWD", "Password" },
            { "Persist Security Info", "Persist Security Info" },
            { "Connect Timeout", "Connect Timeout" },
            { "Application Name", "Application Name" },
            { "Workstation ID", "Workstation ID" },
            { "Packet Size", "Packet Size" }
        };

        internal static bool TryBuildSqlConnectionString(string oleDbConnStr, out string sqlConnStr, out string error)
        {
            sqlConnStr = null;
            error = null;
            if (string.IsNullOrWhiteSpace(oleDbConnStr))
            {
                error = "CONNSTR boş; veritabanı bağlantı cümlesi bulunamadı.";
                return false;
            }

            try
            {
                var source = new DbConnectionStringBuilder { ConnectionString = oleDbConnStr };
                var target = new SqlConnectionStringBuilder();
                foreach (string key in source.Keys)
                {
                    string value = Convert.ToString(source[key]);
                    string sqlKey;
                    if (key.Equals("Integrated Security", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("Trusted_Connection", StringComparison.OrdinalIgnoreCase))
                        target.IntegratedSecurity = value.Equals("SSPI", StringComparison.OrdinalIgnoreCase)
                            || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                            || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    else if (SqlKeys.TryGetValue(key, out sqlKey))
                        target[sqlKey] = value;
                }

                if (string.IsNullOrWhiteSpace(target.DataSource))
                {
                    error = "CONNSTR içinde Data Source (sunucu) bulunamadı.";
                    return false;
                }

                sqlConnStr = target.ConnectionString;
                return true;
            }
            catch (Exception ex)
            {
                error = "CONNSTR çözümlenemedi: " + ex.Message;
                return false;
            }
        }
    }
}
