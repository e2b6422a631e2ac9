namespace InstallDBHelper.Example
{
    using System.IO;

    /// <summary>
    /// Sets up a SQL Server instance and attaches a database, as an installer does
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Installs the instance unless it is installed, stages the MDF file in its Data folder and attaches it.
        /// </summary>
        /// <param name="args">instance name, configuration file, MDF file and database name</param>
        /// <returns>0 when done, 1 when the instance could not be installed</returns>
        public static int Main(string[] args)
        {
            string instanceName = args[0];
            string databaseName = args[3];
            SqlDataFileHelper helper = new SqlDataFileHelper();
            if (!SqlDataFileHelper.IsServerInstanceInstalled(instanceName) && !helper.InstallSQLServer2012ServerInstance(args[1]))
            {
                Utility.LogMsg(string.Format("SQL Server instance [{0}] could not be installed", instanceName));
                return 1;
            }

            string dataFolder = helper.GetSQLDataFolderPath(instanceName);
            helper.CreateDirectoryIfDoesntExist(dataFolder);
            string mdfFile = Path.Combine(dataFolder, Path.GetFileName(args[2]));
            if (!helper.FileExists(mdfFile))
            {
                helper.CopyFile(args[2], mdfFile);
            }

            foreach (FileInfo file in helper.GetDirectoryFiles(dataFolder))
            {
                Utility.LogMsg(string.Format("Data file [{0}]", file.FullName));
            }

            Utility.LogMsg(string.Format("Backup folder [{0}]", helper.GetSQLBackupFolderPath(instanceName)));

            SqlDataFileHelper.StartSqlServerInstance(instanceName);
            if (!helper.IsDatabaseInstalled(databaseName, instanceName))
            {
                Utility.LogMsg(string.Format("Attached [{0}]", helper.AttachDatabase(mdfFile, databaseName, instanceName)));
            }

            return 0;
        }
    }
}
