/*
 * Drives an unattended install and setup of a named SQL Server instance from a console program.
 * StartInstall is the entry point: it checks the installed services and then either runs the
 * extracted setup program or reuses an existing MIBEMEX instance. It then tests an sa connection,
 * pins TCP to a fixed port, grants sysadmin logins, creates or attaches the Office and Provided
 * databases, and runs the bundled scripts through sqlcmd. The shared ConnectionStringBuilder field
 * carries the connection between steps; TestSQLConnection sets it or nulls it, so the later steps
 * must run after it. Yes/no questions appear as topmost message boxes, and results that need a
 * restart can register a RunOnce entry for the current user.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;


namespace SQL2017Installer
{
    /// <summary>
    /// The working state lives in two fields, resourceHandler and ConnectionStringBuilder, and both
    /// are filled while StartInstall runs.
    /// </summary>
    class InstallDriver
    {
        /// <summary>
        /// Builds the service name MSSQL$MIBEMEX, the registry key MSSQL16.MIBEMEX and the sqlcmd
        /// server name localhost\MIBEMEX.
        /// </summary>
        private const string Instance_Name = "MIBEMEX";
        /// <summary>
        /// Passed to setup as /SAPWD and used as the sa password in every connection this class
        /// opens.
        /// </summary>
        private const string SAPWD = "<SA_PASSWORD>";
        private const string OFFICE_DB = "Office";
        private const string PROVIDED_DB = "Provided";
        private const string SQL_YEAR = "2022";
        /// <summary>
        /// Used only to find the setup summary log folder after a failed install.
        /// </summary>
        private const string SQL_LONG_VERSION = "160";
        /// <summary>
        /// Forms the registry instance folder, for example "MSSQL16.MIBEMEX".
        /// </summary>
        private const string SQL_SHORT_VERSION = "16";
        /// <summary>
        /// Selects the ODBC tools folder that holds the sqlcmd executable.
        /// </summary>
        private const string SQL_ODBC_VERSION = "170";
        /// <summary>
        /// Stays null until RunSQLInstallation, the extraction branch of StartInstall or
        /// RunSQLScripts creates it. When didConfigure is true, RunSQLScripts has set it, so the
        /// RemoveFiles call in StartInstall has a handler to use.
        /// </summary>
        private ResourceHandler resourceHandler;

        /// <summary>
        /// Thirty seconds, the wait limit passed to WaitForStatus for each service start or stop.
        /// </summary>
        private TimeSpan ServiceTimeout = new TimeSpan(0, 0, 30);

        /// <summary>
        /// These kernel32 imports are used only by DisableQuickEdit to read and rewrite the console
        /// input mode.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        /// <summary>
        /// Shared sa connection settings. The field is null before the first build, and
        /// TestSQLConnection sets it back to null when a connection fails; StartInstall checks that
        /// before configuring.
        /// </summary>
        private SqlConnectionStringBuilder ConnectionStringBuilder;

        /// <summary>
        /// Either runs setup, or reuses an existing MIBEMEX instance or offers file extraction.
        /// Configuration runs only after a successful connection test. Extracted files are removed
        /// only when configuration and both scripts succeed.
        /// </summary>
        public void StartInstall()
        {
            bool needsRestart = false;
            bool didConfigure = false;

            // Any SQL Server engine service, whatever its instance name, takes this branch; only a
            // machine with none runs setup.
            if (CheckExistingSQL())
            {
                // An existing MIBEMEX instance that answers is configured again in place. Any
                // other result, including a MIBEMEX service that refuses the sa login, falls to
                // the extraction offer.
                if (IsMibemexInstance(out bool isStarted))
                {
                    if (isStarted)
                    {
                        // TestSQLConnection rebuilds ConnectionStringBuilder and nulls it on
                        // failure, so the null check below decides whether configuration goes
                        // ahead.
                        TestSQLConnection();
                        if (ConnectionStringBuilder != null)
                        {
                            if (ConfigureSQLInstance())
                            {
                                didConfigure = RunSQLScripts();
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine("SQL Server is already installed.");
                    if (PromptYesNoDialog("Would you like to extract the installer and SQL scripts to run them manually?", "Extract Files"))
                    {
                        if (resourceHandler == null)
                        {
                            resourceHandler = new ResourceHandler();
                        }
                        // ExtractFile(true) gives the installer, (false, true) the Office script
                        // and (false) the Provided script; a null result is treated as not
                        // extracted.
                        string exe = resourceHandler.ExtractFile(true);
                        string officeScript = resourceHandler.ExtractFile(false, true);
                        string providedScript = resourceHandler.ExtractFile(false);
                        if (exe != null || officeScript != null || providedScript != null)
                        {
                            Console.WriteLine("The files have been extracted to " + resourceHandler.ExtractFilePath);
                            Console.WriteLine("File Names: ");
                            if (exe != null)
                            {
                                Console.WriteLine("\tSQL Installer:" + ResourceHandler.SQL_INSTALLER_FILE);
                            }
                            if (officeScript != null)
                            {
                                Console.WriteLine("\tOffice Database Script:" + ResourceHandler.OFFICE_SCRIPT);
                            }
                            if (providedScript != null)
                            {
                                Console.WriteLine("\tProvided Database Script:" + ResourceHandler.PROVIDED_SCRIPT);
                            }
                            // Opens the extraction folder in Explorer so the files can be run by
                            // hand.
                            Process.Start("explorer.exe", resourceHandler.ExtractFilePath);
                        }
                        else
                        {
                            Console.WriteLine("Unable to extract resources.");
                        }
                    }
                }
            }
            else
            {
                // needsRestart is set only here; the branches that use an existing instance never
                // ask for a restart.
                if (RunSQLInstallation(out needsRestart))
                {
                    TestSQLConnection();
                    if (ConnectionStringBuilder != null)
                    {
                        if (ConfigureSQLInstance())
                        {
                            didConfigure = RunSQLScripts();
                        }
                    }
                }
            }

            // didConfigure is true only when both scripts ran or were already current. A failed
            // run therefore leaves the extracted files in place.
            if (didConfigure)
            {
                resourceHandler.RemoveFiles();
                Console.WriteLine("--SQL Server Setup Complete--");
            }

            // The restart question is asked even when configuration did not run, because a
            // restart-type setup result returns false and skips configuration.
            if (needsRestart)
            {
                if (PromptYesNoDialog("A restart is required to finish the installation.\nWould you like to restart now?\n\nPlease ensure that other programs are closed to avoid losing work.", "Restart Required"))
                {
                    Process.Start("ShutDown", "/r");
                }
            }

            // Keeps the console open so the messages above can be read before the window closes.
            Console.WriteLine("Press Enter to exit");
            Console.ReadLine();
        }

        private bool CheckExistingSQL()
        {
            // Matches service names that contain MSSQL in any case and whose display name starts
            // with "SQL Server". For example, MSSQLSERVER or MSSQL$OTHER with the display name
            // "SQL Server (OTHER)" both match.
            return ServiceController.GetServices().Where(o => o.ServiceName.ToUpper().Contains("MSSQL") && o.DisplayName.StartsWith("SQL Server")).FirstOrDefault() != null;
        }

        /// <summary>
        /// Returns true only when MSSQL$MIBEMEX exists, is running (it is started here if needed)
        /// and accepts the sa login at localhost\MIBEMEX on the port read from the registry.
        /// ServiceStarted reports only the running state, so a running service that refuses the
        /// login gives false with ServiceStarted true.
        /// </summary>
        private bool IsMibemexInstance(out bool ServiceStarted)
        {
            bool returnValue = false;
            ServiceStarted = false;
            var sqlService = ServiceController.GetServices().Where(o => o.ServiceName == $"MSSQL${Instance_Name}").FirstOrDefault();
            if (sqlService == null)
            {
                return false;
            }
            if (sqlService.Status != ServiceControllerStatus.Running)
            {
                sqlService.Start();
                sqlService.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            }
            if (sqlService.Status != ServiceControllerStatus.Running)
            {
                Console.WriteLine("The SQL Service failed to start.");
                return false;
            }
            else
            {
                ServiceStarted = true;
            }
            // Built silently so that reading the registry port prints nothing here.
            if (ConnectionStringBuilder == null)
            {
                GetConnectionStringBuilder(true);
            }
            // Works on a copy, so the 5-second timeout and the changed data source do not alter
            // the shared builder.
            SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder(ConnectionStringBuilder.ConnectionString);
            connectionBuilder.ConnectTimeout = 5;
            // DataSource has the form "localhost,port". For "localhost,1433", the port is "1433"
            // and the new source is "localhost\MIBEMEX,1433". With fewer than two parts no
            // connection is tried and the result stays false.
            string[] parts = connectionBuilder.DataSource.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Count() >= 2)
            {
                string port = parts[1];
                string source = "localhost\\" + Instance_Name;
                connectionBuilder.DataSource = source + "," + port;
                using (SqlConnection connection = new SqlConnection(connectionBuilder.ConnectionString))
                {
                    try
                    {
                        // Any failure to open is swallowed and leaves the result false.
                        connection.Open();
                        connection.Close();
                        returnValue = true;
                    }
                    catch { }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Extracts the setup program, runs it quietly and then reads its exit code. The result is
        /// true only for exit code 0. Exit codes that call for a restart set NeedsRestart and offer
        /// a RunOnce entry through AddRunOnceKey.
        /// </summary>
        private bool RunSQLInstallation(out bool NeedsRestart)
        {
            NeedsRestart = false;
            bool returnValue = false;
            // Replaces any earlier handler, so the later steps share this extraction folder.
            resourceHandler = new ResourceHandler();
            string exe = resourceHandler.ExtractFile(true);
            if (exe != null)
            {
                Console.WriteLine("--Starting SQL Installation--");
                Process p = new Process();
                // The runas verb asks for elevation when the process starts through the shell. The
                // arguments choose mixed-mode login with the sa password, make
                // BUILTIN\Administrators sysadmins, enable TCP and named pipes, and disable the
                // Browser service.
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = exe,
                    Verb = "runas",
                    WorkingDirectory = resourceHandler.ExtractFilePath,
                    Arguments = $"/QS /ACTION=Install /HIDECONSOLE /IACCEPTSQLSERVERLICENSETERMS=True /FEATURES=SQL /SECURITYMODE=SQL /INSTANCENAME={Instance_Name} /SQLSYSADMINACCOUNTS=\"BUILTIN\\ADMINISTRATORS\" /SAPWD=\"{SAPWD}\" /TCPENABLED=1 /NPENABLED=1 /BROWSERSVCSTARTUPTYPE=Disabled"
                };
                p.Start();
                // Blocks until setup exits, with no time limit.
                p.WaitForExit();

                switch (p.ExitCode)
                {
                    case 0:
                        returnValue = true;
                        Console.WriteLine("--SQL Installation Complete--");
                        Console.WriteLine();
                        Console.WriteLine("--Please wait for SQL Configuration and Script Execution--");
                        Console.WriteLine();
                        break;
                    // These three exit codes are treated as requiring a restart before setup can
                    // run. returnValue stays false, so no configuration follows on this run.
                    case -2068054016:
                    case -2067919934:
                    case -2067723326:
                        NeedsRestart = true;
                        Console.WriteLine("--SQL Installation Failed--");
                        Console.WriteLine("Process exited with Exit Code: " + p.ExitCode);
                        Console.WriteLine("--The computer must be restarted before installing SQL Server--");
                        AddRunOnceKey();
                        break;
                    case -2067529676:
                        //SQL did not install successfully because windows must be at least 10.
                        Console.WriteLine("--SQL Server 2022 Requires Windows 10 or greater--");
                        break;
                    case 1602:
                        //Installation was canceled.
                        Console.WriteLine("--SQL Installation Canceled--");
                        break;
                    // returnValue stays false here too, so configuration waits for the next run
                    // after the restart, which the RunOnce entry can start.
                    case 1641:
                    case 3010:
                        //The computer needs to be restarted in order to complete SQL installation.
                        NeedsRestart = true;
                        Console.WriteLine("--SQL Installation Successful--");
                        Console.WriteLine("--The computer must be restarted to complete installation--");
                        Console.WriteLine("--Run this installer after the restart to finish the configuration--");
                        AddRunOnceKey();
                        break;
                    default:
                        Console.WriteLine("--SQL Installation Failed--");
                        Console.WriteLine("Process exited with Exit Code: " + p.ExitCode);

                        // For any other code, the Summary.txt file under Program Files\Microsoft
                        // SQL Server\160\Setup Bootstrap\Log is opened with the default text
                        // handler if it exists.
                        string summaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft SQL Server", SQL_LONG_VERSION, "Setup Bootstrap", "Log", "Summary.txt");
                        if (File.Exists(summaryPath))
                        {
                            Process.Start(summaryPath);
                        }
                        break;
                }

            }
            else
            {
                // Reached when extraction returned null; setup is not started.
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Only the path without parameters does anything; a non-null SQLParams returns without
        /// touching ConnectionStringBuilder. That path rebuilds the builder silently and then opens
        /// and closes one connection. Success leaves the builder set; failure nulls it and logs the
        /// exception.
        /// </summary>
        private void TestSQLConnection(SQLParams parameters = null)
        {
            Console.WriteLine("--Testing SQL Connection--");
            if (parameters == null)
            {
                GetConnectionStringBuilder(true);
                using (var sqlConnection = new SqlConnection(ConnectionStringBuilder.ConnectionString))
                {
                    try
                    {
                        sqlConnection.Open();
                        sqlConnection.Close();
                        return;
                    }
                    catch (Exception ex)
                    {
                        ConnectionStringBuilder = null;
                        Console.WriteLine("Could not connect to the server");
                        Console.WriteLine(ex.Message);
                        Program.LogException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Order matters here. SetIPAllPort restarts the service on a fixed port first, the builder
        /// is then rebuilt from the new registry values, and logins come before databases. Returns
        /// false if the port step failed, the connection never opened, or CreateDatabases reported
        /// a failure; login errors alone do not fail it.
        /// </summary>
        private bool ConfigureSQLInstance()
        {

            Console.WriteLine("--Configuring SQL Instance--");
            bool returnValue = true;
            if (!SetIPAllPort())
            {
                return false;
            }
            // Rebuilt after the restart so the port reflects the registry just written. It is not
            // silent, so a port other than 1433 is shown and saved to a file.
            GetConnectionStringBuilder();
            var user = Environment.UserDomainName + "\\" + Environment.UserName;
            // Win32_ComputerSystem.UserName gives the interactive console user, which differs from
            // the process account when setup runs elevated as someone else.
            var usernameSearcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
            string loggedInUser = (string)usernameSearcher.Get().Cast<ManagementBaseObject>().First()["UserName"];
            using (var sqlConnection = new SqlConnection(ConnectionStringBuilder.ConnectionString))
            {
                try
                {
                    sqlConnection.Open();
                    CreateUser(user, sqlConnection);
                    // When both accounts are the same, no second grant is needed. Otherwise the
                    // console user's sysadmin membership is checked in syslogins before asking.
                    if (user != loggedInUser)
                    {
                        var command = new SqlCommand("SELECT CASE WHEN EXISTS(SELECT 1 FROM master.dbo.syslogins WHERE name = @Name AND sysadmin = 1) THEN 1 ELSE 0 END", sqlConnection);
                        command.Parameters.Add(new SqlParameter()
                        {
                            SqlDbType = System.Data.SqlDbType.VarChar,
                            ParameterName = "@Name",
                            Value = loggedInUser
                        });
                        // "1" only when the login exists with sysadmin; a null result or "0" both
                        // lead to the prompt.
                        var result = command.ExecuteScalar()?.ToString();
                        if (result != "1")
                        {
                            var prompt = "Would you like to add \"" + loggedInUser + "\" to the Mibemex SQL Instance as a user with the SQL sysadmin role?";
                            if (PromptYesNoDialog(prompt, "Add User Permissions?"))
                            {
                                CreateUser(loggedInUser, sqlConnection);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A login failure is only reported. The connection may still be open, so
                    // database creation goes on below.
                    Console.WriteLine("Unable to create user [" + user + "]. User(s) may need to be created manually using the administrator login.");
                    Console.WriteLine("Please wait for the database creation.");
                    Program.LogException(ex);
                }
                // If Open threw, the state is not Open and the short-circuit skips
                // CreateDatabases. Errors other than access denied that CreateDatabases rethrows
                // pass out of this method.
                if (sqlConnection.State != System.Data.ConnectionState.Open || !CreateDatabases(sqlConnection))
                {
                    returnValue = false;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Stops the service, sets TCP enabled and listen-on-all-IPs, clears the dynamic ports and
        /// sets static port 1433 on IPAll through REG.EXE, then starts the service again. Registry
        /// problems only print a warning. The result is false only when the service could not be
        /// stopped or restarted.
        /// </summary>
        private bool SetIPAllPort()
        {
            bool returnValue = true;
            // instance is the registry folder, for example "MSSQL16.MIBEMEX"; service is the
            // service name, "MSSQL$MIBEMEX".
            string instance = $"MSSQL{SQL_SHORT_VERSION}.{Instance_Name}";
            string service = $"MSSQL${Instance_Name}";
            ServiceController sqlService = null;
            try
            {
                sqlService = new ServiceController(service);
                // The engine reads its network settings at startup, so it is stopped before the
                // registry values change.
                sqlService.Stop();
                sqlService.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                if (sqlService.Status != ServiceControllerStatus.Stopped)
                {
                    returnValue = false;
                    Console.WriteLine("Failed to stop the SQL Service");
                }
            }
            catch (Exception ex)
            {
                returnValue = false;
                Console.WriteLine(ex.Message);
                Program.LogException(ex);
            }
            if (returnValue)
            {
                bool updatedRegistry = true;
                try
                {

                    // The 64-bit view is opened only to check that the keys exist; the writes
                    // themselves go through REG ADD.
                    RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    regKey = regKey.OpenSubKey($"Software\\Microsoft\\Microsoft SQL Server\\{instance}\\MSSQLServer\\SuperSocketNetLib\\Tcp");
                    if (regKey != null)
                    {
                        // Each REG run is waited on for at most one second, and its exit code is
                        // not read.
                        int timeToExitMS = 1000;
                        Process p = new Process();
                        // One Process object is started four times with changed arguments, with no
                        // window and with its output redirected.
                        p.StartInfo = new ProcessStartInfo()
                        {
                            FileName = "REG",
                            Verb = "runas",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true
                        };
                        string baseArgs = $"ADD \"HKLM\\Software\\Microsoft\\Microsoft SQL Server\\{instance}\\MSSQLServer\\SuperSocketNetLib\\Tcp\"";
                        string args = $"{baseArgs} /v Enabled /t REG_DWORD /d 1 /f";
                        p.StartInfo.Arguments = args;
                        p.Start();
                        p.WaitForExit(timeToExitMS);
                        args = $"{baseArgs} /v ListenOnAllIPs /t REG_DWORD /d 1 /f";
                        p.StartInfo.Arguments = args;
                        p.Start();
                        p.WaitForExit(timeToExitMS);
                        // When IPAll is missing, no port values are written. The Enabled and
                        // ListenOnAllIPs values written above stay in place.
                        if (regKey.OpenSubKey("IPAll") != null)
                        {
                            baseArgs += "\\IPAll";
                            // Leaving out /d writes TcpDynamicPorts as an empty string. GetSQLPort
                            // then skips it and uses TcpPort.
                            args = $"{baseArgs} /v TcpDynamicPorts /t REG_SZ /f";
                            p.StartInfo.Arguments = args;
                            p.Start();
                            p.WaitForExit(timeToExitMS);
                            args = $"{baseArgs} /v TcpPort /t REG_SZ /d 1433 /f";
                            p.StartInfo.Arguments = args;
                            p.Start();
                            p.WaitForExit(timeToExitMS);
                        }
                        else
                        {
                            updatedRegistry = false;
                            Console.WriteLine("Did not find IPAll key");
                            Program.LogException(new Exception("Could not find IPAll key"));
                        }
                    }
                    else
                    {
                        updatedRegistry = false;
                        Console.WriteLine("Did not find TCP key");
                        Program.LogException(new Exception("Could not find TCP key"));
                    }
                }
                catch (Exception ex)
                {
                    updatedRegistry = false;
                    Console.WriteLine("Exception Type: " + ex.GetType().ToString());
                    Console.WriteLine(ex.Message);
                    Program.LogException(ex);
                }

                // A registry failure does not change the return value; the service is still
                // restarted below.
                if (!updatedRegistry)
                {
                    Console.WriteLine("Failed to set the TCP IPAll port number.");
                    Console.WriteLine("Configuration will attempt to proceed normally.");
                }

                try
                {

                    // sqlService is non-null here, because returnValue can only be true if its
                    // constructor succeeded. The restart makes the new port take effect.
                    sqlService.Start();
                    sqlService.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                    if (sqlService.Status != ServiceControllerStatus.Running)
                    {
                        returnValue = false;
                        string message = "Failed to restart the SQL Service.";
                        Console.WriteLine(message);
                        Program.LogException(new Exception(message));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to restart the SQL Service.");
                    Console.WriteLine(ex.Message);
                    Program.LogException(ex);
                    returnValue = false;
                }
            }
            return returnValue;
        }

        private void CreateUser(string UserName, SqlConnection connection)
        {
            string loginName = UserName.Replace("]", "]]");
            var command = new SqlCommand($@"USE [master];
                                IF NOT EXISTS (SELECT loginname FROM master.dbo.syslogins WHERE name = @Name)
						        BEGIN
                                CREATE LOGIN [{loginName}] FROM WINDOWS
                                END
                                EXEC sp_addsrvrolemember @loginame = @Name, @rolename = N'sysadmin';", connection);
            var parameter = new SqlParameter()
            {
                SqlDbType = System.Data.SqlDbType.VarChar,
                ParameterName = "@Name",
                Value = UserName
            };
            command.Parameters.Add(parameter);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Checks each database with db_id. For a missing one, it attaches Office.mdf with
        /// Office_log.ldf (and the same pattern for Provided) when both files exist in the instance
        /// default data and log folders; otherwise it creates an empty database. An access-denied
        /// error is reported and makes the result false; any other error is rethrown, and the
        /// remaining database is skipped.
        /// </summary>
        private bool CreateDatabases(SqlConnection connection)
        {
            bool allSucceeded = true;

            SqlCommand command = new SqlCommand("SELECT CASE WHEN db_id('Office') is null THEN 1 ELSE 0 END", connection);
            var createOffice = command.ExecuteScalar()?.ToString() == "1";
            command.CommandText = "SELECT CASE WHEN db_id('Provided') is null THEN 1 ELSE 0 END";
            var createProvided = command.ExecuteScalar()?.ToString() == "1";

            string dataPath = null;
            string logPath = null;
            // The default folders are queried only when at least one database needs creating.
            if (createOffice || createProvided)
            {
                command.CommandText = "SELECT serverproperty('InstanceDefaultDataPath')";
                dataPath = command.ExecuteScalar()?.ToString();
                command.CommandText = "SELECT serverproperty('InstanceDefaultLogPath')";
                logPath = command.ExecuteScalar()?.ToString();
            }

            if (createOffice)
            {
                var officeMDFPath = Path.Combine(dataPath, OFFICE_DB + ".mdf");
                var officeLOGPath = Path.Combine(logPath, OFFICE_DB + "_log.ldf");
                try
                {
                    if (File.Exists(officeMDFPath) && File.Exists(officeLOGPath))
                    {
                        // Single quotes in the paths are doubled so they embed safely in the N''
                        // literals.
                        command.CommandText = $"CREATE DATABASE [{OFFICE_DB}] ON (FILENAME = N'{officeMDFPath.Replace("'", "''")}'), (FILENAME = N'{officeLOGPath.Replace("'", "''")}') FOR ATTACH;";
                        command.ExecuteNonQuery();
                    }
                    else
                    {
                        command.CommandText = $"CREATE DATABASE [{OFFICE_DB}]";
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    allSucceeded = false;
                    // The match is made on the message text, in any case.
                    if (ex.Message?.ToLower().Contains("access is denied") == true)
                    {
                        Console.WriteLine();
                        Console.WriteLine("Failed to create or attach the Office Database.");
                        Console.WriteLine("Access was denied on one of the following files:");
                        Console.WriteLine("\t" + officeMDFPath);
                        Console.WriteLine("\t" + officeLOGPath);
                        Console.WriteLine();
                        Program.LogException(ex);
                    }
                    else
                    {
                        // Rethrowing skips the Provided database and leaves through
                        // ConfigureSQLInstance.
                        throw;
                    }
                }
            }
            if (createProvided)
            {
                var providedMDFPath = Path.Combine(dataPath, PROVIDED_DB + ".mdf");
                var providedLOGPath = Path.Combine(logPath, PROVIDED_DB + "_log.ldf");
                try
                {
                    if (File.Exists(providedMDFPath) && File.Exists(providedLOGPath))
                    {
                        command.CommandText = $"CREATE DATABASE [{PROVIDED_DB}] ON (FILENAME = N'{providedMDFPath.Replace("'", "''")}'), (FILENAME = N'{providedLOGPath.Replace("'", "''")}') FOR ATTACH";
                        command.ExecuteNonQuery();
                    }
                    else
                    {
                        command.CommandText = $"CREATE DATABASE [{PROVIDED_DB}]";
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    allSucceeded = false;
                    if (ex.Message?.ToLower().Contains("access is denied") == true)
                    {
                        Console.WriteLine();
                        Console.WriteLine("Failed to create or attach the Provided Database.");
                        Console.WriteLine("Access was denied on one of the following files:");
                        Console.WriteLine("\t" + providedMDFPath);
                        Console.WriteLine("\t" + providedLOGPath);
                        Console.WriteLine();
                        Program.LogException(ex);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return allSucceeded;

        }

        /// <summary>
        /// The Provided script runs first, and Office is examined only after Provided is complete.
        /// The result is true only when both scripts ran, or were judged current, without error.
        /// </summary>
        private bool RunSQLScripts(SQLParams parameters = null)
        {
            bool ProvidedComplete = false;
            bool OfficeComplete = false;

            if (resourceHandler == null)
            {
                resourceHandler = new ResourceHandler();
            }

            // IsProvidedUpdated is true only when the stored version is at least the bundled one;
            // the Provided script is then skipped.
            if (!IsProvidedUpdated())
            {
                var providedScriptPath = resourceHandler.ExtractFile(false);
                if (providedScriptPath != null)
                {
                    try
                    {
                        Console.WriteLine();
                        Console.WriteLine("--Executing Provided Database Script--");
                        RunScriptProcess(providedScriptPath);
                        ProvidedComplete = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("The Provided Database script failed to execute");
                        Console.WriteLine("File Path: " + providedScriptPath);
                        Console.WriteLine(ex.Message);
                        Program.LogException(ex);
                        ProvidedComplete = false;
                    }
                }
            }
            else
            {
                ProvidedComplete = true;
            }

            if (ProvidedComplete)
            {


                // Office is judged only by whether a DatabaseVersion table exists in it; a missing
                // table means the script runs. If the check throws, gotVersion stays false and so
                // does OfficeComplete.
                bool needsUpdate = false;
                bool gotVersion = false;
                try
                {
                    // Needs ConnectionStringBuilder to be set; StartInstall calls this only after
                    // that check.
                    using (var sqlConnection = new SqlConnection(ConnectionStringBuilder.ConnectionString))
                    {
                        var command = new SqlCommand("USE [Office]; SELECT CASE WHEN EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DatabaseVersion') THEN 1 ELSE 0 END;", sqlConnection);
                        sqlConnection.Open();
                        if (command.ExecuteScalar()?.ToString() != "1")
                        {
                            needsUpdate = true;
                        }
                        gotVersion = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred when checking the Office database for existing data.");
                    Console.WriteLine(ex.Message);
                    Program.LogException(ex);
                }

                if (needsUpdate)
                {
                    var officeScriptPath = resourceHandler.ExtractFile(false, true);
                    if (officeScriptPath != null)
                    {
                        try
                        {
                            Console.WriteLine("--Executing Office Database Script--");
                            RunScriptProcess(officeScriptPath);
                            OfficeComplete = true;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("The Office Database script failed to execute");
                            Console.WriteLine("File Path: " + officeScriptPath);
                            Console.WriteLine(ex.Message);
                            Program.LogException(ex);
                        }
                    }
                }
                else
                {
                    // The table exists, so no script runs. Completion then depends on whether the
                    // check itself succeeded.
                    OfficeComplete = gotVersion;
                }
            }

            return ProvidedComplete && OfficeComplete;
        }

        /// <summary>
        /// Runs sqlcmd from the fixed ODBC 170 tools path. The working directory is the script's
        /// folder, so only the file name is passed. With -S and no -U, sqlcmd uses Windows
        /// authentication, so the script depends on the Windows login granted in
        /// ConfigureSQLInstance. A non-zero exit code throws.
        /// </summary>
        private void RunScriptProcess(string script)
        {
            string command = $@"C:\Program Files\Microsoft SQL Server\Client SDK\ODBC\{SQL_ODBC_VERSION}\Tools\Binn\SQLCMD.EXE";
            string directory = Path.GetDirectoryName(script);
            string file = Path.GetFileName(script);
            Process scriptProcess = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = command,
                    Arguments = ConstructSQLArguments(file),
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    WorkingDirectory = directory
                }
            };
            scriptProcess.OutputDataReceived += WriteProcessOutput;
            scriptProcess.ErrorDataReceived += WriteProcessOutput;
            scriptProcess.Start();
            // Reading both streams asynchronously after Start keeps a full output buffer from
            // stalling sqlcmd before WaitForExit returns.
            scriptProcess.BeginErrorReadLine();
            scriptProcess.BeginOutputReadLine();
            scriptProcess.WaitForExit();
            if (scriptProcess.ExitCode != 0)
            {
                throw new Exception("SQLCMD exited with code " + scriptProcess.ExitCode);
            }
        }

        /// <summary>
        /// For "script.sql" with no parameters, this gives -i "script.sql" -S localhost\MIBEMEX.
        /// </summary>
        private string ConstructSQLArguments(string script, SQLParams parameters = null)
        {
            if (parameters == null)
            {
                return $@"-i ""{script}"" -S localhost\{Instance_Name}";
            }
            return $@"-i {script}";
        }

        /// <summary>
        /// At the end of a stream e.Data is null, which prints an empty line.
        /// </summary>
        private void WriteProcessOutput(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }

        /// <summary>
        /// Always replaces the shared field. The data source uses the port rather than the instance
        /// name, so no Browser service is needed to reach it.
        /// </summary>
        private void GetConnectionStringBuilder(bool isSilent = false, SQLParams parameters = null)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            if (parameters == null)
            {
                string port = GetSQLPort($"MSSQL{SQL_SHORT_VERSION}.{Instance_Name}", isSilent);
                // For example "localhost,1433". Pooling is off, so each Open makes a new
                // connection rather than reusing one from before the service restart.
                builder.DataSource = $@"localhost,{port}";
                builder.InitialCatalog = "master";
                builder.UserID = "sa";
                builder.Password = SAPWD;
                builder.Pooling = false;
            }
            ConnectionStringBuilder = builder;
        }

        /// <summary>
        /// Collects ports from TcpDynamicPorts and then TcpPort under IPAll; both may hold comma
        /// lists. Returns 1433 if it appears anywhere or nothing was found, else the first
        /// collected value, so dynamic ports come first. For example, dynamic "51234" with an empty
        /// TcpPort gives "51234"; after SetIPAllPort it gives "1433".
        /// </summary>
        private string GetSQLPort(string instance, bool isSilent)
        {
            List<string> ports = new List<string>();
            RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            regKey = regKey.OpenSubKey($"SOFTWARE\\Microsoft\\Microsoft SQL Server\\{instance}\\MSSQLServer\\SuperSocketNetLib\\Tcp\\IPAll");
            if (regKey != null)
            {
                string tcpDyn = regKey.GetValue("TcpDynamicPorts") as string;
                tcpDyn = tcpDyn?.Trim();
                if (!string.IsNullOrEmpty(tcpDyn))
                {
                    var ids = tcpDyn.Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)?.Select(s => s.Trim());
                    if (ids != null)
                    {
                        ports.AddRange(ids);
                    }
                }
                string tcpPort = regKey.GetValue("TcpPort") as string;
                tcpPort = tcpPort?.Trim();
                if (!string.IsNullOrEmpty(tcpPort))
                {
                    var ids = tcpPort.Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)?.Select(s => s.Trim());
                    if (ids != null)
                    {
                        ports.AddRange(ids);
                    }
                }
            }
            string Port = "1433";
            if (ports != null && !ports.Contains("1433"))
            {
                var pt = ports.FirstOrDefault();
                if (!string.IsNullOrEmpty(pt))
                {
                    Port = pt;
                }
            }
            // A port other than 1433 is printed and saved to Mibemex_SQL_Port.txt in the current
            // directory, unless isSilent is set. If the write fails, the port is still printed.
            if (Port != "1433" && !isSilent)
            {
                try
                {
                    string path = Path.Combine(Environment.CurrentDirectory, "Mibemex_SQL_Port.txt");
                    File.WriteAllLines(path, new string[] { Port });
                    Console.WriteLine();
                    Console.WriteLine("----Important Connection Information----");
                    Console.WriteLine("The port number used to connect to this SQL server is " + Port);
                    Console.WriteLine($"The port number has been saved to this file: {path}");
                    Console.WriteLine();
                }
                catch
                {
                    Console.WriteLine();
                    Console.WriteLine("----Important Connection Information----");
                    Console.WriteLine("The port number used to connect to this SQL server is " + Port);
                    Console.WriteLine();
                }
            }
            return Port;
        }

        /// <summary>
        /// Loops until the reply starts with y or n in any case, so "Yes" or "no" are accepted; any
        /// other reply repeats the prompt.
        /// </summary>
        private bool PromptYesNoConsole(string promptText)
        {
            Console.WriteLine();
            Console.WriteLine(promptText + " (Y/N)");
            bool? reply = null;
            while (reply == null)
            {
                string value = Console.ReadLine()?.ToLower();
                if (value.StartsWith("y"))
                {
                    reply = true;
                }
                else if (value.StartsWith("n"))
                {
                    reply = false;
                }
                if (reply == null)
                {
                    Console.WriteLine();
                    Console.WriteLine(promptText);
                    Console.WriteLine("Please enter \"Y\" for yes and \"N\" for no.");
                }
            }
            return (bool)reply;
        }

        /// <summary>
        /// Compares the bundled PROVIDED_VERSION string "major.minor" with Version and Subversion
        /// in Provided..DatabaseVersion. With bundled "3.2", a stored 3/1 returns 1 (outdated) and
        /// 3/2 returns 0; bundled "4" means minor 0. A missing table returns 1, and any error
        /// counts as outdated.
        /// </summary>
        private bool IsProvidedUpdated()
        {
            bool UpToDate = false;
            try
            {
                using (var sqlConnection = new SqlConnection(ConnectionStringBuilder.ConnectionString))
                {
                    var command = new SqlCommand(@"IF (object_id('Provided..DatabaseVersion')) is not null
                                       BEGIN
	                                       DECLARE @index int = charindex('.',@CurrentVersion)
	                                       DECLARE @CurrentMajor int;
	                                       DECLARE @CurrentMinor int;
	                                       IF (@index > 0)
	                                       BEGIN
		                                       SET @CurrentMajor = CAST(LEFT(@CurrentVersion,@index - 1) as int);
		                                       SET @CurrentMinor = CAST(substring(@CurrentVersion,@index + 1,len(@CurrentVersion) - @index) as int);
	                                       END
	                                       ELSE
	                                       BEGIN
		                                       SET @CurrentMajor = CAST(@CurrentVersion as int);
		                                       SET @CurrentMinor = 0;
	                                       END
                                           DECLARE @DBVersion float;
	                                       DECLARE @DBMajor int;
	                                       DECLARE @DBMinor int;
	                                       SELECT @DBMajor = CAST(Version as int), @DBMinor = CAST(Subversion as int) FROM Provided..DatabaseVersion
	                                       IF @DBMajor < @CurrentMajor
		                                       SELECT 1;
	                                       ELSE IF @DBMajor = @CurrentMajor and @DBMinor < @CurrentMinor
		                                       SELECT 1;
	                                       ELSE
		                                       SELECT 0;
                                       END
                                       ELSE
                                       BEGIN
                                           SELECT 1, @CurrentVersion;
                                       END", sqlConnection);
                    var versionParam = new SqlParameter("@CurrentVersion", System.Data.SqlDbType.VarChar);
                    versionParam.Value = ResourceHandler.PROVIDED_VERSION;
                    command.Parameters.Add(versionParam);
                    sqlConnection.Open();
                    // ExecuteScalar reads the first column of the first row, so the missing-table
                    // branch reads as 1.
                    if (command.ExecuteScalar()?.ToString() == "0")
                    {
                        UpToDate = true;
                    }
                }
            }
            catch
            {
                UpToDate = false;
            }
            return UpToDate;
        }

        /// <summary>
        /// Clears the quick-edit bit 0x40 in the console input mode, so a click in the window does
        /// not start a selection that pauses console output. If the mode cannot be read, nothing
        /// changes.
        /// </summary>
        public static void DisableQuickEdit()
        {
            const int STD_INPUT_HANDLE = -10;
            const uint ENABLE_QUICK_EDIT_MODE = 0x0040;

            var consoleHandle = GetStdHandle(STD_INPUT_HANDLE);

            if (!GetConsoleMode(consoleHandle, out uint consoleMode)) return;

            consoleMode &= ~ENABLE_QUICK_EDIT_MODE;

            SetConsoleMode(consoleHandle, consoleMode);
        }

        /// <summary>
        /// If the user agrees, this writes a RunOnce value for this executable under the HKEY_USERS
        /// hive of the SID that LogonUI records as the selected user, so the program starts at that
        /// user's next logon. A missing SID or any failure shows a message asking for a manual run;
        /// declining shows nothing.
        /// </summary>
        private void AddRunOnceKey()
        {
            bool ManualRestart = false;
            try
            {
                if (PromptYesNoDialog("Do you want to automatically run the setup after restarting the computer?\n\nThis will not restart the computer immediately.", "Restart Required"))
                {
                    using (RegistryKey logonUI = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI", false))
                    {
                        var loggedInUserSID = logonUI.GetValue("SelectedUserSID")?.ToString();
                        if (string.IsNullOrEmpty(loggedInUserSID))
                        {
                            //We cannot determine who is logged in.
                            ManualRestart = true;
                        }
                        else
                        {
                            using (RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64).OpenSubKey(loggedInUserSID, true))
                            {
                                using (RegistryKey runOnceKey = registryKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true))
                                {
                                    // BaseDirectory plus FriendlyName gives the executable's path
                                    // when FriendlyName is its file name.
                                    runOnceKey.SetValue("MibemexSQL2022", AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                ManualRestart = true;
            }

            if (ManualRestart)
            {
                ShowMessageBox("We were unable to automatically run the setup after restart. Please run the setup manually after restarting.", "Manual Restart Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// A hidden topmost owner form keeps the box above the console and other windows; the form
        /// is disposed once the box closes.
        /// </summary>
        private DialogResult ShowMessageBox(string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (Form hidden = new Form())
            {
                hidden.TopMost = true;
                return MessageBox.Show(hidden, message, caption, buttons, icon);
            }
        }

        private bool PromptYesNoDialog(string question, string caption)
        {
            // True only when Yes is clicked; No or closing the box gives false.
            return ShowMessageBox(question, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

    }
}
