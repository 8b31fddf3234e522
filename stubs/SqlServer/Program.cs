// Stand-in for Microsoft SQL Server and for the SMTP server, so that StatsGenerator can be tried and tested on a
// machine that has neither. Not a product: it carries what Functions.cs and the database/ scripts send, no more.
// - SQL Server: 127.0.0.1:<--sql, 1433>, the part of TDS 7.4 that System.Data.SqlClient uses (TdsServer.cs); the
//   T-SQL goes to SQLite through Microsoft.Data.Sqlite (Catalog.cs), one SQLite file per catalog in <--data>, made
//   afresh at start from the scripts named on the command line: a script's catalog is its file name up to the first dot.
// - SMTP: 127.0.0.1:<--smtp, 2525> through the SmtpServer package; each message is written whole into <--mail> as .eml.
// usage: SqlServer [--sql PORT] [--smtp PORT] [--mail DIR] [--data DIR] script.sql ...
using StatsGenerator.Stubs;

int sqlPort = 1433, smtpPort = 2525;
string mailFolder = "mail", dataFolder = "sqlserver-data";
var scripts = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--sql": sqlPort = int.Parse(args[++i]); break;
        case "--smtp": smtpPort = int.Parse(args[++i]); break;
        case "--mail": mailFolder = args[++i]; break;
        case "--data": dataFolder = args[++i]; break;
        default: scripts.Add(args[i]); break;
    }
}

Catalog.Load(dataFolder, scripts);
Directory.CreateDirectory(mailFolder);
var sql = TdsServer.RunAsync(sqlPort);
var smtp = Smtp.RunAsync(smtpPort, mailFolder);
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{sqlPort}, SMTP stand-in on 127.0.0.1:{smtpPort} (mail in {Path.GetFullPath(mailFolder)})");
await Task.WhenAny(sql, smtp).Unwrap();
