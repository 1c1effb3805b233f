// Stand-in for SQL Server, which can't be had here: a TDS listener on 127.0.0.1 that keeps each
// database in a SQLite file and runs the T-SQL that this project sends.
//   dotnet SqlServerStandIn.dll --port 14330 --data <folder> --schema <Schema.sql> --db <Name> [--db <Name> ...]
// Each database named is made from the schema when its file is new; the first is the default.
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

int port = 1433;
string folder = "data", schema = null;
List<string> databases = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": folder = args[i + 1]; break;
        case "--schema": schema = args[i + 1]; break;
        case "--db": databases.Add(args[i + 1]); break;
    }
}
if (schema == null || databases.Count == 0)
{
    Console.Error.WriteLine("usage: --port <port> --data <folder> --schema <file> --db <name> [--db <name> ...]");
    return 2;
}
Engine engine = new Engine(folder, databases, schema);
TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new TdsConnection(client, engine).Serve()) { IsBackground = true }.Start();
}
