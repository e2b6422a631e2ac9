/*
 * Exercises SqlDataFileHelper against the real file system and the local machine registry, the way
 * an installer calls it. Each test makes uniquely named folders, instances or keys, so that runs
 * don't collide, and removes them in a finally block even when an assertion fails. Registry tests
 * need rights to write under HKEY_LOCAL_MACHINE. The install test runs the setup program found
 * beside the library, which records the instance in the registry so the helper's installed check
 * can find it.
 */
namespace InstallDBHelper.Tests
{
    using System;
    using System.IO;

    using Microsoft.Win32;

    using Xunit;

    /// <summary>
    /// Tests of SqlDataFileHelper, as an installer calls it
    /// </summary>
    public class SqlDataFileHelperTests
    {
        /// <summary>
        /// the registry key of the SQL Server instances
        /// </summary>
        private const string SqlServerKey = @"Software\Microsoft\Microsoft SQL Server\";

        /// <summary>
        /// the registry key that IsSqlServer2012Installed reads
        /// </summary>
        private const string MatchRiteVersionKey = SqlServerKey + @"MATCHRITE\MSSQLServer\CurrentVersion";

        /// <summary>
        /// the helper under test
        /// </summary>
        private readonly SqlDataFileHelper helper = new SqlDataFileHelper();

        /// <summary>
        /// Staging a database file: create a folder, copy, move and delete the file in it.
        /// </summary>
        [Fact]
        public void StagesDatabaseFiles()
        {
            // A fresh GUID-named root keeps repeated or parallel runs from sharing files.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string folder = Path.Combine(root, "MSSQL", "Data");
            string source = Path.Combine(root, "source.mdf");
            try
            {
                // The Data folder is two levels below a root that doesn't exist yet, so the
                // assertion expects missing parents to be created too.
                Assert.True(this.helper.CreateDirectoryIfDoesntExist(folder));
                File.WriteAllText(source, "mdf");
                // The copy must come before the move, because the move takes the source away.
                this.helper.CopyFile(source, Path.Combine(folder, "copied.mdf"));
                this.helper.MoveFile(source, Path.Combine(folder, "moved.mdf"));
                Assert.False(this.helper.FileExists(source));
                Assert.True(this.helper.FileExists(Path.Combine(folder, "moved.mdf")));
                FileInfo[] files = this.helper.GetDirectoryFiles(folder);
                // Two files: copied.mdf and moved.mdf; the source lived in root, not in the Data
                // folder, so it isn't listed.
                Assert.Equal(2, files.Length);
                foreach (FileInfo file in files)
                {
                    this.helper.DeleteFile(file);
                }

                Assert.Empty(this.helper.GetDirectoryFiles(folder));
            }
            finally
            {
                // A recursive delete also clears any files left behind when an assertion failed.
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// IsDatabaseInstalled reports the error, not a missing database, when the instance can't be reached.
        /// </summary>
        [Fact]
        public void IsDatabaseInstalledFailsWhenTheInstanceIsUnreachable()
        {
            // ThrowsAny accepts any subclass, such as SqlException; returning false instead of
            // throwing fails the test.
            Assert.ThrowsAny<System.Data.Common.DbException>(() => this.helper.IsDatabaseInstalled("MatchRite", "NOSUCHINSTANCE"));
        }

        /// <summary>
        /// The Data and Backup folders and the installed check of a registered instance.
        /// </summary>
        [Fact]
        public void FindsARegisteredInstance()
        {
            // Format "N" gives 32 hex digits with no hyphens, so the instance name holds only
            // letters and digits.
            string instance = "TEST" + Guid.NewGuid().ToString("N");
            string sqlPath = Path.Combine(Path.GetTempPath(), "MSSQL");
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SqlServerKey + instance + @"\Setup"))
                {
                    key.SetValue("SQLPath", sqlPath);
                }

                // With SQLPath set to temp\MSSQL, the expected folders are temp\MSSQL\Data and
                // temp\MSSQL\Backup.
                Assert.Equal(Path.Combine(sqlPath, "Data"), this.helper.GetSQLDataFolderPath(instance));
                Assert.Equal(Path.Combine(sqlPath, "Backup"), this.helper.GetSQLBackupFolderPath(instance));
                Assert.True(SqlDataFileHelper.IsServerInstanceInstalled(instance));
                // Appending X names an instance with no key, for which null and false are expected
                // rather than an exception.
                Assert.Null(this.helper.GetSQLDataFolderPath(instance + "X"));
                Assert.Null(this.helper.GetSQLBackupFolderPath(instance + "X"));
                Assert.False(SqlDataFileHelper.IsServerInstanceInstalled(instance + "X"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(SqlServerKey + instance);
            }
        }

        /// <summary>
        /// IsSqlServer2012Installed is true for version 11 of the MATCHRITE instance only.
        /// </summary>
        [Fact]
        public void DetectsSqlServer2012()
        {
            // Keeps any real Version value, so the test can put it back once it has rewritten the
            // key.
            string saved = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + MatchRiteVersionKey, "Version", null);
            try
            {
                // Passing false lets this succeed when the key is absent, so the first check runs
                // with no key at all.
                Registry.LocalMachine.DeleteSubKeyTree(MatchRiteVersionKey, false);
                Assert.False(SqlDataFileHelper.IsSqlServer2012Installed());
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MatchRiteVersionKey))
                {
                    // 10.50.1600.1 is a version 10 build and must not count; 11.0.2100.60 must.
                    key.SetValue("Version", "10.50.1600.1");
                    Assert.False(SqlDataFileHelper.IsSqlServer2012Installed());
                    key.SetValue("Version", "11.0.2100.60");
                    Assert.True(SqlDataFileHelper.IsSqlServer2012Installed());
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(MatchRiteVersionKey, false);
                if (saved != null)
                {
                    // Registry.SetValue recreates the key that the line above deleted.
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + MatchRiteVersionKey, "Version", saved);
                }
            }
        }

        /// <summary>
        /// Installing an instance runs the setup program beside the library, which registers it.
        /// </summary>
        [Fact]
        public void InstallsAnInstance()
        {
            string instance = "TEST" + Guid.NewGuid().ToString("N");
            // GetTempFileName creates an empty file, which the next line overwrites.
            string configurationFile = Path.GetTempFileName();
            try
            {
                // The stub setup program finds INSTANCENAME= and strips the quotes, then writes
                // Setup\SQLPath under this instance's key.
                File.WriteAllText(configurationFile, string.Format("[OPTIONS]\nINSTANCENAME=\"{0}\"\n", instance));
                Assert.True(this.helper.InstallSQLServer2012ServerInstance(configurationFile));
                Assert.True(SqlDataFileHelper.IsServerInstanceInstalled(instance));
                // The stub returns 1 when the configuration file doesn't exist, so the install is
                // expected to report false.
                Assert.False(this.helper.InstallSQLServer2012ServerInstance(configurationFile + ".missing"));
            }
            finally
            {
                File.Delete(configurationFile);
                // Passing false tolerates a missing key, in case the install never wrote it.
                Registry.LocalMachine.DeleteSubKeyTree(SqlServerKey + instance, false);
            }
        }
    }
}
