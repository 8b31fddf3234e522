/*
 * xUnit constructs this base class anew for each test, so the constructor's reset runs before
 * every test. Its static helpers write the configuration and service rows the program reads, and
 * read statuses back.
 */
using System;
using System.IO;
using System.Linq;
using static lorbeLor.Tests.StandIns;

namespace lorbeLor.Tests
{
    // Each test starts on empty tables, no mail and no App_Data, and puts in its own rows.
    public abstract class ServiceTest
    {
        /// <summary>
        /// Must equal the srvName setting the program runs under; the log and switch tests compare
        /// names against it.
        /// </summary>
        protected const string ThisService = "StatsGenerator1";   // the srvName setting
        protected static readonly string AppData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
        protected readonly StandIns standIns;

        protected ServiceTest(StandIns standIns)
        {
            this.standIns = standIns;
            foreach (string table in new[] { "StatsGenerator_Config", "StatsGenerator_SrvDetails", "Modules_Notifications", "AmbassadorProgram_Config",
                "user_master", "Users_Ambassadors", "Users_Ambassadors_Clients", "Transactions", "Transactions_AdditionalInfo", "Merchant_Customizations",
                "Mail_Parameters", "SysConfig", "Push_Marketing_Notification", "Pushed_Notifications", "User_Notification_Trigger" })
                Exec(Data, "delete from " + table);
            Exec(Logs, "delete from StatsGenerator_Logs");
            Exec(Data, "insert into Mail_Parameters (ID, SMTP_IP, SMTP_Port, Mail_From) values (1, '127.0.0.1', 2525, 'reports@lorbelor.test')");
            standIns.ClearMail();
            if (Directory.Exists(AppData))
                Directory.Delete(AppData, true);
        }

        /// <summary>
        /// For example, Ago(1, "yyMMdd") is yesterday in that layout; fractional days move the hour
        /// too.
        /// </summary>
        protected static string Ago(double days, string format) => DateTime.Now.AddDays(-days).ToString(format);

        /// <summary>
        /// The defaults give a 600000 ms tick and a long-past treated date, so reports are due
        /// unless a test passes today's date.
        /// </summary>
        protected static void Config(bool autoSwitch = false, int msTimeDelay = 600000, string dateTreated = "200101000000000",
            bool ambassadorReport = false, bool notificationReport = false) =>
            Exec(Data, "insert into StatsGenerator_Config (srv_minutesToNotifyMaintenance, srv_MsTimeDelay, srv_autoSwitch, Datetreated, AmbassadorReport, NotificationReport) " +
                "values (10, @p0, @p1, @p2, @p3, @p4)", msTimeDelay, autoSwitch, dateTreated, ambassadorReport, notificationReport);

        /// <summary>
        /// srv_dateProcessed is set minutesSilent ago, which is how stale this service's heartbeat
        /// looks to the switch check.
        /// </summary>
        protected static void Service(string name, string status, int minutesSilent, int priority) =>
            Exec(Data, "insert into StatsGenerator_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority) values (@p0, @p1, '20200101000000000', @p2, @p3)",
                name, status, DateTime.Now.AddMinutes(-minutesSilent).ToString("yyyyMMddHHmmssfff"), priority);

        /// <summary>
        /// One "name status" string per service, ordered by name so tests can compare fixed arrays.
        /// </summary>
        protected static string[] Statuses() =>
            Rows(Data, "select srv_name, srv_status from StatsGenerator_SrvDetails order by srv_name").Select(r => r[0] + " " + r[1]).ToArray();

        // The service as the program creates it; Halt is its own OnStop, so that no timer outlives the test.
        protected class TestStats : Stats
        {
            public void Halt() => OnStop();
        }
    }
}
