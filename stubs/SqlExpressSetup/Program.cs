// Stand-in for the SQL Server Express 2012 setup program (SQLEXPR_x64_ENU.exe), which can't be had here.
// It installs nothing: it only records the configured instance in the registry where setup records it.
namespace InstallDBHelper.Stubs
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using Microsoft.Win32;

    /// <summary>
    /// The setup program stand-in
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// the argument that names the configuration file
        /// </summary>
        private const string ConfigurationFileArgument = "/CONFIGURATIONFILE=";

        /// <summary>
        /// the configuration file setting that names the instance
        /// </summary>
        private const string InstanceNameSetting = "INSTANCENAME=";

        /// <summary>
        /// Records the instance that the configuration file names.
        /// </summary>
        /// <param name="args">The command line arguments, such as /QS /CONFIGURATIONFILE="path".</param>
        /// <returns>0 on success, 1 when the configuration file or its instance name is missing</returns>
        public static int Main(string[] args)
        {
            string configurationFile = args
                .Where(arg => arg.StartsWith(ConfigurationFileArgument, StringComparison.OrdinalIgnoreCase))
                .Select(arg => arg.Substring(ConfigurationFileArgument.Length).Trim('"'))
                .FirstOrDefault();
            if (configurationFile == null || !File.Exists(configurationFile))
            {
                Console.Out.WriteLine(string.Format("Configuration file [{0}] not found", configurationFile));
                return 1;
            }

            string instanceName = File.ReadAllLines(configurationFile)
                .Select(line => line.Trim())
                .Where(line => line.StartsWith(InstanceNameSetting, StringComparison.OrdinalIgnoreCase))
                .Select(line => line.Substring(InstanceNameSetting.Length).Trim().Trim('"'))
                .FirstOrDefault();
            if (string.IsNullOrEmpty(instanceName))
            {
                Console.Out.WriteLine(string.Format("Configuration file [{0}] names no INSTANCENAME", configurationFile));
                return 1;
            }

            string instanceKey = string.Format(@"Software\Microsoft\Microsoft SQL Server\{0}", instanceName);
            string sqlPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MSSQL11." + instanceName, "MSSQL");
            using (RegistryKey setupKey = Registry.LocalMachine.CreateSubKey(instanceKey + @"\Setup"))
            {
                setupKey.SetValue("SQLPath", sqlPath);
            }

            using (RegistryKey versionKey = Registry.LocalMachine.CreateSubKey(instanceKey + @"\MSSQLServer\CurrentVersion"))
            {
                versionKey.SetValue("Version", "11.0.2100.60");
            }

            Console.Out.WriteLine(string.Format("Instance [{0}] set up at [{1}]", instanceName, sqlPath));
            return 0;
        }
    }
}
