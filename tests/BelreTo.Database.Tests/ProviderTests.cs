/*
 * Checks that provider discovery finds the MySQL and SQLite implementations, then runs the shared
 * TestData.ExerciseProvider routine against a SQLite file and a MySQL server described by
 * TestData.MySqlConfig. The MySQL tests need that server to be reachable.
 */
using System.IO;
using System.Linq;
using BelreTo.Database.Models;
using BelreTo.Database.Providers;
using Xunit;

namespace BelreTo.Database.Tests
{
    public class ProviderTests
    {
        [Fact]
        public void GetAvailableProviders_FindsMySqlAndSqlite()
        {
            // Provider info comes from each implementation's DatabaseProvider attribute; SQLite
            // declares RequiresServer = false.
            var providers = new DatabaseManager().GetAvailableProviders();

            var mysql = providers.Single(p => p.ProviderType == "mysql");
            Assert.Equal(typeof(MySqlDatabase), mysql.ImplementationType);
            Assert.True(mysql.RequiresServer);
            Assert.Equal("MySQL", mysql.DisplayName);

            var sqlite = providers.Single(p => p.ProviderType == "sqlite");
            Assert.Equal(typeof(SqliteDatabase), sqlite.ImplementationType);
            Assert.False(sqlite.RequiresServer);
        }

        [Fact]
        public void Sqlite_RunsTheDatabaseOperations()
        {
            var file = Path.Combine(TestData.NewDir(), "t.db");
            using (var db = new SqliteDatabase())
            {
                db.Configure(new DatabaseConfig { Name = "t", ProviderType = "sqlite", Server = file });
                // With no explicit connection string, SqliteDatabase builds one from Server alone.
                Assert.Equal("Data Source=" + file, db.ConnectionString);
                Assert.True(db.TestConnection().Success);
                TestData.ExerciseProvider(db);
            }
            // Opening the connection created the file, and it stays on disk after Dispose.
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void MySql_RunsTheDatabaseOperationsOnMariaDb()
        {
            using (var db = new MySqlDatabase())
            {
                db.Configure(TestData.MySqlConfig());
                var test = db.TestConnection();
                Assert.True(test.Success, test.Message);
                // MySqlDatabase shows the password as *** both for a built connection string and
                // for one given directly in the config.
                Assert.Contains("Pwd=***", db.ConnectionString);
                Assert.DoesNotContain("belreto_pw", db.ConnectionString);
                TestData.ExerciseProvider(db);
            }
            using (var db = new MySqlDatabase())
            {
                db.Configure(new DatabaseConfig { ConnectionString = "Server=localhost;Database=belreto_test;Uid=belreto;Pwd=belreto_pw" });
                Assert.True(db.TestConnection().Success);
                Assert.DoesNotContain("belreto_pw", db.ConnectionString);
            }
        }

        [Fact]
        public void MySql_WrongPassword_FailsWithTheServersMessage()
        {
            using (var db = new MySqlDatabase())
            {
                db.Configure(TestData.MySqlConfig("wrong"));
                var (success, message) = db.TestConnection();
                Assert.False(success);
                Assert.Contains("Access denied", message);
                // With wrong credentials, TestConnection reports the server's own error text, and
                // Open returns false instead of throwing.
                Assert.False(db.Open());
            }
        }
    }
}
