using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace lorbeLor.Tests
{
    // Starts the SQL Server and SMTP stand-ins of stubs/ on the database/ schema for the whole run.
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Both catalogs live on one server at port 1433, the stub's default since no --sql is
        /// passed. Their names come from the script file names.
        /// </summary>
        public const string Data = "Data Source=127.0.0.1,1433;Initial Catalog=lorbeLor;User ID=stats;Password=stats";
        public const string Logs = "Data Source=127.0.0.1,1433;Initial Catalog=lorbeLorLogs;User ID=stats;Password=stats";
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The folder above the framework folder: for example, bin/Debug/net48/ gives "Debug". The
        /// trailing '/' is trimmed first so Parent steps up exactly one level.
        /// </summary>
        public static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;
        public readonly string MailFolder;
        /// <summary>
        /// A new temporary folder per run holds the SQLite data and the mail; Dispose removes it.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "statsgenerator-tests-" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public StandIns()
        {
            MailFolder = Path.Combine(folder, "mail");
            string stub = Path.Combine(Root, "stubs", "SqlServer", "bin", Configuration, "net10.0", "SqlServer.dll");
            // The script paths are relative to Root, hence WorkingDirectory. Each script becomes a
            // catalog named after its file.
            process = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{stub}\" --data \"{Path.Combine(folder, "data")}\" --mail \"{MailFolder}\" database/lorbeLor.sql database/lorbeLorLogs.sql")
            {
                WorkingDirectory = Root,
                UseShellExecute = false
            });
            WaitForPort(1433);
            WaitForPort(2525);
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "StatsGenerator.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        static void WaitForPort(int port)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    // Up to 101 connect attempts, 200 ms apart. The when (i < 100) filter lets the
                    // last failure escape as the SocketException.
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public static int Exec(string connection, string sql, params object[] values)
        {
            using (var conn = new SqlConnection(connection))
            using (var cmd = new SqlCommand(sql, conn))
            {
                // Values bind by position as @p0, @p1 and so on, with types inferred by
                // AddWithValue. The return value is the affected row count.
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        public static List<object[]> Rows(string connection, string sql)
        {
            using (var conn = new SqlConnection(connection))
            using (var cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                var rows = new List<object[]>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                return rows;
            }
        }

        public static List<string> LogLines() =>
            Rows(Logs, "select FunctionName, Description from StatsGenerator_Logs").Select(r => r[0] + ": " + r[1]).ToList();

        // The attachment of the one message sent to that address, decoded.
        public string Mailed(string to, string attachmentName)
        {
            // The multiline ^To: ...$ match, with an optional \r, keeps messages whose To header
            // is exactly that address. Assert.Single then requires exactly one.
            var messages = Directory.GetFiles(MailFolder, "*.eml").Select(File.ReadAllText)
                .Where(m => Regex.IsMatch(m, "^To: " + Regex.Escape(to) + "\r?$", RegexOptions.Multiline)).ToList();
            Assert.Single(messages);
            var part = Regex.Match(messages[0], "filename=\"" + Regex.Escape(attachmentName) + "\"\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)");
            Assert.True(part.Success, messages[0]);
            return Encoding.UTF8.GetString(Convert.FromBase64String(part.Groups[1].Value));
        }

        public void ClearMail()
        {
            foreach (string file in Directory.GetFiles(MailFolder))
                File.Delete(file);
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            // A folder still in use is left behind rather than failing the run.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
