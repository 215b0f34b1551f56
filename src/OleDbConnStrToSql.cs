/*
 * Turns the host application's ADO / OLE DB connection string ([SETTINGS] CONNSTR) into one that
 * System.Data.SqlClient takes: SqlConnectionStringBuilder maps OLE DB's key names (Server, UID,
 * PWD, Trusted_Connection …) to its own and takes Integrated Security=SSPI, and Provider and every
 * other key it does not know are left out.
 * An empty string, one that cannot be parsed, or one without a Data Source yields false with a
 * message instead of an exception.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace ZalraRix
{
    internal static class OleDbConnStrToSql
    {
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
                    if (target.ContainsKey(key))
                        target[key] = source[key];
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
