/*
 * Integration tests for the daily ambassador and notification reports. Each test seeds tables
 * through Exec, then runs either the whole StatsProgram or a single Functions method. It then
 * checks the CSV under App_Data, the attachment caught by the SMTP listener and the Datetreated
 * column of StatsGenerator_Config. User, Transaction and Campaign date their rows relative to now
 * through Ago, so the expected lines follow the day the test runs. The two tests that expect
 * report content return early during hour 0, when none is produced.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;
using static lorbeLor.Tests.StandIns;

namespace lorbeLor.Tests
{
    /// <summary>
    /// Sharing this collection gives every class in it the one StandIns fixture, and xUnit runs
    /// their tests one after another, so no two touch the shared database at once.
    /// </summary>
    [Collection("stand-ins")]
    public class ReportTests : ServiceTest
    {
        static readonly string Today = DateTime.Now.ToString("yyyyMMdd");
        static readonly string AmbassadorFile = Path.Combine(AppData, "AmbassadorReport", "AmbassadorReport(" + Today + ").csv");
        static readonly string NotificationFile = Path.Combine(AppData, "ixriRioMarketingNotifications.csv");
        const string NotificationHeader = "Date,Text,All,Accuracy,Delivery ratio,iOS✔,iOS✗,Android✔,Android✗,Trigger Count";

        public ReportTests(StandIns standIns) : base(standIns) { }

        /// <summary>
        /// MobileNo goes in as base64 ciphertext. The expected CSV holds the plain numbers noted
        /// beside each call, so the report has to decrypt them.
        /// </summary>
        static void User(int id, string first, string last, string encryptedMobile) =>
            Exec(Data, "insert into user_master (UserID, Fname, Lname, MobileNo) values (@p0, @p1, @p2, @p3)", id, first, last, encryptedMobile);

        static void Transaction(long id, int sender, int receiver, string type, decimal amount, double daysAgo) =>
            Exec(Data, "insert into Transactions (TranSimID, SenderID, ReceiverID, TransactionType, Amount, DateCreated) values (@p0, @p1, @p2, @p3, @p4, @p5)",
                id, sender, receiver, type, amount, Ago(daysAgo, "yyyyMMddHHmmssfff"));

        /// <summary>
        /// The campaign row and its pushed-notification row share ID and ThreadID. Both are dated
        /// yesterday at 10:00:00, built as yyMMdd plus "100000".
        /// </summary>
        static void Campaign(int id, string thread, long count, string data)
        {
            Exec(Data, "insert into Push_Marketing_Notification (ID, Subject, ThreadID, DateCreated, Count, Type) values (@p0, 'Offer', @p1, @p2, @p3, 1)",
                id, thread, Ago(1, "yyMMdd") + "100000", count);
            Exec(Data, "insert into Pushed_Notifications (ID, ThreadID, Data, DateCreated) values (@p0, @p1, @p2, @p3)", id, thread, data, Ago(1, "yyMMdd") + "100000");
        }

        /// <summary>
        /// The assertions that follow read results straight after this call, so they depend on
        /// StatsProgram having done its work before it returns.
        /// </summary>
        static void RunStatsProgram()
        {
            var stats = new TestStats();
            stats.StatsProgram();
            stats.Halt();
        }

        static void AssertTreatedNow()
        {
            // Datetreated is read as yyMMddHHmmssfff text; a value within a minute of now shows
            // the run marked the day as done.
            var treated = DateTime.ParseExact((string)Rows(Data, "select Datetreated from StatsGenerator_Config")[0][0], "yyMMddHHmmssfff", CultureInfo.InvariantCulture);
            Assert.True(DateTime.Now - treated < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void AmbassadorReportHasItsThreeSectionsAndIsMailed()
        {
            Config(ambassadorReport: true);
            // The demo lasts 7 days and cycles 30. Client 2001 joined 3 days ago in cycle 0 and is
            // expected as "Demo cycle" on day 3. Client 2002 joined 10 days ago in cycle 1 and is
            // expected as "First cycle" on day 10.
            Exec(Data, "insert into AmbassadorProgram_Config (Regular_DemoDuration, Regular_CycleDuration) values (7, 30)");
            User(1001, "Rita", "Haddad", "MMlQ9VzP93GuwDmH4ZWCaFXXXyORjnQq2M09+t0QFyE=");   // 96170000001
            User(1002, "Karim", "Saab", "ayB2VKRm+mNkltzC2WOC1V4jWUH2oVYnEBNY+7X0A+w=");    // 96170000002
            User(2001, "Nour", "Aoun", "xNkffYaXFQ52nf53obpmNHY8pQpXKQCBYOnx6mXbaX8=");     // 96170000021
            User(2002, "Ziad", "Fares", "/FsFS0EjNNu+o8HIJQ1RH6kD96j76zPCa9QScXdQW1E=");    // 96170000022
            Exec(Data, "insert into Users_Ambassadors (AmbassadorUserID, Type, Status, DateTreated, cycle, Regular_SpecificActions) values (1001, 0, 'Active', @p0, 1, 2)", Ago(20, "yyyyMMddHHmmssfff"));
            // Type 2 is expected in the Professional section with Minimum Amount 50.00, Minimum
            // Actions 3 and Day 15, from its 15-day-old DateTreated.
            Exec(Data, "insert into Users_Ambassadors (AmbassadorUserID, Type, Status, DateTreated, cycle, Professional_MinimumAmount, Professional_MinimumUsers) values (1002, 2, 'Active', @p0, 1, 50, 3)", Ago(15, "yyyyMMddHHmmssfff"));
            Exec(Data, "insert into Users_Ambassadors_Clients (ClientUserID, AmbassadorUserID, Status, DateTreated, cycle) values (2001, 1001, 'Active', @p0, 0)", Ago(3, "yyyyMMddHHmmssfff"));
            Exec(Data, "insert into Users_Ambassadors_Clients (ClientUserID, AmbassadorUserID, Status, DateTreated, cycle) values (2002, 1001, 'Active', @p0, 1)", Ago(10, "yyyyMMddHHmmssfff"));
            // Child 2001 has a TOPUPS and a P2P, so its line shows TOPUPS True and Actions P2P.
            // Child 2002 counts only its UTILITIES payment, because its P2P predates its joining.
            Transaction(1, 2001, 1, "TOPUPS", 20, 2);
            Transaction(2, 2001, 2002, "P2P", 5, 1);
            Transaction(3, 2002, 2001, "P2P", 5, 12);      // before the child joined
            Transaction(4, 2002, 300, "UTILITIES", 12, 2);
            // The transfers of 60, 75 and 50 reach two distinct clients, giving Unique Actions 2.
            // So 50 meets the minimum, while the 10 to 1001 does not.
            Transaction(5, 1002, 2001, "P2P", 60, 4);
            Transaction(6, 1002, 2001, "P2P", 75, 3);
            Transaction(7, 1002, 2002, "P2P", 50, 2);
            Transaction(8, 1002, 1001, "P2P", 10, 1);      // under the minimum amount
            Transaction(9001, 1001, 501, "MERCHANTEXTERNAL", 30, 6);
            Transaction(9002, 1001, 501, "MERCHANTEXTERNAL", 40, 5);
            Transaction(9003, 1001, 501, "MERCHANTEXTERNAL", 25, 4);
            Transaction(9004, 1001, 2001, "P2P", 15, 3);
            // Merchant 501's AmbassadorCustomizations point at the BranchName key carried by the
            // AdditionalInfo JSON of payments 9001 to 9003. The Basic line expects Genuine 3.
            Exec(Data, "insert into Merchant_Customizations (MerchantID, ObjectFormat, AmbassadorCustomizations) values (501, '{}', '{\"Branch\":\"BranchName\"}')");
            Exec(Data, "insert into Transactions_AdditionalInfo (TranSimID, AdditionalInfo) values (9001, '{\"BranchName\":\"Downtown\",\"Terminal\":\"T1\"}')");
            Exec(Data, "insert into Transactions_AdditionalInfo (TranSimID, AdditionalInfo) values (9002, '{\"BranchName\":\"Downtown\",\"Terminal\":\"T2\"}')");
            Exec(Data, "insert into Transactions_AdditionalInfo (TranSimID, AdditionalInfo) values (9003, '{\"BranchName\":\"Harbour\",\"Terminal\":\"T1\"}')");

            RunStatsProgram();

            if (DateTime.Now.Hour == 0)
            {
                Assert.False(File.Exists(AmbassadorFile));   // nothing runs while the hour is 0
                return;
            }
            string csv = File.ReadAllText(AmbassadorFile);
            // The report has three sections, each followed by four empty lines. \r\n is folded to
            // \n first, so the comparison holds whichever line ending the writer used.
            Assert.Equal(string.Join("\n",
                "AmbassadorUserID,AmbassadorName,AmbassadorMobileNO,ClientUserID,ChildName,ChildMobileNO,Type,cycle,TOPUPS,Actions,Day,",
                "1001,Rita Haddad,96170000001,2001,Nour Aoun,96170000021,Regular,Demo cycle,True,P2P,3,",
                "1001,Rita Haddad,96170000001,2002,Ziad Fares,96170000022,Regular,First cycle,False,UTILITIES,10,",
                "", "", "", "",
                "AmbassadorUserID,AmbassadorName,AmbassadorMobileNO,Type,cycle,Unique Actions,Minimum Amount,Minimum Actions,Day,",
                "1002,Karim Saab,96170000002,Professional,1,2,50.00,3,15,",
                "", "", "", "",
                "AmbassadorUserID,AmbassadorName,AmbassadorMobileNO,Type,cycle,Actions",
                "1001,Rita Haddad,96170000001,Basic,1,ChildCount: 1-Genuine: 3-Specific: 2",
                "", "", "", "", ""), csv.Replace("\r\n", "\n"));
            Assert.Equal(csv, standIns.Mailed("ambassadors@lorbelor.test", "AmbassadorReport(" + Today + ").csv").TrimStart('\uFEFF'));
            AssertTreatedNow();   // also without the notification report, so that it runs once a day
        }

        [Fact]
        public void NotificationReportAppendsYesterdaysCampaignsIsMailedAndMarksTheDay()
        {
            Directory.CreateDirectory(AppData);
            File.WriteAllText(NotificationFile, NotificationHeader + "\n");   // an earlier day's file: no second header
            Config(notificationReport: true);
            Exec(Data, "insert into SysConfig (Triggerinterval) values (24)");
            Campaign(1, "thread-1", 250, "[{\"DeviceType\":\"Android\",\"isSent\":true,\"PayLoad\":\"{\\\"alert\\\":\\\"Spring offer\\\",\\\"ID\\\":\\\"7\\\"}\"}," +
                "{\"DeviceType\":\"Android\",\"isSent\":true,\"PayLoad\":\"\"},{\"DeviceType\":\"Android\",\"isSent\":false,\"PayLoad\":\"\"}," +
                "{\"DeviceType\":\"iPhone\",\"isSent\":true,\"PayLoad\":\"\"},{\"DeviceType\":\"iPad\",\"isSent\":false,\"PayLoad\":\"\"}]");
            Campaign(2, "thread-2", 200, "[]");   // not more than 200 recipients
            Campaign(3, "thread-3", 300, "[{\"DeviceType\":\"iPhone\",\"isSent\":true,\"PayLoad\":\"{\\\"aps\\\":{\\\"alert\\\":\\\"Summer offer\\\"}}\"}]");   // no Android payload, no ID
            // Campaign 1's payload carries ID 7. Of these flag-7 triggers, only the two from
            // yesterday, after the 10:00 send, are expected to count; the flag-8 one does not
            // count at all.
            foreach (string at in new[] { Ago(1, "yyyyMMdd") + "113000", Ago(1, "yyyyMMdd") + "200000", Ago(2, "yyyyMMdd") + "090000" })
                Exec(Data, "insert into User_Notification_Trigger (UserID, Flag, DateCreated) values (1, 7, @p0)", at);
            Exec(Data, "insert into User_Notification_Trigger (UserID, Flag, DateCreated) values (1, 8, @p0)", Ago(1, "yyyyMMdd") + "113000");

            RunStatsProgram();

            if (DateTime.Now.Hour == 0)
            {
                Assert.Equal(new[] { NotificationHeader }, File.ReadAllLines(NotificationFile));   // nothing runs while the hour is 0
                return;
            }
            // Spring offer has 250 recipients: Android 2 sent and 1 not, iPhone 1 sent, iPad 1
            // not. The delivery ratio is 3 sent / 250 × 100 = 1.2, and Trigger Count is 2.
            string line = Ago(1, "dd-MM-yyyy") + ",\"Spring offer\",250,2,1.2,1,1,2,1,2";
            // The iPhone-only campaign gives 1 sent / 300 × 100 = 0.333, written as 0.33. It has
            // no ID and so no triggers.
            string iPhoneOnly = Ago(1, "dd-MM-yyyy") + ",\"Summer offer\",300,0,0.33,1,0,0,0,0";
            Assert.Equal(new[] { NotificationHeader, line, iPhoneOnly }, File.ReadAllLines(NotificationFile));
            Assert.Equal(File.ReadAllText(NotificationFile), standIns.Mailed("marketing@lorbelor.test", "NotificationReport(" + Today + ").csv").TrimStart('\uFEFF'));
            AssertTreatedNow();
        }

        [Fact]
        public void AMailThatFailsLeavesTheReportFileFree()
        {
            Exec(Data, "update Mail_Parameters set SMTP_Port = 1");   // nothing listens there

            // Called directly, with no StatsGenerator_Config row and no campaigns, so only the
            // header and the mail attempt are involved.
            new Functions().ExportResultPushedNot();

            Assert.Empty(Directory.GetFiles(standIns.MailFolder));
            // Appending succeeds and the file holds just the header. So the failed send still
            // wrote the file and left no handle open on it.
            File.AppendAllText(NotificationFile, "the next day\n");
            Assert.Equal(new[] { NotificationHeader, "the next day" }, File.ReadAllLines(NotificationFile));
        }

        [Fact]
        public void ATreatedDateTheDatabaseRefusesIsLogged()
        {
            Config();
            Exec(Data, "pragma query_only = 1");   // the stand-in's database now refuses every write
            // The finally restores writes even if the call throws, since every later test shares
            // this database.
            try
            {
                new Functions().SetDateTreated();
            }
            finally
            {
                Exec(Data, "pragma query_only = 0");
            }

            Assert.Equal("200101000000000", Rows(Data, "select Datetreated from StatsGenerator_Config")[0][0]);
            // The log line carries the database's own error text after the method name.
            Assert.Contains(LogLines(), l => l.StartsWith("SetDateTreated: attempt to write a readonly database"));
        }

        [Fact]
        public void ReportsRunOnceADay()
        {
            // A treated date of now means today's reports are already done.
            Config(dateTreated: DateTime.Now.ToString("yyMMddHHmmssfff"), ambassadorReport: true, notificationReport: true);
            Exec(Data, "insert into AmbassadorProgram_Config (Regular_DemoDuration) values (7)");

            RunStatsProgram();

            Assert.False(Directory.Exists(AppData));
            Assert.Empty(Directory.GetFiles(standIns.MailFolder));
        }

        [Fact]
        public void AnUnreadableTreatedDateIsLoggedWithItsError()
        {
            // A treated date that cannot be parsed; the test expects the failure logged with a
            // non-empty message and no report.
            Config(dateTreated: "yesterday", ambassadorReport: true);

            RunStatsProgram();

            Assert.Contains(LogLines(), l => l.StartsWith("Error Log WorkProcess: ") && l.Length > "Error Log WorkProcess: ".Length);
            Assert.False(Directory.Exists(AppData));
        }

        [Fact]
        public void ADayWithoutCampaignsStartsTheFileWithItsHeaderAndIsStillMailed()
        {
            Assert.True(new Functions().ExportResultPushedNot());

            Assert.Equal(new[] { NotificationHeader }, File.ReadAllLines(NotificationFile));
            // Trim also removes the line break written after the header.
            Assert.Equal(NotificationHeader, standIns.Mailed("marketing@lorbelor.test", "NotificationReport(" + Today + ").csv").TrimStart('\uFEFF').Trim());
        }
    }
}
