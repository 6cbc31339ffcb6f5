/*
 * Sets up SQL Server for Triceps on this machine. It writes the connection settings file
 * storages.xml into a machine-wide folder, lists SQL Server instances whose name contains TRICEPS,
 * and restores Triceps.bak onto a chosen local instance, then maps its database user to the
 * Triceps login. It can also pin an instance to TCP port 1433 and restart its service. RestoreDb
 * and SetTcpPort show their error boxes through window.Invoke, so the box appears on the form's UI
 * thread, and they report back through an out string that holds "OK" or the failure text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using System.Data.SqlClient;

namespace Ralnevio.TricepsSetupManager
{
    /// <summary>
    /// Holds only static members and no instance state; the SQL script arrays are static and shared
    /// by every call.
    /// </summary>
    class DbManager
    {
        /// <summary>
        /// Fills the template with the demo server, port 1435 and database "Triceps"+dbSuffix, or
        /// with hostInstanceName, port 1433 and database "Triceps", where dbSuffix is ignored; {1}
        /// is always empty, so InstanceName carries no value.
        /// </summary>
        public static void WriteStoragesXml(Form window, string hostInstanceName, bool useRalnevioServer, string dbSuffix)
        {
            string content = useRalnevioServer ? String.Format(StoragesXmlTemplate, DemoServer, "", DemoServerPort, "Triceps" + dbSuffix) : String.Format(StoragesXmlTemplate, hostInstanceName, "", DefaultServerPort, "Triceps");
            string path = Path.Combine(MachineSettingsPath, "storages.xml");
            bool write = true;
            // A file of 200 bytes or fewer counts as empty and is overwritten without asking; only
            // a larger one makes the user confirm.
            if (File.Exists(path) && new FileInfo(path).Length > 200)
                if (MessageBox.Show("Файл настроек подключения к базе данных (storages.xml) уже существует! Перезаписать этот файл настройками по умолчанию?", "Файл настроек уже существует", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    write = false;
            // Runs whether or not the user agreed to overwrite.
            SysManager.SetFullAccess(MachineSettingsPath);
            if (write)
            {
                try
                {
                    // append is false, so any existing file is replaced rather than extended.
                    using (StreamWriter sw = new StreamWriter(path, false))
                    {
                        sw.Write(content);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // One retry after the access call; if this second write fails too, the
                    // exception goes to the caller.
                    SysManager.SetFullAccess(MachineSettingsPath);
                    using (StreamWriter sw = new StreamWriter(path, false))
                    {
                        sw.Write(content);
                    }
                }                
            }
        }

        /// <summary>
        /// Every read creates the folder if it is missing, so callers can write into the returned
        /// path at once; with CommonApplicationData at C:\ProgramData this gives
        /// C:\ProgramData\Ralnevio\Triceps.
        /// </summary>
        public static string MachineSettingsPath
        {
            get
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string path = Path.Combine(dir, "Ralnevio\\Triceps");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Placeholders are {0} host name, {1} extra attributes placed inside the InstanceName
        /// element, {2} port and {3} database name.
        /// </summary>
        const string StoragesXmlTemplate = "<root type=\"Ralnevio.Jacar.Configuration.ConfigurationID, Ralnevio.Jacar, Version=1.0.2254.30366, Culture=neutral, PublicKeyToken=null\" value=\"ID4CFEE23427D3433CB6490BA0751A5C74\">   <ID4CFEE23427D3433CB6490BA0751A5C74 type=\"type\" value=\"Ralnevio.Jacar.Data.Database,Ralnevio.Jacar\">     <Enabled type=\"bool\" value=\"False\" />     <ConnectionInfo type=\"type\" value=\"Ralnevio.Jacar.Data.SqlServer.SqlServerConnectionInfo,Ralnevio.Jacar\">       <SSPI type=\"bool\" value=\"False\" />       <User type=\"string\" value=\"UtVdMgW9l3g=\" />       <Password type=\"string\" value=\"syWEDWmLHKA=\" />       <ConnectionPoolSize type=\"int\" value=\"10\" />       <ConnectionTimeout type=\"int\" value=\"15\" />       <HostName type=\"string\" value=\"{0}\" />       <DatabaseName type=\"string\" value=\"{3}\" />       <Port type=\"int\" value=\"{2}\" />       <InstanceName type=\"object\" {1}/>       <Application type=\"object\" />     </ConnectionInfo>     <Metadata>       <title type=\"string\" value=\"Triceps\" />     </Metadata>   </ID4CFEE23427D3433CB6490BA0751A5C74> </root>";

        const string DefaultServerPort = "1433";
        const string DemoServer = "triceps.demo.example";
        const string DemoServerPort = "1435";

        /// <summary>
        /// Keeps the first column of each row whose upper-cased text contains TRICEPS, so
        /// "PC1\Triceps" and "PC1\TRICEPS2" both match, and returns an empty list when none do.
        /// </summary>
        public static List<string> SearchSqlInstans(bool onlyLocal)
        {
            List<string> servers = new List<string>();
            DataTable table = SmoApplication.EnumAvailableSqlServers(onlyLocal);
            foreach (DataRow row in table.Rows)
            {
                if (row.ItemArray.Length > 0)
                    if (row.ItemArray[0].ToString().ToUpper().Contains("TRICEPS"))
                    {
                        servers.Add(row.ItemArray[0].ToString());
                    }
            }
            return servers;
        }

        /// <summary>
        /// Returns true only when every script on master and on Triceps ran; resultMessage is then
        /// "OK", otherwise "Fail: " plus the exception or the missing path.
        /// </summary>
        public static bool RestoreDb(Form window, string rootPath, string instanceName,string promoCode, out string resultMessage)
        {
            bool result = false;
            resultMessage = null;
            if (File.Exists(Path.Combine(rootPath, "Triceps.bak")))
            {
                // Windows authentication against the named instance on this machine, starting in
                // master because the Triceps database may not exist yet.
                string connectionString = "Server=localhost\\" + instanceName + ";Database=master;Trusted_Connection=True;";
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    try
                    {
                        connection.Open();
                        RunScripts(rootPath, afterSetupSqlMaster, connection);

                        // Cloned so that adding the promo code does not change the shared static
                        // array for later calls.
                        string[] tricepsScripts = (string[])afterSetupSqlTriceps.Clone();
                        if (!String.IsNullOrEmpty(promoCode))
                        {
                            // Index 1 is the "update site" statement, so with promoCode "ABC" it
                            // also sets [comment] = @promoCode, and RunScripts binds 'ABC' to that
                            // parameter.
                            tricepsScripts[1] += ", [comment] = @promoCode";
                        }

                        // Only possible after the master scripts have restored Triceps.
                        connection.ChangeDatabase("Triceps");
                        RunScripts(rootPath, tricepsScripts, connection, promoCode);
                        resultMessage = "OK";
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        // The first failing script stops the rest; scripts that already ran are
                        // not undone.
                        resultMessage = "Fail: " + ex;
                    }
                }
            }
            else
            {
                // Control.Invoke waits until the delegate returns, that is, until the user closes
                // the box.
                window.Invoke((MethodInvoker)(() => { MessageBox.Show("Не удалось найти файл базы данных!", "Первичная настройка", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }));
                resultMessage = "Fail: file not found " + Path.Combine(rootPath, "Triceps.bak");
            }
            return result;
        }

        /// <summary>
        /// Run in order on master: back up any existing Triceps, recreate fn_restore, restore over
        /// it with REPLACE, then create the login the Triceps scripts map to, unless an earlier
        /// setup created it.
        /// </summary>
        static string[] afterSetupSqlMaster = new string[] { 
 @"if exists(select * from sysdatabases where name = 'Triceps') 
                begin
                -- database already exists! create backup..
                declare @sql varchar(1000), @location varchar(255)    
                -- место, куда будет складываться файл бэкапа.  название файла будет содержать в себе текущую дату.
                select @location = '' + substring(physical_name,1,charindex([name],physical_name)-1) + 'Triceps_'+replace(CONVERT(char(19), GetDate(),126),':','-')+'.bak'  from sys.database_files;	
                set @sql = '
                BACKUP DATABASE [Triceps] 
                    TO  DISK = N'''+@location+'''
                    WITH NOFORMAT, NOINIT,  NAME = N''Triceps-Full Database Backup'', SKIP, NOREWIND, NOUNLOAD, STATS = 10' 
                exec(@sql)
            end",

@"if object_id('dbo.fn_restore') is not null
            drop procedure dbo.fn_restore",

@"create procedure dbo.fn_restore
            as
            begin
	            declare @dir nvarchar(4000);
	            select @dir = '' + substring(physical_name,1,charindex([name],physical_name)-1) from sys.database_files;
	            declare @Sql varchar(1000)
	            set @Sql = '
		            RESTORE DATABASE [Triceps] 
		                FROM  DISK = N''{0}''
		                WITH  FILE = 1, REPLACE, 
		                MOVE N''Triceps'' TO '''+ @dir+'Triceps.mdf'',  
		                MOVE N''Triceps_log'' TO '''+@dir+'Triceps.ldf'',  
		                NOUNLOAD,  STATS = 10'

                execute (@Sql)
                return 
            end",

@"exec dbo.fn_restore", 
@"if not exists(select * from sys.server_principals where name = 'Triceps') CREATE LOGIN [Triceps] WITH PASSWORD=N'Triceps', CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF",
@"EXEC sys.sp_addsrvrolemember @loginame = N'Triceps', @rolename = N'sysadmin'"
        };

        /// <summary>
        /// Run in the restored database; RestoreDb edits element 1, so inserting or reordering
        /// entries changes which statement gets the promo code. The site update stores e.g.
        /// "Triceps@PC1\TRICEPS".
        /// </summary>
        static string[] afterSetupSqlTriceps = new string[] { 
"USE [Triceps]",
@"update site set [database] = DB_NAME() + '@' + @@SERVERNAME",
@"DROP USER [Triceps]",
@"CREATE USER [Triceps] FOR LOGIN [Triceps]",
@"EXEC sp_addrolemember N'db_owner', N'Triceps'",
@"EXEC master..sp_addsrvrolemember @loginame = N'Triceps', @rolename = N'sysadmin'"
        };

        /// <summary>
        /// Each script goes through String.Format with the backup path as {0}; only the fn_restore
        /// body uses it, so a script with literal braces would break here.
        /// </summary>
        private static void RunScripts(string rootPath, string[] scripts, SqlConnection connection, string promoCode = null)
        {
            foreach (string script in scripts)
            {
                SqlCommand command = new SqlCommand(String.Format(script, Path.Combine(rootPath, "Triceps.bak")), connection);
                // In seconds, i.e. 100 minutes, so a long backup or restore is not cut off.
                command.CommandTimeout = 6000;
                // The parameter is bound only when this script names it, since only the edited
                // update statement declares @promoCode.
                if (promoCode != null && script.Contains("@promoCode"))
                    command.Parameters.AddWithValue("@promoCode", promoCode);
                command.ExecuteNonQuery();
            }
        } 

        /// <summary>
        /// Sets IPAll to the fixed port 1433 with dynamic ports cleared, then restarts the
        /// instance's service so it listens on the new port.
        /// </summary>
        public static void SetTcpPort(Form window, string instanceName, out string result)
        {
            try
            {
                string registryPath = String.Format("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Microsoft SQL Server\\MSSQL10_50.{0}\\MSSQLServer\\SuperSocketNetLib\\Tcp\\IPAll", instanceName);
                // Registry.SetValue creates the key if it is missing.
                Registry.SetValue(registryPath, "TcpPort", DefaultServerPort);
                Registry.SetValue(registryPath, "TcpDynamicPorts", "");
                // Quotes are stripped from the name and the result is wrapped in quotes, so
                // TRICEPS gives "MSSQL$TRICEPS" and null gives "MSSQL$".
                string serviceName = "\"MSSQL$" + (instanceName ?? "").Replace("\"", "") + "\"";
                System.Diagnostics.Process stopProcess = new System.Diagnostics.Process();
                stopProcess.StartInfo.FileName = "NET";
                stopProcess.StartInfo.Arguments = "STOP " + serviceName;

                stopProcess.Start();
                // The exit code of NET STOP is not checked, so an already stopped service still
                // goes on to be started.
                stopProcess.WaitForExit();

                System.Diagnostics.Process startProcess = new System.Diagnostics.Process();
                startProcess.StartInfo.FileName = "NET";
                startProcess.StartInfo.Arguments = "START " + serviceName;

                startProcess.Start();
                startProcess.WaitForExit();
                // A service that did not start again (its port taken, say) is no success.
                if (startProcess.ExitCode != 0)
                    throw new Exception(String.Format("NET START {0}: exit code {1}", serviceName, startProcess.ExitCode));

                result = "OK";
            }
            catch (Exception ex)
            {
                // The error box is shown on the form's thread; the exception is not rethrown, and
                // result carries its full text.
                window.Invoke((MethodInvoker)(() =>
                {
                    MessageBox.Show(window, "Не удалось осуществить настройку MSSQL - стандартный порт TCP/IP 1433. Возможны сложности с подключением других рабочих мест. Обратитесь в службу тех.поддержки Ralnevio.\r\n\r\n" + ex.Message, "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }));
                result = ex.ToString();
            }
        }
    }
}
