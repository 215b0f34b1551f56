/*
 * Checks the conversion of OLE DB connection strings into SqlClient ones. Each result is parsed
 * back with SqlConnectionStringBuilder, so the assertions do not depend on the order or spelling
 * of keys in the output.
 */
using System.Data.SqlClient;
using Xunit;

namespace ZalraRix.Tests
{
    public class OleDbConnStrToSqlTests
    {
        [Fact]
        public void MapsOleDbKeysAndLeavesOutTheRest()
        {
            string sql, error;
            // Provider, Use Procedure for Prepare and Auto Translate have no SqlClient meaning;
            // only Provider is checked to be absent, and the other keys must survive the parse by
            // SqlConnectionStringBuilder.
            Assert.True(OleDbConnStrToSql.TryBuildSqlConnectionString(
                @"Provider=SQLOLEDB.1;Password=p;Persist Security Info=True;User ID=sa;Initial Catalog=DB;Data Source=SRV\INST;Use Procedure for Prepare=1;Auto Translate=True",
                out sql, out error));

            var b = new SqlConnectionStringBuilder(sql);
            Assert.Equal(@"SRV\INST", b.DataSource);
            Assert.Equal("DB", b.InitialCatalog);
            Assert.Equal("sa", b.UserID);
            Assert.Equal("p", b.Password);
            Assert.True(b.PersistSecurityInfo);
            Assert.DoesNotContain("Provider", sql);
            Assert.Null(error);
        }

        [Fact]
        public void IntegratedSecuritySspiBecomesTrue()
        {
            string sql, error;
            // The synonyms Server and Database must land in DataSource and InitialCatalog, and
            // SSPI must become IntegratedSecurity = true.
            Assert.True(OleDbConnStrToSql.TryBuildSqlConnectionString(
                "Provider=SQLNCLI11;Integrated Security=SSPI;Server=SRV;Database=DB", out sql, out error));

            var b = new SqlConnectionStringBuilder(sql);
            Assert.True(b.IntegratedSecurity);
            Assert.Equal("SRV", b.DataSource);
            Assert.Equal("DB", b.InitialCatalog);
        }

        [Theory]
        [InlineData("  ")]
        [InlineData("Provider=SQLOLEDB;Data Source='SRV")]
        [InlineData("Provider=SQLOLEDB.1;User ID=sa;Initial Catalog=DB")]
        public void EmptyUnparsableOrServerlessStringIsRefused(string oleDb)
        {
            string sql, error;
            Assert.False(OleDbConnStrToSql.TryBuildSqlConnectionString(oleDb, out sql, out error));
            Assert.Null(sql);
            Assert.Contains("CONNSTR", error);
        }
    }
}
