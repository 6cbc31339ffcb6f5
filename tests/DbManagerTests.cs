using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Ralnevio.TricepsSetupManager
{
    // Run by stubs/run, which serves the instances TRICEPS and SQLEXPRESS through the SQL Server
    // stand-in, signs in through its Kerberos realm and puts NET on PATH. The jobs pass no window:
    // they use it only for the message boxes that no test walks into.
    public class DbManagerTests
    {
        [Fact]
        public void WriteStoragesXmlWritesLocalOrDemoServerOverSmallFile()
        {
            string path = Path.Combine(DbManager.MachineSettingsPath, "storages.xml");
            // Each write starts over a file of 200 bytes, which is replaced without a prompt.
            Func<bool, string> write = useRalnevioServer =>
            {
                File.WriteAllText(path, new string('x', 200));
                DbManager.WriteStoragesXml(null, "HOST\\TRICEPS", useRalnevioServer, "01");
                return File.ReadAllText(path);
            };
            string local = write(false);
            // For a local server the instance text, the bare database name and port 1433 are
            // written, and the suffix is ignored.
            Assert.Contains("<HostName type=\"string\" value=\"HOST\\TRICEPS\" />", local);
            Assert.Contains("<DatabaseName type=\"string\" value=\"Triceps\" />", local);
            Assert.Contains("<Port type=\"int\" value=\"1433\" />", local);

            string demo = write(true);
            Assert.Contains("<HostName type=\"string\" value=\"triceps.demo.example\" />", demo);
            // For the demo server the suffix is appended, "01" giving "Triceps01", with port 1435.
            Assert.Contains("<DatabaseName type=\"string\" value=\"Triceps01\" />", demo);
            Assert.Contains("<Port type=\"int\" value=\"1435\" />", demo);
        }

        [Fact]
        public void SearchSqlInstansFindsOnlyTriceps()
        {
            // SQLEXPRESS is served too but is left out, and the name carries the machine name.
            Assert.Equal(new[] { Environment.MachineName + "\\TRICEPS" }, DbManager.SearchSqlInstans(true));
        }

        [Theory]
        [InlineData("PROMO42")]
        [InlineData(null)]
        public void RestoreDbRunsMasterThenTricepsScripts(string promoCode)
        {
            string rootPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // An empty backup is enough, because only its path reaches the statements.
            File.WriteAllText(Path.Combine(rootPath, "Triceps.bak"), "");
            string log = Environment.GetEnvironmentVariable("SQLSERVER_LOG");
            // The log is shared across runs, so only lines written after this count are compared.
            int start = File.ReadAllLines(log).Length;
            string message;

            Assert.True(DbManager.RestoreDb(null, rootPath, "TRICEPS", promoCode, out message));
            Assert.Equal("OK", message);

            // The stand-in prints each statement it gets as one line.
            string[] received = File.ReadAllLines(log).Skip(start).ToArray();
            string[] expected = { "if exists", "if object_id", "create procedure", "exec dbo.fn_restore", "if not exists(select * from sys.server_principals where name = 'Triceps') CREATE LOGIN", "EXEC sys.sp_addsrvrolemember",
                "use [Triceps]", "USE [Triceps]", "update site", "DROP USER", "CREATE USER", "EXEC sp_addrolemember", "EXEC master..sp_addsrvrolemember" };
            // The count is checked first, so the loop never reads past received.
            Assert.Equal(expected.Length, received.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.StartsWith(expected[i], received[i]);
            // The quotes are doubled because the path sits inside a quoted literal in the create
            // procedure statement.
            Assert.Contains(String.Format("DISK = N''{0}''", Path.Combine(rootPath, "Triceps.bak")), received[2]);
            string update = "update site set [database] = DB_NAME() + '@' + @@SERVERNAME";
            // A null promo code drops both the comment column and the parameter.
            Assert.Equal(promoCode == null ? update : update + ", [comment] = @promoCode @promoCode=" + promoCode, received[8]);
        }

        [Fact]
        public void SetTcpPortSetsFixedPort()
        {
            string result;
            DbManager.SetTcpPort(null, "TRICEPS", out result);
            Assert.Equal("OK", result);
            string key = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Microsoft SQL Server\\MSSQL10_50.TRICEPS\\MSSQLServer\\SuperSocketNetLib\\Tcp\\IPAll";
            Assert.Equal("1433", Registry.GetValue(key, "TcpPort", null));
            // An empty TcpDynamicPorts with TcpPort 1433 under IPAll makes the instance listen on
            // a fixed port.
            Assert.Equal("", Registry.GetValue(key, "TcpDynamicPorts", null));
        }
    }
}
