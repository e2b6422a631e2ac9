namespace InstallDBHelper
{
    using System;
    using System.Data;
    using System.IO;
    using System.Security.Principal;
    using System.ServiceProcess;

    using Microsoft.Data.SqlClient;
    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo;

    using Microsoft.Win32;

    /// <summary>
    /// Helper methods for working with SQL database master data (*.mdf) files
    /// </summary>
    public class SqlDataFileHelper
    {
        /// <summary>
        /// the constant representing the SQLServerSetup key
        /// </summary>
        private const string SQLServerSetupKey = @"Software\Microsoft\Microsoft SQL Server\{0}\Setup";

        /// <summary>
        /// Gets the direcgtory files.
        /// </summary>
        /// <param name="strDirPath">The dir path.</param>
        /// <returns>the Fileinfo's for a given directory path</returns>
        public virtual FileInfo[] GetDirectoryFiles(string strDirPath)
        {
            DirectoryInfo info = new DirectoryInfo(strDirPath);

            return info.GetFiles();
        }

        /// <summary>
        /// Deletes the specified file.
        /// </summary>
        /// <param name="file">The file.</param>
        public virtual void DeleteFile(FileInfo file)
        {
            File.Delete(file.FullName);
        }

        /// <summary>
        /// Gets the SQL Data path
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <returns>the MDF path for a database server instance</returns>
        public virtual string GetSQLDataFolderPath(string instanceName)
        {
            try
            {
                string sqlPath = GetSQLServerInstancePath(instanceName);
                if (string.IsNullOrEmpty(sqlPath))
                {
                    Utility.LogMsg("Could not retrieve SQL Server instance path key from the registry");
                    return null;
                }

                return Path.Combine(sqlPath, "Data");
            }
            catch (Exception oException)
            {
                Utility.LogMsg(
                    string.Format(
                        "Exception [{0}] while getting SQLPath for database server instance [{2}] from local machine registry key '{1}'",
                        oException.Message,
                        string.Format(SQLServerSetupKey, instanceName),
                        instanceName));
                return null;
            }
        }

        /// <summary>
        /// Gets the SQL Backup path
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <returns>the backup path for a database server instance</returns>
        public virtual string GetSQLBackupFolderPath(string instanceName)
        {
            try
            {
                string sqlPath = GetSQLServerInstancePath(instanceName);
                if (string.IsNullOrEmpty(sqlPath))
                {
                    Utility.LogMsg("Could not retrieve SQL Server instance path key from the registry");
                    return null;
                }

                return Path.Combine(sqlPath, "Backup");
            }
            catch (Exception oException)
            {
                Utility.LogMsg(
                    string.Format(
                        "Exception [{0}] while getting SQLPath for database server instance [{2}] from local machine registry key '{1}'",
                        oException.Message,
                        string.Format(SQLServerSetupKey, instanceName),
                        instanceName));
                return null;
            }
        }

        /// <summary>
        /// Returns the SQL Server instance path
        /// </summary>
        /// <param name="instanceName">Name of the SQL Server instance of interest</param>
        /// <returns>SQL Server instance path from registry</returns>
        private static string GetSQLServerInstancePath(string instanceName)
        {
            string key = string.Format(SQLServerSetupKey, instanceName);
            if (Utility.Is64BitOperatingSystem())
            {
                return RegistryWOW6432.GetRegKey64(RegHive.HKEY_LOCAL_MACHINE, key, "SQLPath");
            }

            return GetLocalMachineRegistryKeyStringValue(key, "SQLPath", string.Empty);
        }

        /// <summary>
        /// Starts the sql server instance.
        /// </summary>
        /// <param name="strInstanceName">Name of the STR instance.</param>
        public static void StartSqlServerInstance(string strInstanceName)
        {
            using (ServiceController sqlServiceController = new ServiceController("MSSQL$" + strInstanceName, Environment.MachineName))
            {
                if (sqlServiceController.Status.Equals(ServiceControllerStatus.Stopped) || sqlServiceController.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    try
                    {
                        sqlServiceController.Start();
                    }
                    catch (Exception eStart)
                    {
                        Utility.LogMsg(string.Format("Exception [{0}] while starting SQL service controller", eStart.Message));
                    }

                    try
                    {
                        sqlServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                    }
                    catch (Exception eWaitForStatus)
                    {
                        Utility.LogMsg(string.Format("Exception [{0}] while waiting for SQL service controller to start", eWaitForStatus.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Moves the sourceFile to its targetName
        /// </summary>
        /// <param name="strSourceName">Name of the SQL Server source file.</param>
        /// <param name="strTargetName">Name of the SQL Server target file.</param>
        public virtual void MoveFile(string strSourceName, string strTargetName)
        {
            File.Move(strSourceName, strTargetName);
        }

        /// <summary>
        /// Copies the sourceFile to its targetName
        /// </summary>
        /// <param name="strSourceName">Name of the SQL Server source file.</param>
        /// <param name="strTargetName">Name of the SQL Server target file.</param>
        public virtual void CopyFile(string strSourceName, string strTargetName)
        {
            File.Copy(strSourceName, strTargetName);
        }

        /// <summary>
        /// Indicates if a file exist
        /// </summary>
        /// <param name="filePath">File to check</param>
        /// <returns>If a file exist or not</returns>
        public virtual bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// Indicates if a directory exist
        /// </summary>
        /// <param name="directory">Directory to check</param>
        /// <returns>If a directory exist or not</returns>
        public virtual bool DirectoryExists(string directory)
        {
            return Directory.Exists(directory);
        }

        /// <summary>
        /// Creates the specified directory if it does not exist.
        /// </summary>
        /// <param name="directory">The specific directory to create</param>
        public virtual bool CreateDirectoryIfDoesntExist(
            string directory)
        {
            if (DirectoryExists(directory))
            {
                return true;
            }

            CreateDirectory(directory);

            return DirectoryExists(directory);
        }
        
        /// <summary>
        /// Creates the directory if it doesn't exist
        /// </summary>
        /// <param name="directory">Directory to create</param>
        public virtual void CreateDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Builds the connection string.
        /// </summary>
        /// <param name="strInstanceName">Name of the SQL Server instance.</param>
        /// <returns>
        /// the connection string
        /// </returns>
        private static string BuildConnectionString(string strInstanceName)
        {
            return @"server=(local)\" + strInstanceName + ";" + @"Database=Master;" + @"Trusted_Connection=yes;";
        }
        
        /// <summary>
        /// Builds the server connection string.
        /// </summary>
        /// <param name="serverName">Name of the SQL Server instance.</param>
        /// <returns>the server connection string.</returns>
        private static string BuildServerConnectionString(string serverName)
        {
            return string.Format(
                "Data Source=localhost\\{0};Initial Catalog=Master;Persist Security Info=True;User ID=sa;Password=SA_PASSWORD_PLACEHOLDER",
                serverName);
        }

        /// <summary>
        /// Attaches the database.
        /// </summary>
        /// <param name="strMdfFileSpec">Name of the STR MDF file spec.</param>
        /// <param name="strDatabaseName">Name of the STR database.</param>
        /// <param name="strInstanceName">Name of the STR display.</param>
        /// <returns>
        /// if the database was attached successfully
        /// </returns>
        public virtual bool AttachDatabase(string strMdfFileSpec, string strDatabaseName, string strInstanceName)
        {
            bool result = false;
            Utility.LogMsg(string.Format(@"Attaching MDF file [{0}] to Server Instance [{1}] with Database Name [{2}]", strMdfFileSpec, strInstanceName, strDatabaseName));
            string strConnString = BuildServerConnectionString(strInstanceName);
            SqlConnectionStringBuilder maskedConnString = new SqlConnectionStringBuilder(strConnString) { Password = "********" };
            Utility.LogMsg(string.Format("Using Connection String [{0}]", maskedConnString.ConnectionString));
            using (SqlConnection conn = new SqlConnection(strConnString))
            {
                conn.Open();
                ServerConnection serverConnection = new ServerConnection(conn);
                try
                {
                    var server = new Server(serverConnection);

                    System.Collections.Specialized.StringCollection fileSpec = new System.Collections.Specialized.StringCollection { strMdfFileSpec };
                    server.AttachDatabase(strDatabaseName, fileSpec, AttachOptions.RebuildLog);
                    Utility.LogMsg("MDF file successfully attached to database");

                    // To access a user mode database who is not administrator, you need to give access to the database
                    Utility.LogMsg("Adding Current user as Admin");
                    string windowsPrincipal = Environment.UserDomainName + "\\" + Environment.UserName;
                    this.AddUser(server, windowsPrincipal, strDatabaseName, new[] { "sysadmin" }, new[] { "db_owner" });
                    Utility.LogMsg("Current user successfully added");
                    result = true;
                }
                catch (Exception e)
                {
                    Utility.LogMsg(string.Format("Database {0} failed to attach to Sql Server Instance with error {1}", strDatabaseName, e.Message));
                    Utility.LogMsg("ex.Message=[" + e.Message + "]");
                    Utility.LogMsg("ex.StackTrace=[" + e.StackTrace + "]");
                    Utility.LogMsg("ex.InnerException=[" + e.InnerException + "]");
                    result = false;
                }
                finally
                {
                    serverConnection.Disconnect();
                }
            }

            return result;
        }

        /// <summary>
        /// Adds the user.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="strLoginName">Name of the login.</param>
        /// <param name="strDatabaseName">Name of the database.</param>
        /// <param name="loginRoles">The loginRoles.</param>
        /// <param name="userRoles">The userRoles.</param>
        public virtual void AddUser(
            Server server,
            string strLoginName,
            string strDatabaseName,
            string[] loginRoles,
            string[] userRoles)
        {
            Login login = GetLogin(strLoginName, server);

            if (login == null)
            {
                login = new Login(server, strLoginName)
                {
                    DefaultDatabase = strDatabaseName,
                    DenyWindowsLogin = false,
                    LoginType = LoginType.WindowsUser
                };
                login.Create();
            }

            // Set User to  loginRoles
            foreach (ServerRole serverRole in server.Roles)
            {
                foreach (string loginRole in loginRoles)
                {
                    if (serverRole.Name.Equals(loginRole))
                    {
                        serverRole.AddMember(login.Name);
                    }
                }
            }

            // Get database
            Database database = GetDatabase(strDatabaseName, server);

            database.Users.Refresh(true);
            User user = null;
            foreach (User existingUser in database.Users)
            {
                if (login.Name.Equals(existingUser.Login))
                {
                    user = existingUser;
                    break;
                }
            }

            if (user == null)
            {
                user = new User(database, login.Name) { Login = login.Name };
                user.Create();
            }

            DatabasePermissionSet permissionSet = new DatabasePermissionSet
            {
                Connect = true,
                Alter = true,
                Select = true,
                Insert = true,
                Delete = true,
                Execute = true,
                BackupDatabase = true,
                Authenticate = true,
                Control = true,
                CreateProcedure = true,
                Update = true,
            };

            database.Grant(permissionSet, login.Name);

            foreach (DatabaseRole role in database.Roles)
            {
                foreach (string userRole in userRoles)
                {
                    if (role.Name.Equals(userRole))
                    {
                        role.AddMember(user.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the database.
        /// </summary>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="server">The server.</param>
        /// <returns>The database, or an Exception if none are found</returns>
        private static Database GetDatabase(string databaseName, Server server)
        {
            foreach (Database dbs in server.Databases)
            {
                if (dbs.Name.Equals(databaseName))
                {
                    return dbs;
                }
            }

            throw new ApplicationException(string.Format("Could not find database [ {0} ] on server", databaseName));
        }

        /// <summary>
        /// Get the login for the user
        /// </summary>
        /// <param name="strLoginName">Login name</param>
        /// <param name="server">Server to retrieve the login from</param>
        /// <returns>Login if one was found, null otherwise</returns>
        private static Login GetLogin(string strLoginName, Server server)
        {
            if (strLoginName == null)
            {
                throw new ArgumentNullException("strLoginName");
            }

            foreach (Login login in server.Logins)
            {
                if (strLoginName.Equals(login.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return login;
                }
            }

            return null;
        }

        /// <summary>
        /// Determines whether [is database installed] [the specified strDatabaseName].
        /// </summary>
        /// <param name="strDatabaseName">Name of the STR database.</param>
        /// <param name="strInstanceName">Name of the STR instance.</param>
        /// <returns>
        /// <c>true</c> if [is database installed] [the specified strDatabaseName]; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool IsDatabaseInstalled(string strDatabaseName, string strInstanceName)
        {
            string strCommandText = "SELECT name FROM sysDatabases WHERE name=@name";
            return GetAnyRowsReturned(strInstanceName, strCommandText, strDatabaseName ?? string.Empty);
        }

        /// <summary>
        /// Gets the any rows returned.
        /// </summary>
        /// <param name="strInstanceName">Name of the string instance.</param>
        /// <param name="strCommandText">Name of the string command.</param>
        /// <param name="strName">Value of the @name parameter.</param>
        /// <returns>
        /// true if any rows where indicated
        /// </returns>
        private static bool GetAnyRowsReturned(string strInstanceName, string strCommandText, string strName)
        {
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(BuildConnectionString(strInstanceName));
            try
            {
                conn.Open();
                System.Data.SqlClient.SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = strCommandText;
                cmd.Parameters.AddWithValue("@name", strName);
                bool result = cmd.ExecuteReader().Read();
                conn.Close();
                return result;
            }
            catch (Exception exception)
            {
                conn.Close();
                Console.Out.WriteLine(exception.Message);
                throw;
            }
        }

        /// <summary>
        /// Determines whether this instance is SQL server 2012 installed.
        /// </summary>
        /// <returns><c>true</c> if the SQL Server 2012 instance is installed; otherwise, <c>false</c>.</returns>
        public static bool IsSqlServer2012Installed()
        {
            if (!Utility.HasLocalMachineRegistryKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\MATCHRITE\MSSQLServer\CurrentVersion"))
            {
                return false;
            }

            string version = GetLocalMachineRegistryKeyStringValue(
                @"SOFTWARE\Microsoft\Microsoft SQL Server\MATCHRITE\MSSQLServer\CurrentVersion", "Version", string.Empty);

            return version.StartsWith("11");
        }

        /// <summary>
        /// Determines whether [is server instance installed] [the specified server instance].
        /// </summary>
        /// <param name="serverInstance">The server instance.</param>
        /// <returns>
        /// <c>true</c> if [is server instance installed] [the specified server instance]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsServerInstanceInstalled(string serverInstance)
        {
            string key = string.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\Setup", serverInstance);

            if (Utility.Is64BitOperatingSystem())
            {
                if (!RegistryWOW6432.HasLocalMachineRegKey64(RegHive.HKEY_LOCAL_MACHINE, key)
                    && !RegistryWOW6432.HasLocalMachineRegKey32(RegHive.HKEY_LOCAL_MACHINE, key))
                {
                    return false;
                }
            }
            else
            {
                return Utility.HasLocalMachineRegistryKey(key);
            }

            return true;
        }

        /// <summary>
        /// Gets the name of the SQL install executable.
        /// </summary>
        /// <returns>the name of the executable used to install SQL</returns>
        private static string GetSQLInstallationExe()
        {
            if (!Utility.Is64BitOperatingSystem())
            {
                return "SQLEXPR32_x86_ENU.exe";
            }

            return "SQLEXPR_x64_ENU.exe";
        }

        /// <summary>
        /// Installs a SQL Server Express 2012 instance
        /// </summary>
        /// <param name="configurationFilePath">Path to the XML file with installation parameters</param>
        /// <returns>if the SQL installation was successful</returns>
        public bool InstallSQLServer2012ServerInstance(string configurationFilePath)
        {
            string installationCmdPath = Path.Combine(Utility.GetExecutingApplicationPath(), GetSQLInstallationExe());
            string commandLineArgs =
                string.Format("/QS /CONFIGURATIONFILE=\"{0}\"", configurationFilePath);

            Utility.LogMsg("commandLineArgs=" + commandLineArgs);

            return Utility.StartProcessAndWait(installationCmdPath, commandLineArgs);
        }

        /// <summary>
        /// Gets the local machine registry key string value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>if the registry key could not be found, the default value, otherwise, the value on the registry</returns>
        private static string GetLocalMachineRegistryKeyStringValue(string key, string value, string defaultValue)
        {
            using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(key))
            {
                if (baseKey == null)
                {
                    return defaultValue;
                }
                else
                {
                    return (string)baseKey.GetValue(value, defaultValue);
                }
            }
        }

        /// <summary>
        /// Changes the sql password.
        /// </summary>
        /// <param name="serverInstance">The server instance.</param>
        /// <param name="oldPassword">The old password.</param>
        /// <param name="newPassword">The new password.</param>
        public static void ChangeSQLPassword(string serverInstance, string oldPassword, string newPassword)
        {
            string instancePath = string.Format(@"localhost\{0}", serverInstance);
            try
            {
                ServerConnection serverConnection = new ServerConnection(instancePath, "sa", oldPassword);
                serverConnection.Connect();
                serverConnection.ChangePassword(newPassword);
                serverConnection.Disconnect();
            }
            catch (Exception exOldPassword)
            {
                ServerConnection serverConnection = new ServerConnection(instancePath, "sa", newPassword);
                serverConnection.Connect();
                if (!serverConnection.IsOpen)
                {
                    throw new Exception(string.Format("Failed to Upgrade SQL Server password. Error [{0}]", exOldPassword.Message));
                }

                serverConnection.Disconnect();
            }
        }
    }
}
