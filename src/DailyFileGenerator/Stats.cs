/*
 * Runs a Windows service whose timer repeatedly reloads the stats configuration and exports
 * ambassador and pushed-notification reports once the last treated date falls on an earlier day.
 * The constructor builds the timer and decrypts two connection strings. OnStart enables the timer,
 * and each Elapsed event runs WorkProcess. WorkProcess disables the timer while it works, picks
 * the next interval from configuration, calls StatsProgram when processing is on, then re-enables
 * the timer. The timer and the tick counter are the state shared between calls.
 */
using lorbeLor.Models;
using System;
using System.Configuration;
using System.Net.Mail;
using System.ServiceProcess;
using System.Timers;
using System.Data.SqlClient;
using System.Data;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System.Globalization;

namespace lorbeLor
{
    public class Stats : ServiceBase
    {
        private Timer timer;
        private Functions function = new Functions();
        private clsEncryption encDec = new clsEncryption();
        private string connection = "";
        private string Logsconnection = "";
        private string isTrace = System.Configuration.ConfigurationManager.AppSettings["isTrace"];
        /// <summary>
        /// Fallback interval in milliseconds, used when the configuration cannot be read or its
        /// delay is zero.
        /// </summary>
        int Timers = Convert.ToInt32(ConfigurationManager.AppSettings["Timer"]);
        /// <summary>
        /// Interval before the first tick; afterwards WorkProcess replaces it on every run.
        /// </summary>
        int timerTick = Convert.ToInt32(ConfigurationManager.AppSettings["timerTick"]);
        /// <summary>
        /// Run counter, used only in log text; it starts at 1 and grows after each successful run.
        /// </summary>
        long tick = 1;
        private System.ComponentModel.IContainer components = null;
        public Stats()
        {
            InitializeComponent();

            // Failures here are logged instead of thrown, so the service object is still created.
            try
            {
                timer = new System.Timers.Timer(timerTick);
                this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.WorkProcess);
                connection = encDec.AesDecryptString(ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString, ConfigurationManager.AppSettings["ConnectionStringKey"]);
                Logsconnection = encDec.AesDecryptString(ConfigurationManager.ConnectionStrings["LogsConnection"].ConnectionString, ConfigurationManager.AppSettings["ConnectionStringKey"]);
            }
            catch (Exception e)
            {
                function.InsertErrorLogs("Error Log DailyFileGenerator", e.InnerException ?? e);
            }
        }
        protected override void OnStart(string[] args)
        {
            try
            {
                timer.Enabled = true;
                function.InsertLogs("StatsProgram", "StatsProgram Service Started");

            }
            catch (Exception e)
            {
                function.InsertErrorLogs("Error Log OnStart", e.InnerException ?? e);
                timer.Enabled = false;
            }
        }

        protected override void OnStop()
        {
            try
            {
                timer.Enabled = false;
                function.InsertLogs("StatsProgram", "StatsProgram Service Stoped");

            }
            catch (Exception e)
            {
                function.InsertErrorLogs("Error Log OnStop", e.InnerException ?? e);
                timer.Enabled = false;
            }
        }
        public void WorkProcess(object sender, EventArgs e)
        {
            try
            {
                // System.Timers.Timer raises Elapsed on pool threads, so turning it off first
                // keeps a slow run from overlapping the next one.
                timer.Enabled = false;
                function.InsertLogs("PROCESS", "IN CURRENT TICK = " + tick);
                Boolean ProcessON = function.checkSrvMaintenanceAndProcess();

                StatsGenerator_Config ST_Confing = function.GetStatsGeneratorConfig();

                // A missing configuration or a zero delay skips the reports and falls back to the
                // Timers interval.
                if (ST_Confing == null || ST_Confing.srv_MsTimeDelay == 0)
                {
                    timer.Interval = Timers;
                    function.InsertLogs("ERROR", "Couldnt get StatsGenerator configuration-Didnt Run The Service " + " NEXT TICK = " + (tick + 1) + " IN "
                      + timer.Interval + " ms");
                }
                else
                {
                    // The interval is set while the timer is off, so the next tick uses the
                    // freshly read delay.
                    timer.Interval = ST_Confing.srv_MsTimeDelay;
                    if (ProcessON)
                    {
                        StatsProgram();
                    }
                }

                function.InsertLogs("PROCESS", "OUT" + " isProcessON = " + ProcessON.ToString() + " NEXT TICK = " + (tick + 1) + " IN "
                     + timer.Interval + " ms");
                // The timer restarts only after all work and logging are finished, so the interval
                // counts from the end of this run.
                timer.Enabled = true;
                tick += 1;

            }
            catch (Exception s)
            {
                function.InsertErrorLogs("Error Log StatsGenerator Process", s.InnerException ?? s);
                // The timer is re-enabled even after a failure so the service keeps ticking; tick
                // is not advanced in that case.
                timer.Enabled = true;

            }
        }//WORK PROCESS

        public void StatsProgram()
        {
            try
            {
                AmbassadorProgram_Config AM_Config = function.GetAmbassadorProgramConfig();
                StatsGenerator_Config ST_Confing = function.GetStatsGeneratorConfig();

                DateTime datenow = DateTime.Now;
                Boolean isUserNotificationReportDone = false;
                Boolean isResultPushedNotDone = false;

                // The stored value must match yyMMddHHmmssfff exactly, or ParseExact throws and
                // the catch below skips every report.
                DateTime lastTreatedDate = DateTime.ParseExact(ST_Confing.LastDatetreated, "yyMMddHHmmssfff", CultureInfo.InvariantCulture);

                function.InsertLogs("StatsProgram", "PushUserNotification at " + datenow.Hour);

                DateTime localTime = DateTime.Now;
                // Only calendar dates are compared. If the last run was late yesterday, Days is 1,
                // but at 00:30 Hour is 0 and nothing runs; at 01:05 the reports run.
                if ((localTime.Date - lastTreatedDate.Date).Days >= 1 && localTime.Hour > 0)
                {

                    if (ST_Confing.AmbassadorReport)
                    {

                        DataTable dataTableRegularChildAmbUsers = function.RegularChildAmbassadorUsers(AM_Config); ;
                        DataTable dataTableProffesionalAmbUsers = function.ProfessionalAmbassadorUsers(AM_Config);
                        DataTable dataTableRegularAmbUsers = function.RegularAmbassadorUsers(AM_Config);

                        function.ExportAmbassadortoExcel(dataTableRegularChildAmbUsers, dataTableProffesionalAmbUsers, dataTableRegularAmbUsers);
                        isUserNotificationReportDone = true;


                    }


                    if (ST_Confing.NotificationReport)
                    {
                        isResultPushedNotDone = function.ExportResultPushedNot();
                    }


                    // The treated date moves only if at least one export reports success. If both
                    // reports are off or both fail, the next tick tries again.
                    if (isUserNotificationReportDone || isResultPushedNotDone)
                    {
                        function.SetDateTreated();
                    }

                }





            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so WorkProcess still re-enables the timer.
                function.InsertErrorLogs("Error Log WorkProcess", e.InnerException ?? e);

            }


        }

        /// <summary>
        /// Disposes the designer container when disposing is true, then lets ServiceBase release
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the component container and sets the name the service control manager uses for
        /// this service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "LorbeLor";
        }
    }
}
