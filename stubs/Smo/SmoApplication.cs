// Stand-in for SQL Server Management Objects (Microsoft.SqlServer.Smo), whose enumeration of
// instances fails under Mono. Only EnumAvailableSqlServers: it asks the SQL Server Browser on
// this machine (SSRP, UDP 1434 on localhost) for every instance; nothing leaves this machine.
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Microsoft.SqlServer.Management.Smo
{
    public class SmoApplication
    {
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name");
            using (UdpClient udp = new UdpClient())
            {
                IPEndPoint browser = new IPEndPoint(IPAddress.Loopback, 1434);
                byte[] reply;
                udp.Client.ReceiveTimeout = 1000;
                try
                {
                    // 0x03 asks for every instance.
                    udp.Send(new byte[] { 3 }, 1, browser);
                    reply = udp.Receive(ref browser);
                }
                catch (SocketException)
                {
                    // No Browser answered: nothing to list.
                    return table;
                }
                // 0x05, a little-endian length, then one "ServerName;S;InstanceName;I;...;;" record
                // per instance.
                string records = Encoding.ASCII.GetString(reply, 3, reply[1] | reply[2] << 8);
                foreach (string record in records.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] fields = record.Split(';');
                    string server = fields[1], instance = fields[3];
                    if (localOnly && !server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    table.Rows.Add(instance == "MSSQLSERVER" ? server : server + "\\" + instance);
                }
            }
            return table;
        }
    }
}
