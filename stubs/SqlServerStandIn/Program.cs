// A stand-in for SQL Server, for trying the library here: serves one database over TDS on
// 127.0.0.1 and keeps it in a SQLite file. Arguments: [port] [database] [sqlite file].
using SqlServerStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
string database = args.Length > 1 ? args[1] : "AuditDb";
string file = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), database + ".sqlite");
var server = new StandInServer(port, database, file);
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1 port {server.Port}, database {database} in {file}");
Thread.Sleep(Timeout.Infinite);
