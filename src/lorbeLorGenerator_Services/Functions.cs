/*
 * Decides whether this running service instance should process work, and builds reporting data
 * from a SQL Server database that it turns into CSV files and sends by mail. The service-status
 * logic stamps a heartbeat for this instance, reads every registered service row and, when a
 * service has gone quiet, either takes over by priority or inserts a back-office notification. The
 * reporting methods run queries and stored procedures, shape the rows into DataTables or lists,
 * and hand them to the CSV exporters, which then call SendNewMail. All connection strings come
 * from the constructor, and every method opens and closes its own SqlConnection. Failures are
 * caught inside each method and reported as null, false, 0 or "error", with progress and errors
 * written to a separate log database through InsertLogs.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using lorbeLor.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Helpers;
using System.Web.Script.Serialization;

namespace lorbeLor
{
    /// <summary>
    /// Holds two decrypted connection strings plus settings read from app config when the instance
    /// is built. Each error handler that writes through a new Functions instance reads the
    /// configuration and decrypts the strings again. Instances keep no other state between calls
    /// except the serializer, so methods can be called in any order once construction succeeds.
    /// </summary>
    class Functions
    {
        #region Variable declaration

        /// <summary>
        /// Used both for the connection strings in the constructor and for stored mobile numbers in
        /// the ambassador queries, each with its own configuration key.
        /// </summary>
        clsEncryption EncDec = new clsEncryption();
        /// <summary>
        /// Main database connection string. It stays empty until the constructor decrypts it, so
        /// every method other than InsertLogs and InsertErrorLogs opens connections with it.
        /// </summary>
        string connection = "";
        /// <summary>
        /// Separate database that receives only the StatsGenerator_Logs rows written by InsertLogs
        /// and InsertErrorLogs.
        /// </summary>
        string Logsconnection = "";
        /// <summary>
        /// Only deserializeJSON uses this serializer. Serialization for logs goes through Json.NET
        /// in serializeToJSON, so the two directions use different libraries.
        /// </summary>
        JavaScriptSerializer JSONserializer = new JavaScriptSerializer();
        string LogTrace = ConfigurationManager.AppSettings["LogTrace"];
        string LogError = ConfigurationManager.AppSettings["LogError"];
        /// <summary>
        /// Name of this instance. It is written as ApplicationName in every log row and matched
        /// against srv_name in StatsGenerator_SrvDetails to find and update this service's own row.
        /// </summary>
        string srvName = ConfigurationManager.AppSettings["srvName"];
        /// <summary>
        /// Convert.ToBoolean returns false for a missing (null) setting. Any text other than a
        /// boolean literal throws while the field is initialised, so the object cannot be
        /// constructed.
        /// </summary>
        bool isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
        /// <summary>
        /// Used as the SMTP password, with Mail_From from the Mail_Parameters table as the user
        /// name.
        /// </summary>
        public string EmailCredential = ConfigurationManager.AppSettings["EmailCredential"];
        /// <summary>
        /// Kept as a string and converted only inside SendNewMail, so a bad value fails a send
        /// rather than construction.
        /// </summary>
        public string enablessl = ConfigurationManager.AppSettings["enablessl"];
        /// <summary>
        /// SendNewMail chooses between this address and NotificationtEmail according to its
        /// Ambassador argument. The ambassador CSV goes here.
        /// </summary>
        public string AmbassadorEmail = ConfigurationManager.AppSettings["AmbassadorEmail"];
        public string NotificationtEmail = ConfigurationManager.AppSettings["NotificationtEmail"];
        #endregion

        #region Default constructor
        /// <summary>
        /// Decrypts both connection strings with the same ConnectionStringKey. If either named
        /// connection string entry is missing, the indexer yields null and the .ConnectionString
        /// access throws, so the object cannot be built.
        /// </summary>
        public Functions()
        {
            connection = EncDec.AesDecryptString(ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString, ConfigurationManager.AppSettings["ConnectionStringKey"]);
            Logsconnection = EncDec.AesDecryptString(ConfigurationManager.ConnectionStrings["LogsConnection"].ConnectionString, ConfigurationManager.AppSettings["ConnectionStringKey"]);
        }
        #endregion

        #region Others
        /// <summary>
        /// Appends one row to StatsGenerator_Logs in the log database, with this instance's name,
        /// the caller-supplied function label and free text. The date is yyMMddHHmmss: 12 digits
        /// holding two-digit year, month, day, hour, minute and second. It returns true on success.
        /// On any failure it hands the exception to InsertErrorLogs on a fresh instance and returns
        /// false, so callers never see logging exceptions.
        /// </summary>
        public bool InsertLogs(string Function, string Text)
        {
            SqlConnection conn = null;
            try
            {
                // Local time is used, with no time-zone marker, so log rows written on servers in
                // different zones do not sort together reliably.
                string DateLog = DateTime.Now.ToString("yyMMddHHmmss");
                string ApplicationName = srvName;
                conn = new SqlConnection(Logsconnection);

                // Every value is a parameter, so the free text may hold quotes or JSON without
                // changing the statement.
                string Query = "Insert into StatsGenerator_Logs(ApplicationName,FunctionName,Description,Date) " +
                    "Values(@ApplicationName,@FunctionName,@Description,@DateLog)";
                SqlCommand CMD = new SqlCommand(Query, conn);

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Open();



                CMD.CommandText = Query;
                CMD.Parameters.Clear();
                CMD.Parameters.AddWithValue("@ApplicationName", ApplicationName);
                CMD.Parameters.AddWithValue("@FunctionName", Function);
                CMD.Parameters.AddWithValue("@Description", Text);
                CMD.Parameters.AddWithValue("@DateLog", DateLog);

                // The row count is ignored; reaching the next lines without an exception is what
                // makes the method return true.
                CMD.ExecuteNonQuery();
                conn.Close();

                return true;
            }
            catch (Exception ex)
            {
                // Error rows go through InsertErrorLogs, which swallows its own failures instead
                // of logging them. This stops the InsertLogs → InsertErrorLogs chain after one
                // step even when the log database is unreachable.
                Functions objFun2 = new Functions();
                objFun2.InsertErrorLogs("Error Log", ex);
                return false;
            }
            finally
            {
                // Runs after both the success and failure paths. Close may be called on an
                // already-closed connection, so the explicit Close above and this one can both
                // run.
                if (conn != null)
                {
                    conn.Close();
                }
            }

        }

        /// <summary>
        /// Writes an error to the same StatsGenerator_Logs table as InsertLogs, but the description
        /// stores only exception.Message, not the stack or inner exceptions. A null exception makes
        /// the Message access throw, which is caught, and the method returns false. Its catch does
        /// not log anything, which ends any chain of logging attempts.
        /// </summary>
        public bool InsertErrorLogs(string FunctionName, Exception exception)
        {
            SqlConnection conn = null;
            try
            {
                string DateLog = DateTime.Now.ToString("yyMMddHHmmss");
                string ApplicationName = srvName;
                conn = new SqlConnection(Logsconnection);

                string Query = "Insert into StatsGenerator_Logs(ApplicationName,FunctionName,Description,Date) " +
                    "Values(@ApplicationName,@FunctionName,@Description,@DateLog)";
                SqlCommand CMD = new SqlCommand(Query, conn);

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Open();

                CMD.CommandText = Query;
                CMD.Parameters.Clear();
                CMD.Parameters.AddWithValue("@ApplicationName", ApplicationName);
                CMD.Parameters.AddWithValue("@FunctionName", FunctionName);
                CMD.Parameters.AddWithValue("@Description", exception.Message);
                CMD.Parameters.AddWithValue("@DateLog", DateLog);

                CMD.ExecuteNonQuery();
                conn.Close();

                return true;
            }
            catch (Exception objException)
            {
                // Deliberately silent: if even the log database fails there is nowhere left to
                // report, and calling InsertLogs here would start a recursion between the two log
                // methods.
                return false;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }

        }

        /// <summary>
        /// Runs the statement inside a transaction that is always rolled back, so it checks that
        /// the SQL executes without keeping its changes. A true result means the batch ran without
        /// an exception. Because ExecuteQuery catches its own errors and returns false, this
        /// method's catch covers only failures outside that call.
        /// </summary>
        public bool ValidQuery(string Query)
        {
            try
            {
                // The text is wrapped by plain concatenation with spaces. A statement that
                // contains its own COMMIT or ROLLBACK changes what the surrounding transaction
                // does.
                Query = "BEGIN TRANSACTION " + Query + " ROLLBACK TRANSACTION";
                return ExecuteQuery(Query);
            }
            catch (Exception ex)
            {
                Functions objFun2 = new Functions();
                objFun2.InsertErrorLogs("Error Log", ex);
                return false;
            }
        }

        /// <summary>
        /// Executes arbitrary SQL text on the main database with no parameters and returns true if
        /// no exception occurred. Zero affected rows still counts as success. Failures are written
        /// to the error log and give false.
        /// </summary>
        public bool ExecuteQuery(string Query)
        {
            try
            {
                SqlConnection conn = new SqlConnection(connection);
                SqlCommand cmd = new SqlCommand(Query, conn);
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch (Exception ex)
            {
                Functions objFun2 = new Functions();
                objFun2.InsertErrorLogs("Error Log", ex);
                return false;
            }

        }

        /// <summary>
        /// Uses Json.NET. DataTables serialize as arrays of row objects, and null becomes the text
        /// "null", so the logging calls that use this never throw on a null argument.
        /// </summary>
        public string serializeToJSON(Object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Normalises a stored timestamp string to dd-MM-yyyy by choosing a parse pattern from the
        /// trimmed length. A length with no branch is returned trimmed and unchanged. A value of a
        /// known length that does not parse is logged as an error, and the trimmed text is
        /// returned. Null input throws inside the try and comes back as null.
        /// </summary>
        public string FormatDates(string strDate)
        {
            try
            {
                strDate = strDate.Trim();
                DateTime date = new DateTime();
                // 15 characters matches yyMMddHHmmssfff, the shape SetDateTreated writes.
                if (strDate.Length == 15)
                {
                    date = DateTime.ParseExact(strDate, "yyMMddHHmmssfff", CultureInfo.InvariantCulture);
                    return date.ToString("dd-MM-yyyy");
                }
                else if (strDate.Length == 14)
                {
                    string newdate = "";
                    // A 14-character value loses its first two characters, and the remaining 12
                    // are read as yyMMddHHmmss. A four-digit-year yyyyMMddHHmmss therefore parses
                    // with a two-digit year. If the parse fails, the catch runs the identical
                    // parse again, which throws to the outer handler, and the trimmed input is
                    // returned.
                    strDate = strDate.Remove(0, 2);
                    try
                    {
                        date = DateTime.ParseExact(strDate, "yyMMddHHmmss", CultureInfo.InvariantCulture);
                        newdate = date.ToString("dd-MM-yyyy");
                        return newdate;
                    }
                    catch
                    {
                        date = DateTime.ParseExact(strDate, "yyMMddHHmmss", CultureInfo.InvariantCulture);
                        newdate = date.ToString("dd-MM-yyyy");
                        return newdate;
                    }

                }
                else if (strDate.Length == 12)
                {
                    string newdate = "";
                    try
                    {
                        // Twelve characters can be either yyMMddHHmmss or yyyyMMddHHmm. The
                        // two-digit-year reading is tried first and wins whenever it is a valid
                        // date and time; only if it fails is the four-digit-year reading used.
                        date = DateTime.ParseExact(strDate, "yyMMddHHmmss", CultureInfo.InvariantCulture);
                        newdate = date.ToString("dd-MM-yyyy");
                        return newdate;
                    }
                    catch
                    {
                        date = DateTime.ParseExact(strDate, "yyyyMMddHHmm", CultureInfo.InvariantCulture);
                        newdate = date.ToString("dd-MM-yyyy");
                        return newdate;
                    }

                }
                else if (strDate.Length == 10)
                {
                    date = DateTime.ParseExact(strDate, "yyMMddHHmm", CultureInfo.InvariantCulture);
                    return date.ToString("dd-MM-yyyy");
                }
                else if (strDate.Length == 6)
                {
                    date = DateTime.ParseExact(strDate, "yyMMdd", CultureInfo.InvariantCulture);
                    return date.ToString("dd-MM-yyyy");
                }
                else if (strDate.Length == 8)
                {
                    // Unlike every other branch, eight characters are read day first as ddMMyyyy,
                    // not as a year-first date.
                    date = DateTime.ParseExact(strDate, "ddMMyyyy", CultureInfo.InvariantCulture);
                    return date.ToString("dd-MM-yyyy");
                }
                else if (strDate.Length == 17)
                {
                    // Seventeen characters matches yyyyMMddHHmmssfff, the shape written for
                    // srv_dateProcessed and for back-office notification dates in this class.
                    date = DateTime.ParseExact(strDate, "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                    return date.ToString("dd-MM-yyyy");
                }
                return strDate;
            }
            catch (Exception ex)
            {
                Functions objFun2 = new Functions();
                objFun2.InsertErrorLogs("Error Log", ex);
                return strDate;
            }
        }

        /// <summary>
        /// Returns whether this instance should do its work in the current cycle. First it writes
        /// its own heartbeat. It then reads every service row: this instance's own ON/OFF status
        /// sets the result, and each stale row either triggers a priority-based takeover when
        /// srv_autoSwitch is on or a maintenance notification when it is off. A null configuration
        /// makes the first srv_autoSwitch access throw, and the catch returns whatever result had
        /// been reached so far.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            bool isServiceOn = false;
            try
            {
                StatsGenerator_Config config = GetStatsGeneratorConfig();
                InsertLogs("checkSrvMaintenanceAndProcess", "START service name = " + srvName);
                // Heartbeat: this instance's srv_dateProcessed is set to now in yyyyMMddHHmmssfff,
                // the format getStatsServicesDetails parses back. Because this happens before the
                // list is read, this instance's own row is not stale in this run unless the update
                // failed or srv_minutesToNotifyMaintenance is zero or negative.
                string updateDate = updateService("srv_dateProcessed", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // updateService returns the strings "True", "False" or "error". Comparing
                // lowercased, trimmed text covers all three without parsing.
                if (updateDate.Trim().ToLower().Equals("error") || updateDate.Trim().ToLower().Equals("false"))
                {
                    InsertLogs("ERROR", "Couldnt update dateProcessed for " + srvName);
                }
                var lstServicesDetail = getStatsServicesDetails();
                if (lstServicesDetail != null && lstServicesDetail.Count != 0)
                {
                    foreach (WindowsServiceDescription serviceDescription in lstServicesDetail)
                    {
                        // The name match is trimmed and case-insensitive. The assignment replaces
                        // any earlier value, so the result depends on row order: a takeover
                        // recorded for an earlier row is overwritten by the status this row had
                        // when the list was read, before any switch.
                        if (serviceDescription.srv_name.Trim().ToLower().Equals(srvName.Trim().ToLower()))
                        {
                            isServiceOn = doContinueProcess(serviceDescription.srv_status);
                        }
                        // Note that this check and its staleness test run for every row, including
                        // this instance's own row, not only for other services.
                        if (config.srv_autoSwitch)//autoswitch mode
                        {
                            // A row is stale once its last heartbeat plus the configured minutes
                            // has passed. For example, with 10 minutes and a heartbeat at 09:00,
                            // the row is stale from 09:10 on. An empty date column was mapped to
                            // DateTime.MinValue and is always stale. In auto-switch mode only rows
                            // still marked ON are taken over.
                            if (serviceDescription.srv_dateProcessed.AddMinutes(config.srv_minutesToNotifyMaintenance) <= DateTime.Now &&
                        serviceDescription.srv_status.Trim().ToUpper().Equals("ON"))
                            {
                                // Find uses exact, case-sensitive equality, unlike the trimmed and
                                // lowercased match above. A stored name that differs from srvName
                                // only in case or spaces leaves current_srv null, and the "Couldnt
                                // find" branch runs.
                                Predicate<WindowsServiceDescription> findCurrentSrv = s => s.srv_name == srvName;
                                WindowsServiceDescription current_srv = lstServicesDetail.Find(findCurrentSrv);
                                string isServiceUpdatedON = "";
                                if (current_srv != null)
                                {
                                    // Priority 1 takes over at once, without checking any other
                                    // service.
                                    if (current_srv.priority == 1)
                                    {
                                        InsertLogs("checkSrvMaintenanceAndProcess", "Contact Ambassador SERVICES STATUS BEFORE SWITCH " + serializeToJSON(lstServicesDetail));
                                        // With a down-service name, updateService runs one batch
                                        // that turns this instance ON and the stale service OFF.
                                        // Its row count covers both statements, so "True" means at
                                        // least one row changed.
                                        isServiceUpdatedON = updateService("srv_status", "ON", serviceDescription.srv_name); ;
                                        if (isServiceUpdatedON.Trim().ToLower().Equals("error") || isServiceUpdatedON.Trim().ToLower().Equals("false"))
                                        {
                                            InsertLogs("ERROR", "Couldnt update STATUS for " + srvName + " and Down Sevice : " + serviceDescription.srv_name);
                                        }
                                        else
                                        {
                                            isServiceOn = true;
                                        }
                                    }
                                    else if (current_srv.priority == 0)//invalid
                                    {
                                        InsertLogs("Error", "ERROR Invalid Priority 0 for current service srvname = " + srvName);
                                    }
                                    else//check if services with priority between 1 and priority-1 are in maintenance
                                    {
                                        // For priority p above 1, every existing service with
                                        // priority 1 through p-1 must also be stale before this
                                        // one takes over. For p = 3, the takeover happens only if
                                        // the priority 1 and priority 2 services both passed their
                                        // staleness time; one fresh lower service cancels it.
                                        // Status of those lower services is not checked, only
                                        // their heartbeat.
                                        Boolean doIturnOn = false;
                                        Predicate<WindowsServiceDescription> findServiceWIthinPriorities = null;
                                        WindowsServiceDescription service_iX = null;
                                        for (int i = 1; i < current_srv.priority; i++)
                                        {
                                            // The lambda captures the loop variable, but Find runs
                                            // immediately within the same iteration, so each
                                            // search uses the current value of i. Only the first
                                            // row with that priority is looked at.
                                            findServiceWIthinPriorities = s => s.priority == i;
                                            service_iX = lstServicesDetail.Find(findServiceWIthinPriorities);
                                            if (service_iX != null)
                                            {
                                                if (service_iX.srv_dateProcessed.AddMinutes(config.srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                                {
                                                    doIturnOn = true;
                                                }
                                                else
                                                {
                                                    doIturnOn = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // When no row has a given priority, only this
                                                // warning is written and doIturnOn keeps its
                                                // previous value. If none of the lower priorities
                                                // exist at all, it stays false and no switch happens
                                                // despite the message text.
                                                InsertLogs("checkSrvMaintenanceAndProcess", "WARNING Invalid Priority Sequence - No services with priority between 1 and " +
                                                    (current_srv.priority - 1) + " were found and current service priority is not 1 - " +
                                                    "Current service will be turned ON " + serviceDescription);
                                            }
                                        }
                                        if (doIturnOn)
                                        {
                                            isServiceUpdatedON = updateService("srv_status", "ON", serviceDescription.srv_name);
                                            if (isServiceUpdatedON.Trim().ToLower().Equals("error") || isServiceUpdatedON.Trim().ToLower().Equals("false"))
                                            {
                                                InsertLogs("ERROR", "Couldnt update STATUS for " + srvName + " and Down Service : " + serviceDescription.srv_name);
                                            }
                                            else
                                            {
                                                isServiceOn = true;
                                            }
                                        }
                                    }
                                    // Notification is sent only when an update actually changed a
                                    // row. The priority-0 path, a cancelled takeover and a failed
                                    // update all leave this string empty, "False" or "error".
                                    if (isServiceUpdatedON.Trim().ToLower().Equals("true"))
                                    {
                                        // The list is re-read only to log the post-switch state.
                                        // The outer loop keeps iterating the list read before the
                                        // switch, so later rows are still judged on old statuses.
                                        List<WindowsServiceDescription> lstservicesAfterSwitch = getStatsServicesDetails();
                                        InsertLogs("Ambassador  SERVICES STATUS AFTER SWITCH", lstservicesAfterSwitch == null ? "Get Ambassador ServicesDetailsReturned NULL" : serializeToJSON(lstservicesAfterSwitch));
                                        Modules_Notifications notification = new Modules_Notifications();
                                        notification.subject = "Service " + srvName + " Maintenance";
                                        // Elapsed time is split into the Days, Hours and Minutes
                                        // components of one TimeSpan. For example, 26 hours 5
                                        // minutes becomes "1 Days 2 Hours 5 minutes".
                                        notification.body = "AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") +
                                            " : Service " + serviceDescription.srv_name
                                            + " not running since " +
                                            (DateTime.Now - serviceDescription.srv_dateProcessed).Days + " Days " + (DateTime.Now - serviceDescription.srv_dateProcessed).Hours +
                                            " Hours " + (DateTime.Now - serviceDescription.srv_dateProcessed).Minutes + " minutes. Service " + srvName +
                                            " is turned ON instead at priority : " + current_srv.priority;
                                        notification.date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                        notification.module_name = "Ambassador";
                                        notification.priority = 1;
                                        // Back-office notifications are rows in
                                        // Modules_Notifications. The result string is "True",
                                        // "False" or "error" as produced by
                                        // pushBOModuleNotification.
                                        string isNotified = pushBOModuleNotification(notification);
                                        // Only the "false" comparison trims. Both outcomes are
                                        // logged under the function label "ERROR"; the text prefix
                                        // NOT NOTIFIED or NOTIFIED tells them apart.
                                        if (isNotified.ToLower().Trim().Equals("false") || isNotified.ToLower().Equals("error"))
                                        {
                                            InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") +
                                            " : Service " + serviceDescription.srv_name
                                            + " not running since " +
                                            (DateTime.Now - serviceDescription.srv_dateProcessed).Days + " Days " + (DateTime.Now - serviceDescription.srv_dateProcessed).Hours +
                                            " Hours " + (DateTime.Now - serviceDescription.srv_dateProcessed).Minutes + " minutes. Service " + srvName +
                                            " is turned ON instead at priority : " + current_srv.priority);
                                        }
                                        else
                                        {
                                            InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") +
                                          " : Service " + serviceDescription.srv_name
                                          + " not running since " +
                                          (DateTime.Now - serviceDescription.srv_dateProcessed).Days + " Days " + (DateTime.Now - serviceDescription.srv_dateProcessed).Hours +
                                          " Hours " + (DateTime.Now - serviceDescription.srv_dateProcessed).Minutes + " minutes. Service " + srvName +
                                          " is turned ON instead at priority : " + current_srv.priority);
                                        }

                                    }
                                }
                                else
                                {
                                    InsertLogs("ERROR", "Couldnt find current service with srvname = " + srvName);
                                }
                            }

                        }
                        else //no autoswitch
                        {
                            // Without auto-switch, every stale row produces a notification
                            // regardless of its status, including this instance's own row if its
                            // heartbeat update failed. The check repeats on every call, so a
                            // service that stays stale is reported on each call.
                            if (serviceDescription.srv_dateProcessed.AddMinutes(config.srv_minutesToNotifyMaintenance) <= DateTime.Now)
                            {
                                Modules_Notifications notification = new Modules_Notifications();
                                notification.subject = "Service Maintenance";
                                notification.body = "AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") +
                                            " : Service " + serviceDescription.srv_name
                                            + " not running since " +
                                            (DateTime.Now - serviceDescription.srv_dateProcessed).Days + " Days " + (DateTime.Now - serviceDescription.srv_dateProcessed).Hours +
                                            " Hours " + (DateTime.Now - serviceDescription.srv_dateProcessed).Minutes + " minutes. Service " + serviceDescription.srv_name +
                                            " status is currently " + serviceDescription.srv_status;
                                notification.date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                notification.module_name = "Ambassador";
                                notification.priority = 1;
                                string isNotified = pushBOModuleNotification(notification);
                                if (isNotified.ToLower().Trim().Equals("false") || isNotified.ToLower().Equals("error"))
                                {
                                    InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") +
                                           " : Service " + serviceDescription.srv_name
                                           + " not running since " +
                                           (DateTime.Now - serviceDescription.srv_dateProcessed).Days + " Days " + (DateTime.Now - serviceDescription.srv_dateProcessed).Hours +
                                           " Hours " + (DateTime.Now - serviceDescription.srv_dateProcessed).Minutes + " minutes. Service " + serviceDescription.srv_name +
                                           " status is currently " + serviceDescription.srv_status);
                                }
                                else
                                {
                                    InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") +
                                                                             " : Service " + serviceDescription.srv_name
                                                                             + " not running since " +
                                                                             (DateTime.Now - serviceDescription.srv_dateProcessed).Days + " Days " + (DateTime.Now - serviceDescription.srv_dateProcessed).Hours +
                                                                             " Hours " + (DateTime.Now - serviceDescription.srv_dateProcessed).Minutes + " minutes. Service " + serviceDescription.srv_name +
                                                                             " status is currently " + serviceDescription.srv_status);
                                }

                            }
                        }


                    }
                }
                else
                {
                    // Covers both a failed read (null) and an empty table. In either case
                    // isServiceOn stays false, so the instance does not process.
                    InsertLogs("ERROR", "Process will not run : services list nullOrEmpty");
                }

                InsertLogs("END", "Is Service On = " + isServiceOn.ToString());
                return isServiceOn;

            }
            catch (Exception ex)
            {
                // Even after an exception the partial result is returned. A takeover already
                // written to the database can therefore coexist with a false return if a later row
                // threw.
                InsertLogs("ERROR", "Is Service On = " + isServiceOn.ToString() + " - Exception message : " + ex.Message);
                return isServiceOn;
            }
        }

        /// <summary>
        /// Inserts one unread pop-up notification for the back office and returns "True" when the
        /// new id is at least 1, "error" on any exception. The id comes back through OUTPUT
        /// inserted.id, which ExecuteScalar returns as the first column of the first row.
        /// </summary>
        public string pushBOModuleNotification(Modules_Notifications notification)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;

            try
            {
                InsertLogs("pushBOModuleNotification", "START notification : " + serializeToJSON(notification));
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead) " +
            " output inserted.id values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead) ";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                // The trace flag only adds a log line; the connection is opened in both branches.
                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@module_name", notification.module_name);
                cmd.Parameters.AddWithValue("@subject", notification.subject);
                cmd.Parameters.AddWithValue("@body", notification.body);
                cmd.Parameters.AddWithValue("@priority", notification.priority);
                cmd.Parameters.AddWithValue("@date", notification.date);
                // Pop-up and unread flags are fixed here, so callers cannot set them through the
                // notification object.
                cmd.Parameters.AddWithValue("@isNotificationPopUp", true);
                cmd.Parameters.AddWithValue("@isRead", false);

                // The unboxing cast requires the id column to come back as a 32-bit int. Any other
                // type throws InvalidCastException and the method returns "error".
                int insertedID = (int)cmd.ExecuteScalar();
                conn.Close();

                string isInserted = (insertedID >= 1).ToString();
                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Closed");
                }
                InsertLogs("pushBOModuleNotification", "END Notification Added :  " + isInserted + ", GeneratedID : " + insertedID);
                return isInserted;
            }
            catch (Exception ex)
            {
                InsertLogs("pushBOModuleNotification", "ERROR Exception message : " + ex.Message);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Updates this instance's own row in StatsGenerator_SrvDetails, and when downSrvName is
        /// given also sets that service's status to OFF in the same command. The column name is
        /// concatenated into the SQL, so callers pass a fixed column name, while the value and
        /// service names are parameters. It returns "True" when at least one row changed, "False"
        /// when none did and "error" on an exception.
        /// </summary>
        string updateService(string field, string value, string downSrvName = "")
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;

            try
            {
                InsertLogs("updateService", "START Parameters : field = " + field + ", value = " + value + ", srvName = " + srvName);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                // The default empty string selects the single-statement form. A null downSrvName
                // makes Equals throw, which is caught and reported as "error".
                if (downSrvName.Equals(""))
                {
                    string query = "update " + "StatsGenerator_SrvDetails" + " set " + field + " =@value where srv_name=@srvName";
                    cmd.CommandText = query;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                }
                else
                {
                    // Two UPDATE statements go in one batch separated by spaces. ExecuteNonQuery
                    // returns the total rows affected by both, so "True" does not prove that each
                    // row changed.
                    string query = "update " + "StatsGenerator_SrvDetails" + " set " + field + " =@value where srv_name=@srvName" +
                        "  update StatsGenerator_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    cmd.CommandText = query;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@OFF", "OFF");
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                    cmd.Parameters.AddWithValue("@downSrvName", downSrvName);
                }


                int updatedRow = cmd.ExecuteNonQuery();
                conn.Close();

                string isUpdated = (updatedRow >= 1).ToString();
                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Closed");
                }
                InsertLogs("updateService", "END Update Status : " + isUpdated);
                return isUpdated;
            }
            catch (Exception ex)
            {
                InsertLogs("updateService", "ERROR Exception message : " + ex.Message);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads every row of StatsGenerator_SrvDetails into WindowsServiceDescription objects. It
        /// returns an empty list for an empty table and null when anything throws, including a
        /// single bad row. Both date columns must be empty or exactly yyyyMMddHHmmssfff.
        /// </summary>
        List<WindowsServiceDescription> getStatsServicesDetails()
        {
            List<WindowsServiceDescription> lstServicesDetail = null;
            WindowsServiceDescription descriptionObj = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;

            try
            {
                InsertLogs("getStatsServicesDetails", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                lstServicesDetail = new List<WindowsServiceDescription>();
                string query = "select * from StatsGenerator_SrvDetails";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("getStatsServicesDetails", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        descriptionObj = new WindowsServiceDescription();
                        // A data reader returns DBNull.Value, not null, for SQL NULL, so these ==
                        // null guards never fire. A NULL id or priority reaches int.Parse as an
                        // empty string and throws, turning the whole result into null. Date
                        // columns escape this because DBNull prints as an empty string, which is
                        // mapped to DateTime.MinValue.
                        descriptionObj.id = sdr["id"] == null ? 0 : int.Parse(sdr["id"].ToString());
                        descriptionObj.srv_dateCreated = sdr["srv_dateCreated"] == null ? DateTime.MinValue : sdr["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(sdr["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        descriptionObj.srv_dateProcessed = sdr["srv_dateProcessed"] == null ? DateTime.MinValue : sdr["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(sdr["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null);
                        descriptionObj.srv_name = sdr["srv_name"] == null ? "" : sdr["srv_name"].ToString();
                        descriptionObj.srv_status = sdr["srv_status"] == null ? "" : sdr["srv_status"].ToString();
                        // This is the only column guarded with DBNull.Value, so a NULL
                        // srv_TreatedBy becomes 0 instead of failing the read.
                        descriptionObj.srv_TreatedBy = sdr["srv_TreatedBy"] == DBNull.Value ? 0 : int.Parse(sdr["srv_TreatedBy"].ToString());
                        descriptionObj.priority = sdr["priority"] == null ? 0 : int.Parse(sdr["priority"].ToString());
                        lstServicesDetail.Add(descriptionObj);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("getStatsServicesDetails", "DBConnection Closed");
                }
                InsertLogs("getStatsServicesDetails", "END Returned services : " + serializeToJSON(lstServicesDetail));
                return lstServicesDetail;
            }
            catch (Exception ex)
            {
                InsertLogs("getStatsServicesDetails", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// A status counts as running only when it is "ON" after trimming, in any letter case. A
        /// null status throws, which the caller's catch handles.
        /// </summary>
        Boolean doContinueProcess(string status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }


        /// <summary>
        /// Loads the generator configuration. Each row read replaces the previous object, so with
        /// several rows the last one returned by the query is used, and with none the result is
        /// null. Boolean columns are converted from their text form, which for a SQL bit is "True"
        /// or "False". An exception also yields null, which callers dereference inside their own
        /// try blocks.
        /// </summary>
        public StatsGenerator_Config GetStatsGeneratorConfig()
        {

            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            StatsGenerator_Config ConfigObj = null;
            try
            {
                InsertLogs("GetStatsGeneratorConfig", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select * from StatsGenerator_Config";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetStatsGeneratorConfig", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        ConfigObj = new StatsGenerator_Config();
                        ConfigObj.srv_minutesToNotifyMaintenance = sdr["srv_minutesToNotifyMaintenance"] == null ? 0 : int.Parse(sdr["srv_minutesToNotifyMaintenance"].ToString());
                        ConfigObj.srv_MsTimeDelay = sdr["srv_MsTimeDelay"] == null ? 0 : int.Parse(sdr["srv_MsTimeDelay"].ToString());
                        ConfigObj.srv_autoSwitch = sdr["srv_autoSwitch"] == null ? false : Convert.ToBoolean(sdr["srv_autoSwitch"].ToString());
                        // The Datetreated column lands in LastDatetreated, so the property name
                        // differs from the column SetDateTreated writes.
                        ConfigObj.LastDatetreated = sdr["Datetreated"] == null ? "" : sdr["Datetreated"].ToString();
                        ConfigObj.Datecreated = sdr["Datecreated"] == null ? "" : sdr["Datecreated"].ToString();
                        ConfigObj.AmbassadorReport = sdr["AmbassadorReport"] == null ? false : Convert.ToBoolean(sdr["AmbassadorReport"].ToString());
                        ConfigObj.NotificationReport = sdr["NotificationReport"] == null ? false : Convert.ToBoolean(sdr["NotificationReport"].ToString());
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetStatsGeneratorConfig", "DBConnection Closed");
                }
                InsertLogs("GetStatsGeneratorConfig", "StatsGenerator Config : " + serializeToJSON(ConfigObj));
                return ConfigObj;
            }
            catch (Exception ex)
            {
                InsertLogs("GetStatsGeneratorConfig", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Configures a KeyGenerator with no letters, the ten decimal digits as its character set,
        /// and intDigits as the key length, then returns whatever its GenerateNumeric produces.
        /// </summary>
        public string GenerateRandomNumbers(int intDigits)
        {
            KeyGenerator keys = new KeyGenerator();
            keys.KeyLetters = "";
            keys.KeyNumbers = "0123456789";
            keys.KeyChars = intDigits;
            return keys.GenerateNumeric();
        }

        #region AmbassadorNotifications
        /// <summary>
        /// Returns the whole days from a user's active DateTreated to today. For "PROFESSIONALS" it
        /// looks up the ambassador row; for "REGULAR" it looks up the client row. Any other type
        /// leaves the command text null, so execution throws and the method returns 0, the same as
        /// for no matching row or a NULL difference. With several active rows, the last one read
        /// wins.
        /// </summary>
        public long GetDiffrenceFrom(decimal UserID, string type)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            try
            {
                InsertLogs("GetDiffrenceFrom", " UserID: " + UserID + ",type: " + type);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = null;
                if (type.ToUpper() == "PROFESSIONALS")
                {
                    // The nested STUFF calls turn a 17-character yyyyMMddHHmmssfff value into the
                    // form yyyyMMdd HH:mm:ss:fff: a space after the date and colons after the
                    // hour, minute and second. After conversion to datetime, FORMAT keeps only the
                    // date, so DATEDIFF counts calendar-day boundaries up to now, not 24-hour
                    // periods.
                    query = @"SELECT DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE()) 
                            As Difference from users_Ambassadors where AmbassadorUserID=@UserID and Status='Active'";
                }
                else if (type.ToUpper() == "REGULAR")
                {
                    query = @"SELECT DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE()) 
                            As Difference from users_Ambassadors_Clients where ClientUserID=@UserID and Status='Active'";
                }
                InsertLogs("GetDiffrenceFrom", " query: " + query);
                // Parameters are added before the text is assigned. This is fine because a
                // SqlCommand keeps its parameter collection independent of CommandText.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetDiffrenceFrom", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                sdr = cmd.ExecuteReader();
                long difference = 0;
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        difference = sdr["Difference"] == DBNull.Value ? 0 : long.Parse(sdr["Difference"].ToString());
                    }
                }
                InsertLogs("GetDiffrenceFrom", " UserID: " + UserID + ",Difference: " + difference);
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetDiffrenceFrom", "DBConnection Closed");
                }
                return difference;
            }
            catch (Exception ex)
            {
                InsertLogs("GetDiffrenceFrom", "ERROR Exception message : " + ex.Message);
                return 0;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Lists every client of active type-0 ambassadors whose client cycle is 0, 1 or 2, with
        /// both parties' names and decrypted mobile numbers. It returns an empty list when nothing
        /// matches and null on any exception.
        /// </summary>
        public List<Users_Ambassadors_Clients> GetRegularChildAmbassadorUsers()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;

            List<Users_Ambassadors_Clients> lstDetail = new List<Users_Ambassadors_Clients>();
            try
            {
                InsertLogs("GetRegularChildAmbassadorUsers", "Getting Ambassador Users Child");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = null;

                // The inner join to the clients table means ambassadors with no clients produce no
                // rows. The left joins to user_master keep clients whose user row is missing.
                // CONCAT treats NULL as an empty string, so such names come back as a single space
                // rather than NULL.
                query = @"select Clients.ClientUserID,UA.AmbassadorUserID,CONCAT(UM.Fname, ' ', UM.Lname) As AmbassadorName,CONCAT(UMaster.Fname, ' ', UMaster.Lname) As ChildName,UM.MobileNo as AmbassadorMobileNO,UMaster.MobileNo as ChildMobileNO,
                            UA.Type,UA.Status,UA.DateAdded,UA.DateTreated,Clients.cycle
                            from Users_Ambassadors UA
                            left join user_master UM on UM.UserID =UA.AmbassadorUserID
                            join Users_Ambassadors_Clients Clients on Clients.AmbassadorUserID =UA.AmbassadorUserID
                            left join user_master UMaster on UMaster.UserID =Clients.ClientUserID
                            where UA.Type=0 and UA.Status='Active' and Clients.cycle in (0,1,2)";
                cmd.CommandText = query;
                InsertLogs("GetRegularChildAmbassadorUsers", "GetAmbassador Child Users query: " + query);
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetRegularChildAmbassadorUsers", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        Users_Ambassadors_Clients DetailObj = new Users_Ambassadors_Clients();
                        // As in the other readers, DBNull is not caught by == null. A NULL numeric
                        // column makes Convert.ToDecimal or Convert.ToInt32 receive an empty
                        // string and throw, which returns null for the whole list.
                        DetailObj.ClientUserID = sdr["ClientUserID"] == null ? 0 : Convert.ToDecimal(sdr["ClientUserID"].ToString());
                        DetailObj.AmbassadorUserID = sdr["AmbassadorUserID"] == null ? 0 : Convert.ToDecimal(sdr["AmbassadorUserID"].ToString());
                        DetailObj.AmbassadorName = sdr["AmbassadorName"] == null ? "" : sdr["AmbassadorName"].ToString();
                        DetailObj.ChildName = sdr["ChildName"] == null ? "" : sdr["ChildName"].ToString();
                        // Mobile numbers are stored encrypted and decrypted with the
                        // MobileNumberKey setting. A NULL column reaches decryption as an empty
                        // string.
                        DetailObj.AmbassadorMobileNO = sdr["AmbassadorMobileNO"] == null ? "" : EncDec.AesDecryptString(sdr["AmbassadorMobileNO"].ToString(), ConfigurationManager.AppSettings["MobileNumberKey"]);
                        DetailObj.ChildMobileNO = sdr["ChildMobileNO"] == null ? "" : EncDec.AesDecryptString(sdr["ChildMobileNO"].ToString(), ConfigurationManager.AppSettings["MobileNumberKey"]);
                        DetailObj.Status = sdr["Status"] == null ? "" : sdr["Status"].ToString();
                        DetailObj.DateAdded = sdr["DateAdded"] == null ? "" : sdr["DateAdded"].ToString();
                        DetailObj.DateTreated = sdr["DateTreated"] == null ? "" : sdr["DateTreated"].ToString();
                        DetailObj.cycle = sdr["cycle"] == null ? 0 : Convert.ToInt32(sdr["cycle"].ToString());
                        lstDetail.Add(DetailObj);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetRegularChildAmbassadorUsers", "DBConnection Closed");
                }
                InsertLogs("GetRegularChildAmbassadorUsers", "ClientsList  : " + serializeToJSON(lstDetail));
                return lstDetail;

            }
            catch (Exception ex)
            {
                InsertLogs("GetRegularChildAmbassadorUsers", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Returns active ambassadors whose Type is in the given list, with their program
        /// thresholds. Each type value becomes its own parameter. An empty list yields the SQL "in
        /// ()", which fails, so the method returns null; callers then throw on the null inside
        /// their own try blocks.
        /// </summary>
        public List<Users_Ambassadors> GetAmbassadorByType(List<int> type)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;

            List<Users_Ambassadors> lstDetail = new List<Users_Ambassadors>();
            try
            {
                InsertLogs("GetAmbassadorByType", "Getting  Ambassador Users type " + serializeToJSON(type));
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = null;
                string tyList = "(";
                int typeIndex = 0;
                // Builds one placeholder per value. For [0, 1] the loop produces "(@type0,@type1,"
                // with matching parameters @type0 = 0 and @type1 = 1.
                foreach (int i in type)
                {
                    tyList += "@type" + typeIndex + ",";
                    cmd.Parameters.AddWithValue("@type" + typeIndex, i);
                    typeIndex++;
                }
                if (tyList != null && tyList != "")
                {
                    // Removes the trailing comma so the closing parenthesis completes a valid
                    // list. tyList always starts with "(", so the null and empty checks always
                    // pass.
                    if (tyList[tyList.Length - 1] == ',')
                    {
                        tyList = tyList.Remove(tyList.Length - 1);
                    }
                }

                tyList += ")";
                query = @"select UA.AmbassadorUserID,CONCAT(UM.Fname, ' ', UM.Lname) As AmbassadorName,UM.MobileNo as AmbassadorMobileNO,Ua.Professional_MinimumAmount,Ua.Professional_MinimumUsers,Ua.Regular_SpecificActions,
                        UA.Type,UA.Status,UA.DateAdded,UA.DateTreated,ua.cycle
                        from Users_Ambassadors UA
                        left join user_master UM on UM.UserID =UA.AmbassadorUserID                       
                        where UA.Type in " + tyList + " and UA.Status='Active' ";
                cmd.CommandText = query;
                InsertLogs("GetAmbassadorByType", "GetAmbassador  Users query: " + query);
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorByType", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        Users_Ambassadors DetailObj = new Users_Ambassadors();
                        DetailObj.AmbassadorUserID = sdr["AmbassadorUserID"] == null ? 0 : Convert.ToDecimal(sdr["AmbassadorUserID"].ToString());
                        DetailObj.AmbassadorName = sdr["AmbassadorName"] == null ? "" : sdr["AmbassadorName"].ToString();
                        DetailObj.AmbassadorMobileNO = sdr["AmbassadorMobileNO"] == null ? "" : EncDec.AesDecryptString(sdr["AmbassadorMobileNO"].ToString(), ConfigurationManager.AppSettings["MobileNumberKey"]);
                        DetailObj.Status = sdr["Status"] == null ? "" : sdr["Status"].ToString();
                        DetailObj.DateAdded = sdr["DateAdded"] == null ? "" : sdr["DateAdded"].ToString();
                        DetailObj.DateTreated = sdr["DateTreated"] == null ? "" : sdr["DateTreated"].ToString();
                        DetailObj.cycle = sdr["cycle"] == null ? 0 : Convert.ToInt32(sdr["cycle"].ToString());
                        // NULL threshold columns reach Convert as empty strings and throw, failing
                        // the whole list rather than defaulting to 0.
                        DetailObj.Regular_SpecificActions = sdr["Regular_SpecificActions"] == null ? 0 : Convert.ToInt32(sdr["Regular_SpecificActions"].ToString());
                        DetailObj.Professional_MinimumAmount = sdr["Professional_MinimumAmount"] == null ? 0 : Convert.ToDecimal(sdr["Professional_MinimumAmount"].ToString());
                        DetailObj.Professional_MinimumUsers = sdr["Professional_MinimumUsers"] == null ? 0 : Convert.ToInt32(sdr["Professional_MinimumUsers"].ToString());
                        lstDetail.Add(DetailObj);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorByType", "DBConnection Closed");
                }
                InsertLogs("GetAmbassadorByType", "ClientsList  : " + serializeToJSON(lstDetail));
                return lstDetail;

            }
            catch (Exception ex)
            {
                InsertLogs("GetAmbassadorByType", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Runs the GetAnnualReport stored procedure for the previous calendar month, with every
        /// count and amount switch set to true, and returns its first result set as a DataTable.
        /// Null means an exception occurred. ExportAnnualReporttoExcel turns this table into CSV
        /// using its own column names.
        /// </summary>
        public DataTable GetAnnualReport()
        {
            try
            {
                InsertLogs("GetAnnualReport", "GetAnnualReport ");
                DataTable dt = new DataTable();

                DateTime today = DateTime.Today;
                // Dates are computed from the first of the current month. Going back one month
                // gives the start; going back one day gives the end. A run on any day of a month
                // therefore reports the whole previous month, and a January run reports December
                // of the prior year.
                DateTime firstDayThisMonth = new DateTime(today.Year, today.Month, 1);
                string FirstDayTimeLess = firstDayThisMonth.AddMonths(-1).ToString("yyyy-MM-dd");
                // Both bounds are date-only strings in yyyy-MM-dd form, so the end day is named
                // rather than given as a moment in time.
                string LastDayTimeLess = firstDayThisMonth.AddDays(-1).ToString("yyyy-MM-dd");

                SqlConnection sqlConnInternal = new SqlConnection(connection);
                SqlCommand thisCommand = new SqlCommand();
                thisCommand.CommandText = "GetAnnualReport";
                thisCommand.CommandType = CommandType.StoredProcedure;
                thisCommand.Parameters.AddWithValue("@StartDate", FirstDayTimeLess);
                thisCommand.Parameters.AddWithValue("@EndDate", LastDayTimeLess);
                InsertLogs("GetAnnualReport", "GetAnnualReport DateFrom: " + FirstDayTimeLess + ",DateTo: " + LastDayTimeLess);
                thisCommand.Parameters.AddWithValue("@NbrOfL1UsersEnrolled", true);
                thisCommand.Parameters.AddWithValue("@NbrOfL2UsersEnrolled", true);
                thisCommand.Parameters.AddWithValue("@NbrOfMerchantsEnrolled", true);
                thisCommand.Parameters.AddWithValue("@NbrOfInwardPayments", true);
                thisCommand.Parameters.AddWithValue("@NbrOfExternalStandingOrders", true);
                thisCommand.Parameters.AddWithValue("@NbrOfInternalStandingOrders", true);
                thisCommand.Parameters.AddWithValue("@NbrOfPeer2Exit", true);
                thisCommand.Parameters.AddWithValue("@NbrOfPeer2Peer", true);
                thisCommand.Parameters.AddWithValue("@NbrOfOutwardPayments", true);
                thisCommand.Parameters.AddWithValue("@NbrOfInvitations", true);
                thisCommand.Parameters.AddWithValue("@NbrOfMerchantOnline", true);
                thisCommand.Parameters.AddWithValue("@NbrOfMerchantRemote", true);
                thisCommand.Parameters.AddWithValue("@NbrOfMerchantPOS", true);
                thisCommand.Parameters.AddWithValue("@NbrOfUtilities", true);
                thisCommand.Parameters.AddWithValue("@NbrOfExit2Merchant", true);
                thisCommand.Parameters.AddWithValue("@NbrOfPeer2Merchant", true);

                thisCommand.Parameters.AddWithValue("@AmountOfInwardPayments", true);
                thisCommand.Parameters.AddWithValue("@AmountOfExternalStandingOrders", true);
                thisCommand.Parameters.AddWithValue("@AmountOfInternalStandingOrders", true);
                thisCommand.Parameters.AddWithValue("@AmountOfPeer2Exit", true);
                thisCommand.Parameters.AddWithValue("@AmountOfPeer2Peer", true);
                thisCommand.Parameters.AddWithValue("@AmountOfOutwardPayments", true);
                thisCommand.Parameters.AddWithValue("@AmountOfInvitations", true);
                thisCommand.Parameters.AddWithValue("@AmountOfMerchantOnline", true);
                thisCommand.Parameters.AddWithValue("@AmountOfMerchantRemote", true);
                thisCommand.Parameters.AddWithValue("@AmountOfMerchantPOS", true);
                thisCommand.Parameters.AddWithValue("@AmountOfUtilities", true);
                thisCommand.Parameters.AddWithValue("@AmountOfExit2Merchant", true);
                thisCommand.Parameters.AddWithValue("@AmountOfPeer2Merchant", true);

                thisCommand.Connection = sqlConnInternal;
                // The connection is opened before Fill. The using block disposes it when filling
                // ends; if Open itself throws, the outer catch returns null before the using is
                // reached.
                sqlConnInternal.Open();
                using (sqlConnInternal)
                using (SqlDataAdapter sda = new SqlDataAdapter(thisCommand))
                {
                    thisCommand.CommandType = CommandType.StoredProcedure;
                    sda.Fill(dt);
                }
                InsertLogs("GetAnnualReport", "GetAnnualReport table: " + serializeToJSON(dt));
                return dt;
            }
            catch (Exception ex)
            {
                InsertLogs("GetAnnualReport", "ERROR Exception message : " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Builds one row per regular client: how many days have passed since the client was
        /// treated, the distinct action types in that span, and whether a top-up is among them. The
        /// eleven columns and their types are the layout ExportAmbassadortoExcel reads by index
        /// (eight strings, a bool, a string, an int). A null client list, a null action list or a
        /// null config throws and the whole result is null.
        /// </summary>
        public DataTable RegularChildAmbassadorUsers(AmbassadorProgram_Config config)
        {
            try
            {
                InsertLogs("RegularAmbassadorUsers", "Get Regular Child AmbassadorUsers");
                DataTable dt = new DataTable();
                dt.Columns.Add("AmbassadorUserID", typeof(string));
                dt.Columns.Add("AmbassadorName", typeof(string));
                dt.Columns.Add("AmbassadorMobileNO", typeof(string));
                dt.Columns.Add("ClientUserID", typeof(string));
                dt.Columns.Add("ChildName", typeof(string));
                dt.Columns.Add("ChildMobileNO", typeof(string));
                dt.Columns.Add("Type", typeof(string));
                dt.Columns.Add("cycle", typeof(string));
                dt.Columns.Add("TopUps", typeof(bool));
                dt.Columns.Add("Actions", typeof(string));
                dt.Columns.Add("Day", typeof(int));

                List<Users_Ambassadors_Clients> lst = GetRegularChildAmbassadorUsers();

                if (lst.Count() != 0)
                {
                    // Distinct keeps ambassadors in the order they first appear, so the output
                    // groups each ambassador's clients together even if the query interleaved
                    // them.
                    List<decimal> lstAmbassador = lst.Select(o => o.AmbassadorUserID).Distinct().ToList();
                    foreach (decimal AmbassadorUserID in lstAmbassador)
                    {
                        List<Users_Ambassadors_Clients> lstChilds = lst.Where(o => o.AmbassadorUserID == AmbassadorUserID).ToList();
                        foreach (Users_Ambassadors_Clients child in lstChilds)
                        {
                            List<AmbassadorActionsByDay> ListofActions = new List<AmbassadorActionsByDay>();
                            long NumberofDays = 0;
                            NumberofDays = GetDiffrenceFrom(child.ClientUserID, "REGULAR");
                            long Remainingdays = config.Regular_DemoDuration - NumberofDays;
                            // Actions are fetched for the same day count, and
                            // GetAmbassadorChildActions keeps only those whose Weekof lies between
                            // 1 and that count.
                            ListofActions = GetAmbassadorChildActions(child.ClientUserID, NumberofDays);
                            List<string> lstdescriptions = ListofActions.Select(m => m.Description).Distinct().ToList();
                            string actions = "";
                            bool TopUp = false;
                            // Descriptions are already distinct. "TOPUPS" in any letter case only
                            // sets the TopUps flag, and every other description is joined with
                            // '/'. For example, TopUps, A and B give TopUp = true and actions
                            // "A/B".
                            foreach (string description in lstdescriptions)
                            {
                                if (description.ToUpper() == "TOPUPS")
                                {
                                    TopUp = true;
                                }
                                else
                                {
                                    actions = actions + description + "/";
                                }
                            }
                            // Removes the trailing slash left by the loop. When only top-ups or
                            // nothing were found, actions stays empty.
                            if (actions != null && actions != "")
                            {
                                if (actions[actions.Length - 1] == '/')
                                {
                                    actions = actions.Remove(actions.Length - 1);
                                }
                            }
                            // Cycles 0, 1 and 2 get text labels; any other value gives an empty
                            // label, although the query only returns those three.
                            string cycle = child.cycle == 0 ? "Demo cycle" : child.cycle == 1 ? "First cycle" : child.cycle == 2 ? "Second cycle" : "";
                            dt.Rows.Add(child.AmbassadorUserID, child.AmbassadorName, child.AmbassadorMobileNO, child.ClientUserID, child.ChildName, child.ChildMobileNO,
                            "Regular", cycle, TopUp, actions, NumberofDays);
                        }
                    }
                }

                return dt;

            }
            catch (Exception ex)
            {
                InsertLogs("RegularAmbassador Child", "ERROR Exception message : " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds one row per active type-2 ambassador, labelled "Professional", with its day count
        /// and the number of distinct AdditionalInfo values among actions returned for its minimum
        /// amount. Column order matches the second section of ExportAmbassadortoExcel. A null
        /// ambassador list or action list throws and the result is null.
        /// </summary>
        public DataTable ProfessionalAmbassadorUsers(AmbassadorProgram_Config config)
        {
            try
            {
                InsertLogs("ProfessionalAmbassadorUsers", "Get  Professional AmbassadorUsers");
                DataTable dt = new DataTable();
                dt.Columns.Add("AmbassadorUserID", typeof(string));
                dt.Columns.Add("AmbassadorName", typeof(string));
                dt.Columns.Add("AmbassadorMobileNO", typeof(string));
                dt.Columns.Add("Type", typeof(string));
                dt.Columns.Add("cycle", typeof(string));
                dt.Columns.Add("Unique Actions", typeof(string));
                dt.Columns.Add("Minimum Amount", typeof(string));
                dt.Columns.Add("Minimum Actions", typeof(string));
                dt.Columns.Add("Day", typeof(int));

                List<int> type = new List<int>();
                type.Add(2);
                List<Users_Ambassadors> lstAmbassador = GetAmbassadorByType(type);
                foreach (Users_Ambassadors Ambassador in lstAmbassador)
                {
                    List<AmbassadorActionsByDay> ListofActions = new List<AmbassadorActionsByDay>();
                    long NumberofDays = 0;
                    NumberofDays = GetDiffrenceFrom(Ambassador.AmbassadorUserID, "PROFESSIONALS");
                    ListofActions = GetProfessionalAmbassadorActions(Ambassador.AmbassadorUserID, Ambassador.Professional_MinimumAmount);

                    // Counts distinct AdditionalInfo values only, so several actions that share
                    // one value count once. For example, values X, X, Y give 2.
                    int UniqueActions = ListofActions.Select(o => o.AdditionalInfo).Distinct().Count();
                    dt.Rows.Add(Ambassador.AmbassadorUserID, Ambassador.AmbassadorName, Ambassador.AmbassadorMobileNO,
                    "Professional", Ambassador.cycle, UniqueActions, Ambassador.Professional_MinimumAmount, Ambassador.Professional_MinimumUsers, NumberofDays);
                }
                return dt;

            }
            catch (Exception ex)
            {
                InsertLogs("ProfessionalAmbassadorUsers", "ERROR Exception message : " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds one summary row per active type-0 or type-1 ambassador, labelled "Basic". The row
        /// carries the active child count, the number of distinct (AdditionalInfo, Description)
        /// pairs and the configured specific-action target, packed into one Actions text. Column
        /// order matches the third section of ExportAmbassadortoExcel.
        /// </summary>
        public DataTable RegularAmbassadorUsers(AmbassadorProgram_Config config)
        {
            try
            {
                InsertLogs("RegularAmbassadorUsers", "Get Regular Child AmbassadorUsers");
                DataTable dt = new DataTable();
                dt.Columns.Add("AmbassadorUserID", typeof(string));
                dt.Columns.Add("AmbassadorName", typeof(string));
                dt.Columns.Add("AmbassadorMobileNO", typeof(string));
                dt.Columns.Add("Type", typeof(string));
                dt.Columns.Add("cycle", typeof(string));
                dt.Columns.Add("Actions", typeof(string));

                List<int> type = new List<int>();
                type.Add(0);
                type.Add(1);
                List<Users_Ambassadors> lstAmbassador = GetAmbassadorByType(type);
                InsertLogs("RegularAmbassadorUsers", "AmbassadorUserList: " + serializeToJSON(lstAmbassador));
                if (lstAmbassador.Count() != 0)
                {
                    foreach (Users_Ambassadors Ambassador in lstAmbassador)
                    {
                        List<AmbassadorActionsByDay> ListofActions = new List<AmbassadorActionsByDay>();
                        ListofActions = GetRegularAmbassadorActions(Ambassador.AmbassadorUserID);
                        // Only when at least one MERCHANTEXTERNAL action exists are those actions
                        // rewritten from transaction ids to branch values. Several transactions at
                        // the same branch then collapse into one distinct pair.
                        if (ListofActions.Where(o => o.Description.ToUpper() == "MERCHANTEXTERNAL").Count() > 0)
                        {
                            ListofActions = GetWallettoExternal(ListofActions);
                        }
                        // Uniqueness is over the pair, so the same AdditionalInfo under two
                        // descriptions counts twice. For example, (X, A), (X, A) and (X, B) give
                        // 2.
                        int Genuine = ListofActions.Select(m=>new { m.AdditionalInfo,m.Description}).Distinct().Count();
                        int Childcount = GetActiveChild(Ambassador.AmbassadorUserID);
                        // Produces text such as "ChildCount: 3-Genuine: 5-Specific: 2", kept in
                        // one column so the CSV row stays six fields wide.
                        string Actions = "ChildCount: " + Childcount + "-Genuine: " + Genuine + "-Specific: " + Ambassador.Regular_SpecificActions;
                        dt.Rows.Add(Ambassador.AmbassadorUserID, Ambassador.AmbassadorName, Ambassador.AmbassadorMobileNO,
                        "Basic", Ambassador.cycle, Actions);
                    }
                }
                return dt;

            }
            catch (Exception ex)
            {
                InsertLogs("RegularAmbassador Child", "ERROR Exception message : " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Counts an ambassador's active clients in cycle 1 whose DateTreated is not earlier than
        /// the ambassador's own DateTreated. The comparison uses the stored values as the database
        /// compares them. It returns 0 on any error.
        /// </summary>
        public int GetActiveChild(decimal AmbassadorUserID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            try
            {
                InsertLogs("GetActiveChild", "AmbassadorUserID: " + AmbassadorUserID);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                int Count = 0;
                string query = null;
                // The subquery must return a single value. If the ambassador has several rows in
                // Users_Ambassadors, the statement fails and the method returns 0. COUNT(*) always
                // yields exactly one row, so the read loop runs once.
                query = @"select Count(*) as ChildCount from Users_Ambassadors_Clients 
                            where  AmbassadorUserID=@AmbassadorUserID  and Status='Active' and cycle=1 and  DateTreated>=(select DateTreated from Users_Ambassadors where  AmbassadorUserID=@AmbassadorUserID );";
                cmd.CommandText = query;
                cmd.Parameters.AddWithValue("@AmbassadorUserID", AmbassadorUserID);
                InsertLogs("GetActiveChild", "Get Active Child query: " + query);
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetActiveChild", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        Count= sdr["ChildCount"] == null ? 0 : Convert.ToInt32(sdr["ChildCount"].ToString());
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetActiveChild", "DBConnection Closed");
                }
                InsertLogs("GetActiveChild", "ChildCount  : " + Count);
                return Count;

            }
            catch (Exception ex)
            {
                InsertLogs("GetActiveChild", "ERROR Exception message : " + ex.Message);
                return 0;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each MERCHANTEXTERNAL action's AdditionalInfo, which holds a transaction id,
        /// with a branch value taken from that transaction's stored JSON. The field used comes from
        /// the receiving merchant's customization. Other actions pass through unchanged. A
        /// MERCHANTEXTERNAL action with no matching transaction, no customized merchant, or neither
        /// key is left out of the result.
        /// </summary>
        public List<AmbassadorActionsByDay> GetWallettoExternal(List<AmbassadorActionsByDay> ListofActions)
        {
            try
            {
                InsertLogs("GetWallettoExternal", "ListofActions : " + serializeToJSON(ListofActions));
                var ListofTransimIds = ListofActions.Where(o => o.Description.ToUpper() == "MERCHANTEXTERNAL").Select(o => o.AdditionalInfo).ToList();
                InsertLogs("GetWallettoExternal", "TransimIdlist : " + serializeToJSON(ListofTransimIds));
                string TransimId = null;
                // Builds a comma-separated id list. TransimId starts as null, and concatenating
                // null with a string gives the string, so ids 11 and 12 produce "11,12," before
                // the trailing comma is removed.
                foreach (string str in ListofTransimIds)
                {
                    TransimId = TransimId + str + ",";
                }
                if (TransimId != null && TransimId != "")
                {
                    if (TransimId[TransimId.Length - 1] == ',')
                    {
                        TransimId = TransimId.Remove(TransimId.Length - 1);
                    }
                }

                List<AmbassadorActionsByDay> newlist = new List<AmbassadorActionsByDay>();
                List<TransactionsAdditionalInfo> lstTransactionsInfo = getTransactionsAdditionalInfo(TransimId);
                foreach (var action in ListofActions)
                {
                    if (action.Description.ToUpper() == "MERCHANTEXTERNAL")
                    {
                        // Each action's text must parse as Int64. A non-numeric value throws, and
                        // the catch returns the input list.
                        TransactionsAdditionalInfo info = lstTransactionsInfo.Where(o => o.TranSimID == Int64.Parse(action.AdditionalInfo)).FirstOrDefault();
                        InsertLogs("GetWallettoExternal", "info : " + serializeToJSON(info));
                        if (info != null)
                        {
                            // The merchant customization table is re-read from the database for
                            // every matching action. A null result makes the Where call throw, and
                            // the catch returns the input list.
                            List<CustomizedMerchant> lstCustomizedMerchants = getCustomizedMerchants();
                            CustomizedMerchant customizedMerchant = lstCustomizedMerchants.Where(o => o.MerchantID == info.ReceiverID).FirstOrDefault();
                            if (customizedMerchant != null && customizedMerchant.AmbassadorCustomizations != null)
                            {
                                // "Branch" takes precedence over "BranchCode" when a merchant has
                                // both. Each key's value names the field to read from the
                                // transaction JSON.
                                if (customizedMerchant.AmbassadorCustomizations.Keys.Contains("Branch"))
                                {
                                    // The stored info is wrapped as the value of "fields", so a
                                    // JSON object becomes addressable by property name through the
                                    // dynamic result. For example, with a customization value "br"
                                    // and info {"br":"North"}, the action's AdditionalInfo becomes
                                    // "North".
                                    dynamic additionalInfoData = Json.Decode("{\"fields\":" + info.AdditionalInfo + "}");
                                    string branchField = customizedMerchant.AmbassadorCustomizations["Branch"];
                                    string customizedBranch = additionalInfoData.fields[branchField];
                                    InsertLogs("GetWallettoExternal", "customizedBranch : " + customizedBranch);
                                    // This rewrites the shared action object in place. If a later
                                    // action throws, the catch returns the original list, whose
                                    // earlier elements already carry branch values.
                                    action.AdditionalInfo = customizedBranch;
                                    newlist.Add(action);
                                }
                                else if (customizedMerchant.AmbassadorCustomizations.Keys.Contains("BranchCode"))
                                {
                                    dynamic additionalInfoData = Json.Decode("{\"fields\":" + info.AdditionalInfo + "}");
                                    string branchCodeField = customizedMerchant.AmbassadorCustomizations["BranchCode"];
                                    string customizedBranchCode = additionalInfoData.fields[branchCodeField];
                                    InsertLogs("GetWallettoExternal", "customizedBranchCode : " + customizedBranchCode);
                                    action.AdditionalInfo = customizedBranchCode;
                                    newlist.Add(action);
                                    InsertLogs("GetWallettoExternal", "action : " + serializeToJSON(action));
                                }
                            }
                        }
                    }
                    else
                    {
                        newlist.Add(action);
                    }
                }
                InsertLogs("GetWallettoExternal", "ListofActions : " + serializeToJSON(newlist));
                InsertLogs("GetWallettoExternal", "ListofActions : " + newlist.Count());
                InsertLogs("GetWallettoExternal", "ListofActions : " + serializeToJSON(ListofActions));
                InsertLogs("GetWallettoExternal", "ListofActions : " + ListofActions.Count());
                return newlist;
            }
            catch (Exception ex)
            {
                InsertLogs("GetWallettoExternal", "ERROR Exception message : " + ex.Message);
                return ListofActions;
            }
        }

        /// <summary>
        /// Reads every merchant customization row, mapping NULL columns explicitly to 0, "" or a
        /// null dictionary. The customization column is parsed from JSON into a string-to-string
        /// dictionary. It returns null on any exception, including malformed JSON.
        /// </summary>
        public List<CustomizedMerchant> getCustomizedMerchants()
        {
            List<CustomizedMerchant> lstCustomizedMerchants = null;
            CustomizedMerchant merchantObj = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            try
            {
                cmd = new SqlCommand();
                conn = new SqlConnection(connection);
                lstCustomizedMerchants = new List<CustomizedMerchant>();
                InsertLogs("getCustomizedMerchants", "getCustomizedMerchants");
                string query = "select * from Merchant_Customizations ";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                conn.Open();
                cmd.CommandText = query;
                cmd.Parameters.Clear();
                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        merchantObj = new CustomizedMerchant();
                        merchantObj.MerchantID = sdr["MerchantID"] == DBNull.Value ? 0 : int.Parse(sdr["MerchantID"].ToString());
                        merchantObj.ObjectFormat = sdr["ObjectFormat"] == DBNull.Value ? "" : sdr["ObjectFormat"].ToString();
                        merchantObj.AmbassadorCustomizations = sdr["AmbassadorCustomizations"] == DBNull.Value ? null : deserializeJSON<Dictionary<string, string>>(sdr["AmbassadorCustomizations"].ToString());
                        lstCustomizedMerchants.Add(merchantObj);
                    }
                }
                conn.Close();
                InsertLogs("getCustomizedMerchants", "getCustomizedMerchants: " + serializeToJSON(lstCustomizedMerchants));
                return lstCustomizedMerchants;
            }
            catch (Exception ex)
            {
                InsertLogs("getCustomizedMerchants", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        public List<TransactionsAdditionalInfo> getTransactionsAdditionalInfo(string TransimID)
        {
            InsertLogs("getTransactionsAdditionalInfo", "TransimID : " + TransimID);
            List<TransactionsAdditionalInfo> lstTransactionsInfo = new List<TransactionsAdditionalInfo>();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            try
            {
                cmd = new SqlCommand();
                string[] transimIds = TransimID.Split(',');
                List<string> idParameters = new List<string>();
                for (int index = 0; index < transimIds.Length; index++)
                {
                    idParameters.Add("@TransimID" + index);
                    cmd.Parameters.AddWithValue("@TransimID" + index, transimIds[index]);
                }
                string query = "select T.TranSimID,T.AdditionalInfo,tr.ReceiverID from Transactions_AdditionalInfo As T join Transactions as tr on tr.TranSimID =t.TranSimID where T.TransimID in (" + string.Join(",", idParameters) + ");";
                conn = new SqlConnection(connection);
                InsertLogs("getTransactionsAdditionalInfo", "query : " + query);
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                conn.Open();
                cmd.CommandText = query;
                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        TransactionsAdditionalInfo infoObj = new TransactionsAdditionalInfo();
                        infoObj.TranSimID = sdr["TranSimID"] == DBNull.Value ? 0 : long.Parse(sdr["TranSimID"].ToString());
                        infoObj.AdditionalInfo = sdr["AdditionalInfo"] == DBNull.Value ? "" : sdr["AdditionalInfo"].ToString();
                        infoObj.ReceiverID = sdr["ReceiverID"] == DBNull.Value ? 0 : int.Parse(sdr["ReceiverID"].ToString());
                        lstTransactionsInfo.Add(infoObj);
                    }
                }
                InsertLogs("getTransactionsAdditionalInfo", "TransactionsInfoList : " + serializeToJSON(lstTransactionsInfo));
                conn.Close();
                return lstTransactionsInfo;
            }
            catch (Exception ex)
            {
                InsertErrorLogs("Error Log", ex);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs GetRegularAmbassadorActionList for one ambassador with a day count and details flag
        /// of 0, returning every row as an action. CommandTimeout is in seconds, allowing the
        /// procedure up to 1000 seconds. On failure the inner exception, when present, is logged
        /// instead of the wrapper, and null is returned.
        /// </summary>
        public List<AmbassadorActionsByDay> GetRegularAmbassadorActions(decimal UserID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            try
            {
                InsertLogs("GetRegularAmbassadorActions", "UserID: " + UserID);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                cmd.CommandText = "GetRegularAmbassadorActionList";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Numberofdays", 0);
                cmd.Parameters.AddWithValue("@Details", 0);
                cmd.Connection = conn;
                cmd.CommandTimeout = 1000;
                conn.Open();
                List<AmbassadorActionsByDay> lstActions = new List<AmbassadorActionsByDay>();
                sdr = cmd.ExecuteReader();
                while (sdr.Read())
                {
                    AmbassadorActionsByDay actionObj = new AmbassadorActionsByDay();
                    actionObj.AdditionalInfo = sdr["AdditionalInfo"] == DBNull.Value ? "" : sdr["AdditionalInfo"].ToString();
                    actionObj.UserID = sdr["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(sdr["UserID"].ToString());
                    actionObj.Description = sdr["Description"] == DBNull.Value ? "" : sdr["Description"].ToString();
                    actionObj.Weekof = sdr["Weekof"] == DBNull.Value ? 0 : int.Parse(sdr["Weekof"].ToString());
                    lstActions.Add(actionObj);
                }
                InsertLogs("GetRegularAmbassadorActions", "CurrentRegularActionslst: " + serializeToJSON(lstActions));
                return lstActions;
            }
            catch (Exception ex)
            {
                InsertErrorLogs("GetRegularAmbassadorActions", ex.InnerException ?? ex);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs GetChildAmbassadorActionList for a client and keeps only actions whose Weekof is
        /// from 1 up to NumberofDays. With NumberofDays = 10, Weekof 0 and 12 are dropped and 3 is
        /// kept. A negative day count keeps nothing.
        /// </summary>
        public List<AmbassadorActionsByDay> GetAmbassadorChildActions(decimal UserID, long NumberofDays)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            try
            {
                InsertLogs("GetAmbassadorChildActions", "UserID: " + UserID + ",NumberofDays:" + NumberofDays);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                cmd.CommandText = "GetChildAmbassadorActionList";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Numberofdays", NumberofDays);
                cmd.Parameters.AddWithValue("@Details", 0);
                cmd.Connection = conn;
                cmd.CommandTimeout = 1000;
                conn.Open();
                List<AmbassadorActionsByDay> lstActions = new List<AmbassadorActionsByDay>();
                sdr = cmd.ExecuteReader();
                while (sdr.Read())
                {
                    AmbassadorActionsByDay actionObj = new AmbassadorActionsByDay();
                    actionObj.AdditionalInfo = sdr["AdditionalInfo"] == DBNull.Value ? "" : sdr["AdditionalInfo"].ToString();
                    actionObj.UserID = sdr["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(sdr["UserID"].ToString());
                    actionObj.Description = sdr["Description"] == DBNull.Value ? "" : sdr["Description"].ToString();
                    actionObj.Weekof = sdr["Weekof"] == DBNull.Value ? 0 : int.Parse(sdr["Weekof"].ToString());
                    if (actionObj.Weekof > 0 && !(actionObj.Weekof > NumberofDays))
                    {
                        lstActions.Add(actionObj);
                    }
                }
                InsertLogs("GetAmbassadorChildActions", "CurrentAmbassadorChildslst: " + serializeToJSON(lstActions));
                return lstActions;
            }
            catch (Exception ex)
            {
                InsertErrorLogs("GetAmbassadorChildActions", ex.InnerException ?? ex);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs GetProfessionalsAmbassadorActionList for an ambassador and minimum amount,
        /// returning all rows unfiltered, or null on failure.
        /// </summary>
        public List<AmbassadorActionsByDay> GetProfessionalAmbassadorActions(decimal UserID, decimal MinimumAmount)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            try
            {
                InsertLogs("GetProfessionalAmbassadorActions", "UserID: " + UserID + ",MinimumAmount:" + MinimumAmount);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                cmd.CommandText = "GetProfessionalsAmbassadorActionList";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Amount ", MinimumAmount);
                cmd.Parameters.AddWithValue("@Details", 0);
                cmd.Connection = conn;
                cmd.CommandTimeout = 1000;
                conn.Open();
                List<AmbassadorActionsByDay> lstActions = new List<AmbassadorActionsByDay>();
                sdr = cmd.ExecuteReader();
                while (sdr.Read())
                {
                    AmbassadorActionsByDay actionObj = new AmbassadorActionsByDay();
                    actionObj.AdditionalInfo = sdr["AdditionalInfo"] == DBNull.Value ? "" : sdr["AdditionalInfo"].ToString();
                    actionObj.UserID = sdr["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(sdr["UserID"].ToString());
                    actionObj.Description = sdr["Description"] == DBNull.Value ? "" : sdr["Description"].ToString();
                    actionObj.Weekof = sdr["Weekof"] == DBNull.Value ? 0 : int.Parse(sdr["Weekof"].ToString());
                    lstActions.Add(actionObj);
                }
                InsertLogs("GetProfessionalAmbassadorActions", "CurrentProActionslst: " + serializeToJSON(lstActions));
                return lstActions;
            }
            catch (Exception ex)
            {
                InsertErrorLogs("GetProfessionalAmbassadorActions", ex.InnerException ?? ex);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the ambassador program settings; as with the other config readers, the last row
        /// read wins and no rows gives null. The ambassador report builders dereference the result
        /// inside their own try blocks, so a null config yields null tables.
        /// </summary>
        public AmbassadorProgram_Config GetAmbassadorProgramConfig()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            AmbassadorProgram_Config ConfigObj = null;
            try
            {
                InsertLogs("GetAmbassadorProgramConfig", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select * from AmbassadorProgram_Config ";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorConfig", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        ConfigObj = new AmbassadorProgram_Config();
                        // Like the other readers, NULL columns are not caught by == null and reach
                        // int.Parse, Convert.ToDecimal or Convert.ToBoolean as empty strings.
                        // These throw, and the whole config becomes null.
                        ConfigObj.srv_minutesToNotifyMaintenance = sdr["srv_minutesToNotifyMaintenance"] == null ? 0 : int.Parse(sdr["srv_minutesToNotifyMaintenance"].ToString());
                        ConfigObj.srv_MsTimeDelay = sdr["srv_MsTimeDelay"] == null ? 0 : int.Parse(sdr["srv_MsTimeDelay"].ToString());
                        ConfigObj.srv_autoSwitch = sdr["srv_autoSwitch"] == null ? false : Convert.ToBoolean(sdr["srv_autoSwitch"].ToString());
                        ConfigObj.Regular_Amountdemocycle = sdr["Regular_Amountdemocycle"] == null ? 0 : Convert.ToDecimal(sdr["Regular_Amountdemocycle"].ToString());
                        ConfigObj.Regular_Amountfisrtcycle = sdr["Regular_Amountfisrtcycle"] == null ? 0 : Convert.ToDecimal(sdr["Regular_Amountfisrtcycle"].ToString());
                        ConfigObj.Regular_Amountsecondcycle = sdr["Regular_Amountsecondcycle"] == null ? 0 : Convert.ToDecimal(sdr["Regular_Amountsecondcycle"].ToString());
                        ConfigObj.Regular_Actionsdemocycle = sdr["Regular_Actionsdemocycle"] == null ? 0 : int.Parse(sdr["Regular_Actionsdemocycle"].ToString());
                        ConfigObj.Regular_Actionsfisrtcycle = sdr["Regular_Actionsfisrtcycle"] == null ? 0 : int.Parse(sdr["Regular_Actionsfisrtcycle"].ToString());
                        ConfigObj.Regular_Actionssecondcycle = sdr["Regular_Actionssecondcycle"] == null ? 0 : int.Parse(sdr["Regular_Actionssecondcycle"].ToString());
                        ConfigObj.Regular_DemoDuration = sdr["Regular_DemoDuration"] == null ? 0 : int.Parse(sdr["Regular_DemoDuration"].ToString());
                        ConfigObj.Regular_CycleDuration = sdr["Regular_CycleDuration"] == null ? 0 : int.Parse(sdr["Regular_CycleDuration"].ToString());
                        ConfigObj.Datecreated = sdr["Datecreated"] == null ? "" : sdr["Datecreated"].ToString();
                        ConfigObj.Professional_AmountPerUser = sdr["Professional_AmountPerUser"] == null ? 0 : Convert.ToDecimal(sdr["Professional_AmountPerUser"].ToString());
                        ConfigObj.Professional_PaymentDay = sdr["Professional_PaymentDay"] == null ? 0 : int.Parse(sdr["Professional_PaymentDay"].ToString());
                        ConfigObj.Regular_FirstdemoNotification = sdr["Regular_FirstdemoNotification"] == null ? false : Convert.ToBoolean(sdr["Regular_FirstdemoNotification"].ToString());
                        ConfigObj.Regular_SeconddemoNotification = sdr["Regular_SeconddemoNotification"] == null ? false : Convert.ToBoolean(sdr["Regular_SeconddemoNotification"].ToString());
                        ConfigObj.Regular_FirstdemoInbox = sdr["Regular_FirstdemoInbox"] == null ? false : Convert.ToBoolean(sdr["Regular_FirstdemoInbox"].ToString());
                        ConfigObj.Regular_SeconddemoInbox = sdr["Regular_SeconddemoInbox"] == null ? false : Convert.ToBoolean(sdr["Regular_SeconddemoInbox"].ToString());
                        ConfigObj.Regular_DayofFirstNotification = sdr["Regular_DayofFirstNotification"] == null ? 0 : int.Parse(sdr["Regular_DayofFirstNotification"].ToString());
                        ConfigObj.Regular_DayofSecondNotification = sdr["Regular_DayofSecondNotification"] == null ? 0 : int.Parse(sdr["Regular_DayofSecondNotification"].ToString());
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorConfig", "DBConnection Closed");
                }
                InsertLogs("GetAmbassadorConfig", "AmbassadorProgramConfig : " + serializeToJSON(ConfigObj));
                return ConfigObj;
            }
            catch (Exception ex)
            {
                InsertLogs("GetAmbassadorConfig", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes up to three CSV sections (regular clients, professional ambassadors, basic
        /// ambassadors) into a single file named with today's date, then mails it to
        /// AmbassadorEmail. A section is written only when its table has rows, and each ends with
        /// four blank lines. A same-day rerun overwrites the file. Any exception, including a null
        /// table, is logged and nothing is mailed.
        /// </summary>
        public void ExportAmbassadortoExcel(DataTable Regulardt, DataTable Professionaldt, DataTable Basic)
        {
            try
            {
                // Forces TLS 1.2 for the whole process's ServicePointManager connections before
                // any mail is sent.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                bool folderExists = Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data/AmbassadorReport/"));
                if (!folderExists)
                {
                    Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data/AmbassadorReport/"));
                }
                InsertLogs("ExportAmbassadortoExcel", " Regulardt" + serializeToJSON(Regulardt));
                InsertLogs("ExportAmbassadortoExcel", " Professionaldt" + serializeToJSON(Professionaldt));
                InsertLogs("ExportAmbassadortoExcel", " Basic" + serializeToJSON(Basic));
                string currentDate = DateTime.Now.ToString("yyyyMMdd");
                StringBuilder csv = new StringBuilder();
                string filePath;
                if (Regulardt.Rows.Count > 0)
                {
                    // The trailing comma after the last placeholder gives each line an extra empty
                    // column at the end.
                    string header = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},", "AmbassadorUserID", "AmbassadorName", "AmbassadorMobileNO", "ClientUserID",
                        "ChildName", "ChildMobileNO", "Type", "cycle", "TOPUPS", "Actions", "Day");
                    csv.AppendLine(header);
                    foreach (DataRow row in Regulardt.Rows)
                    {
                        // Values are read by column position and exact type, so the table must
                        // keep RegularChildAmbassadorUsers' layout: strings at 0 to 7 and 9, a
                        // bool at 8, an int at 10. Values are not quoted, so a comma inside a name
                        // shifts the following fields.
                        string line = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},", row.Field<string>(0), row.Field<string>(1), row.Field<string>(2),
                            row.Field<string>(3), row.Field<string>(4), row.Field<string>(5), row.Field<string>(6), row.Field<string>(7), row.Field<bool>(8),
                            row.Field<string>(9), row.Field<int>(10));
                        csv.AppendLine(line);
                    }
                    csv.AppendLine();
                    csv.AppendLine();
                    csv.AppendLine();
                    csv.AppendLine();
                }
                if (Professionaldt.Rows.Count > 0)
                {
                    // The tenth placeholder is filled with an empty string, and with null in the
                    // data rows, so each line ends with an empty field.
                    string header = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}", "AmbassadorUserID", "AmbassadorName", "AmbassadorMobileNO", "Type",
                        "cycle", "Unique Actions", "Minimum Amount", "Minimum Actions", "Day", "");
                    csv.AppendLine(header);
                    foreach (DataRow row in Professionaldt.Rows)
                    {
                        string line = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}", row.Field<string>(0), row.Field<string>(1), row.Field<string>(2),
                            row.Field<string>(3), row.Field<string>(4), row.Field<string>(5), row.Field<string>(6), row.Field<string>(7), row.Field<int>(8), null);
                        csv.AppendLine(line);
                    }
                    csv.AppendLine();
                    csv.AppendLine();
                    csv.AppendLine();
                    csv.AppendLine();
                }
                if (Basic.Rows.Count > 0)
                {
                    string header = string.Format("{0},{1},{2},{3},{4},{5}", "AmbassadorUserID", "AmbassadorName", "AmbassadorMobileNO", "Type", "cycle", "Actions");
                    csv.AppendLine(header);
                    foreach (DataRow row in Basic.Rows)
                    {
                        string line = string.Format("{0},{1},{2},{3},{4},{5}", row.Field<string>(0), row.Field<string>(1), row.Field<string>(2),
                            row.Field<string>(3), row.Field<string>(4), row.Field<string>(5));
                        csv.AppendLine(line);
                    }
                    csv.AppendLine();
                    csv.AppendLine();
                    csv.AppendLine();
                    csv.AppendLine();
                }
                // The date suffix is yyyyMMdd, so one file per day is written and reused on
                // reruns.
                filePath = AppDomain.CurrentDomain.BaseDirectory + "/App_Data/AmbassadorReport/AmbassadorReport(" + currentDate + ").csv";
                File.WriteAllText(filePath, csv.ToString(), Encoding.UTF8);
                InsertLogs("ExporttoExcel", "Path: " + filePath);
                SendNewMail("Ambassador Notifications List", "AmbassadorReport(" + currentDate + ").csv", filePath, true);
            }
            catch (Exception ex)
            {
                InsertErrorLogs("ExporttoExcel", ex);
            }
        }
        #endregion

        /// <summary>
        /// Mails a single file as an attachment with an empty body, to AmbassadorEmail when
        /// Ambassador is true and to NotificationtEmail otherwise. The attachment is shown under
        /// Name, not the file's own name. The SMTP host, port and sender come from
        /// GetMailParameters; a null result throws and the method returns false.
        /// </summary>
        public bool SendNewMail(string strSubject, string Name, string FilePath, bool Ambassador)
        {
            try
            {
                string StrTo = null;
                if (Ambassador)
                {
                    StrTo = AmbassadorEmail;
                }
                else
                {
                    StrTo = NotificationtEmail;
                }
                InsertLogs("SendNewMail", "Sending Email StrTo: " + StrTo + " Subject: " + strSubject + ", Name: " + Name + " .");
                Mail_Parameters mailParameters = GetMailParameters();
                MailMessage mail = new MailMessage(mailParameters.Mail_From, StrTo, strSubject, "");
                // The port is stored as decimal and cast to int. A stored fractional part is
                // truncated by the cast.
                SmtpClient smtp = new SmtpClient(mailParameters.SMTP_IP, (int)mailParameters.SMTP_Port);
                smtp.EnableSsl = Convert.ToBoolean(enablessl);
                smtp.Credentials = new NetworkCredential(mailParameters.Mail_From, EmailCredential);
                // The file stream and SMTP client are disposed when the block ends, after Send has
                // read the attachment. A missing file throws before any connection is made.
                using (FileStream fileStream = File.OpenRead(FilePath))
                using (smtp)
                {
                    Attachment attachment = new Attachment(fileStream, Name);
                    mail.Attachments.Add(attachment);
                    smtp.Send(mail);
                    mail.Dispose();
                }
                InsertLogs("SendNewMail", "Email Sent to: " + StrTo + ",Subject: " + strSubject + ", Name: " + Name + " .");
                return true;
            }
            catch (Exception ex)
            {
                Functions objFun2 = new Functions();
                objFun2.InsertErrorLogs("Error Log", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads SMTP host, port and sender from Mail_Parameters. The last row read wins, no rows
        /// give null, and an exception also gives null.
        /// </summary>
        public Mail_Parameters GetMailParameters()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            Mail_Parameters mailParameters = null;
            try
            {
                InsertLogs("GetMailParameters", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select * from Mail_Parameters";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetMailParameters", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        mailParameters = new Mail_Parameters();
                        mailParameters.ID = sdr["ID"] == null ? 0 : Convert.ToDecimal(sdr["ID"].ToString());
                        mailParameters.SMTP_IP = sdr["SMTP_IP"] == null ? "" : sdr["SMTP_IP"].ToString();
                        mailParameters.SMTP_Port = sdr["SMTP_Port"] == null ? 0 : Convert.ToDecimal(sdr["SMTP_Port"].ToString());
                        mailParameters.Mail_From = sdr["Mail_From"] == null ? "" : sdr["Mail_From"].ToString();
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetMailParameters", "DBConnection Closed");
                }
                InsertLogs("GetMailParameters", "END Returned services : " + serializeToJSON(mailParameters));
                return mailParameters;
            }
            catch (Exception ex)
            {
                InsertLogs("GetMailParameters", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Stamps Datetreated on every StatsGenerator_Config row, since the update has no WHERE
        /// clause. The value is local time as 15-character yyMMddHHmmssfff, a length FormatDates
        /// handles. The connection is created outside the try, so a bad connection string throws to
        /// the caller.
        /// </summary>
        public void SetDateTreated()
        {
            string strnow = DateTime.Now.ToString("yyMMddHHmmssfff");
            InsertLogs("SetDateTreated", "strnow: " + strnow);
            SqlConnection conn = new SqlConnection(connection);
            try
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Open();
                if (conn.State == ConnectionState.Open)
                {
                    string query = "UPDATE StatsGenerator_Config SET Datetreated =@Datetreated";
                    InsertLogs("SetDateTreated", "query: " + query);
                    SqlCommand cmd = new SqlCommand(query, conn);
                    cmd.CommandText = query;
                    cmd.Parameters.AddWithValue("@Datetreated", strnow);
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                InsertErrorLogs("SetDateTreated", ex);
                conn.Close();
            }
        }

        /// <summary>
        /// Builds yesterday's push-notification delivery report. For each marketing notification
        /// with a Count above 200 it finds the matching pushed-notification row and tallies
        /// per-device results from its JSON Data. It then works out the accuracy and delivery ratio
        /// and counts triggers in the window after the send. One CSV line per notification is
        /// appended to a cumulative file, and the whole file is mailed to NotificationtEmail. It
        /// returns false on any exception.
        /// </summary>
        public bool ExportResultPushedNot()
        {
            try
            {
                string AndroidPayLoad = "";
                string IphonePayLoad = "";
                SysConfig sysConfig = GetSysConfig();
                int TriggerInterval = 0;
                string currentDate = DateTime.Now.ToString("yyyyMMdd");
                StringBuilder csv = new StringBuilder();
                InsertLogs("ExportResultPushedNot", "Getting ExportResultPushedNot");
                // When no interval is configured, TriggerInterval stays 0 and each trigger window
                // spans from the start of the send hour to that same instant.
                if (sysConfig != null && sysConfig.Triggerinterval != 0)
                {
                    TriggerInterval = sysConfig.Triggerinterval;
                }
                List<PushMarketingNotification> PushMarketingNotificationlst = GetPushedMArketingNotification();
                List<string> lstThreadIDs = PushMarketingNotificationlst.Select(o => o.ThreadID).ToList();
                string ThreadIDs = "";
                foreach (string threadID in lstThreadIDs)
                {
                    // Thread ids are wrapped in single quotes with embedded quotes doubled,
                    // because GetPushedNotifications inserts this list as literal SQL text. With
                    // no notifications the list is empty, the query fails and returns null. The
                    // loop below then never runs, so that null is never dereferenced.
                    ThreadIDs = ThreadIDs + "'" + threadID.Replace("'", "''") + "',";
                }
                if (ThreadIDs != null && ThreadIDs != "")
                {
                    if (ThreadIDs[ThreadIDs.Length - 1] == ',')
                    {
                        ThreadIDs = ThreadIDs.Remove(ThreadIDs.Length - 1);
                    }
                }
                List<PushedNotifications> lstPushedNotifications = GetPushedNotifications(ThreadIDs);
                List<ExcelNotificationResult> lstResults = new List<ExcelNotificationResult>();
                for (int i = 0; i < PushMarketingNotificationlst.Count; i++)
                {
                    AndroidPayLoad = "";
                    IphonePayLoad = "";
                    NotficationResult result = new NotficationResult();
                    // Only the first pushed-notification row with the same ThreadID is used. With
                    // no match, the totals stay at 0 apart from Total, and both ratios come out as
                    // 0.
                    PushedNotifications pushedNotification = lstPushedNotifications.Where(o => o.ThreadID == PushMarketingNotificationlst[i].ThreadID).FirstOrDefault();
                    result.Total = PushMarketingNotificationlst[i].Count;
                    if (pushedNotification != null)
                    {
                        List<MarketingData> lstMarketingData = JsonConvert.DeserializeObject<List<MarketingData>>(pushedNotification.Data);
                        if (lstMarketingData != null)
                        {
                            foreach (MarketingData marketingData in lstMarketingData)
                            {
                                // Rows with no device type go to Unknown. ANDROID and IPHONE/IPAD,
                                // in any case, are tallied as sent or failed. Any other type is
                                // counted nowhere, which lowers Accuracy. isSent is a bool, so the
                                // else-if branch always runs when the first test fails.
                                if (marketingData.DeviceType == "" || marketingData.DeviceType == null)
                                {
                                    result.Unknown += 1;
                                }
                                else if (marketingData.DeviceType.ToUpper() == "ANDROID")
                                {
                                    if (marketingData.isSent)
                                    {
                                        result.Sent += 1;
                                        result.SuccessAndroid += 1;
                                    }
                                    else if (!marketingData.isSent)
                                    {
                                        result.NotSent += 1;
                                        result.FailedAndroid += 1;
                                    }
                                    // The last non-empty payload for each platform is kept; it
                                    // supplies the alert text and flag id for the report row.
                                    if (marketingData.PayLoad != null && marketingData.PayLoad != "")
                                    {
                                        AndroidPayLoad = marketingData.PayLoad;
                                    }
                                }
                                else if (marketingData.DeviceType.ToUpper() == "IPHONE" || marketingData.DeviceType.ToUpper() == "IPAD")
                                {
                                    if (marketingData.isSent)
                                    {
                                        result.Sent += 1;
                                        result.SuccessIphones += 1;
                                    }
                                    else if (!marketingData.isSent)
                                    {
                                        result.NotSent += 1;
                                        result.FailedIphones += 1;
                                    }
                                    if (marketingData.PayLoad != null && marketingData.PayLoad != "")
                                    {
                                        IphonePayLoad = marketingData.PayLoad;
                                    }
                                }
                            }
                        }
                    }
                    PayLoadData payLoad = new PayLoadData();
                    IphonePayLoadData iphonePayLoad = new IphonePayLoadData();
                    // The Android payload wins. The iPhone payload is parsed only when no Android
                    // row carried one.
                    if (AndroidPayLoad != "")
                    {
                        payLoad = JsonConvert.DeserializeObject<PayLoadData>(AndroidPayLoad);
                    }
                    else if (IphonePayLoad != "")
                    {
                        iphonePayLoad = JsonConvert.DeserializeObject<IphonePayLoadData>(IphonePayLoad);
                    }
                    // Without an Android payload, alert and ID are copied from the iPhone payload,
                    // falling back to empty strings. A payload-less notification therefore reports
                    // empty text and flag 0.
                    if (AndroidPayLoad == "")
                    {
                        if (iphonePayLoad.Aps != null)
                        {
                            payLoad.alert = iphonePayLoad.Aps.alert;
                        }
                        else
                        {
                            payLoad.alert = "";
                        }
                        if (iphonePayLoad.ID != null)
                        {
                            payLoad.ID = iphonePayLoad.ID;
                        }
                        else
                        {
                            payLoad.ID = "";
                        }
                    }
                    // FormatDates is lenient about length, but the ParseExact below requires
                    // exactly 12 characters in yyMMddHHmmss. Any other shape throws and fails the
                    // whole report.
                    string date = FormatDates(PushMarketingNotificationlst[i].DateCreated);
                    // Accuracy is the share of rows with a recognised device type, rounded to a
                    // whole percent. For example, 300 classified out of 400 gives 75. The delivery
                    // ratio is successes over Total with two decimals, so 250 out of 400 gives
                    // 62.5. Total comes from a query that requires Count above 200, so the divisor
                    // is never zero.
                    double Accuracy = Math.Round(Convert.ToDouble(result.SuccessIphones + result.FailedIphones + result.SuccessAndroid + result.FailedAndroid) / Convert.ToDouble(result.Total) * 100);
                    double DeliveryRatio = Math.Round(Convert.ToDouble(result.SuccessIphones + result.SuccessAndroid) / Convert.ToDouble(result.Total) * 100, 2);
                    DateTime dateCreated = DateTime.ParseExact(PushMarketingNotificationlst[i].DateCreated, "yyMMddHHmmss", CultureInfo.InvariantCulture);
                    DateTime dateTo = dateCreated.AddHours(TriggerInterval);
                    // Both bounds are truncated to the hour and padded with "0000", so a send at
                    // 14:37 gives a window from the 14:00 string to the 14:00 string
                    // TriggerInterval hours later. The database compares them as text with an
                    // inclusive BETWEEN.
                    string strTo = dateTo.ToString("yyyyMMddHH") + "0000";
                    string strFrom = dateCreated.ToString("yyyyMMddHH") + "0000";
                    // An empty ID gives flag 0. A null ID, possible when the Android payload lacks
                    // one, also gives 0 because Convert.ToInt32 returns 0 for a null string.
                    // Non-numeric text throws.
                    int CurrentFlag = payLoad.ID == "" ? 0 : Convert.ToInt32(payLoad.ID);
                    decimal TriggerCount = GetTriggerCount(strFrom, strTo, CurrentFlag);
                    ExcelNotificationResult excelResult = new ExcelNotificationResult();
                    excelResult.Date = date;
                    excelResult.text = payLoad.alert;
                    excelResult.Flag = Flagtxt(payLoad.ID);
                    excelResult.Subject = PushMarketingNotificationlst[i].Subject;
                    excelResult.Total = result.Total;
                    excelResult.Accuracy = Accuracy;
                    excelResult.Dratio = DeliveryRatio;
                    excelResult.SuccessIphones = result.SuccessIphones;
                    excelResult.FailedIphones = result.FailedIphones;
                    excelResult.SuccessAndroid = result.SuccessAndroid;
                    excelResult.FailedAndroid = result.FailedAndroid;
                    excelResult.TotalSuccess = result.SuccessIphones + result.SuccessAndroid;
                    excelResult.TotalFailed = result.FailedIphones + result.FailedAndroid;
                    excelResult.TriggerCount = TriggerCount;
                    lstResults.Add(excelResult);
                    // The alert is wrapped in double quotes so commas in the text stay in one
                    // field. The ten fields match the header written when the file is created.
                    string line = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}", date, "\"" + payLoad.alert + "\"", excelResult.Total, excelResult.Accuracy,
                        excelResult.Dratio, excelResult.SuccessIphones, excelResult.FailedIphones, excelResult.SuccessAndroid, excelResult.FailedAndroid, excelResult.TriggerCount);
                    InsertLogs("ExportResultPushedNot", "csv add line  :" + serializeToJSON(line));
                    csv.AppendLine(line);
                }
                InsertLogs("ExportResultPushedNot", "Reslst :" + serializeToJSON(lstResults));
                bool folderExists = Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"));
                if (!folderExists)
                {
                    Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"));
                }
                // The file is cumulative: the header is written only when it does not exist yet.
                // Later runs append their lines, and the whole history is attached under a name
                // carrying today's date.
                string filePath = AppDomain.CurrentDomain.BaseDirectory + "/App_Data/ixriRioMarketingNotifications.csv";
                if (!File.Exists(filePath))
                {
                    InsertLogs("ExportResultPushedNot", "Creating new Excel");
                    StringBuilder newCsv = new StringBuilder();
                    string header = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}", "Date", "Text", "All", "Accuracy", "Delivery ratio", "iOS✔", "iOS✗",
                        "Android✔", "Android✗", "Trigger Count");
                    newCsv.AppendLine(header);
                    newCsv.Append(csv.ToString());
                    File.WriteAllText(filePath, newCsv.ToString(), Encoding.UTF8);
                }
                else
                {
                    InsertLogs("ExportResultPushedNot", "Existing  Excel");
                    File.AppendAllText(filePath, csv.ToString(), Encoding.UTF8);
                }
                SendNewMail("Notification Report", "NotificationReport(" + currentDate + ").csv", filePath, false);
                return true;
            }
            catch (Exception ex)
            {
                InsertLogs("ExportResultPushedNot", "ERROR Exception message : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads Triggerinterval from SysConfig. The last row read wins, no rows give null, and a
        /// NULL value throws, which also gives null.
        /// </summary>
        public SysConfig GetSysConfig()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            SysConfig ConfigObj = null;
            try
            {
                InsertLogs("GetSysConfig", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select Triggerinterval from SysConfig";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetSysConfig", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        ConfigObj = new SysConfig();
                        ConfigObj.Triggerinterval = sdr["Triggerinterval"] == null ? 0 : Convert.ToInt32(sdr["Triggerinterval"].ToString());
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetSysConfig", "DBConnection Closed");
                }
                InsertLogs("GetSysConfig", "END Returned services : " + serializeToJSON(ConfigObj));
                return ConfigObj;
            }
            catch (Exception ex)
            {
                InsertLogs("GetSysConfig", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns marketing notifications created yesterday with a Count above 200. The date
        /// column is matched with LIKE on a yyMMdd prefix, so the stored DateCreated must start
        /// with a two-digit year for rows to match. It returns null on any exception, which makes
        /// ExportResultPushedNot fail.
        /// </summary>
        public List<PushMarketingNotification> GetPushedMArketingNotification()
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            PushMarketingNotification notificationObj = null;
            List<PushMarketingNotification> lstNotifications = new List<PushMarketingNotification>();
            string yesterday;
            DateTime date = DateTime.Now;
            date = date.AddDays(-1);
            yesterday = date.ToString("yyMMdd");
            try
            {
                InsertLogs("GetPushedMArketingNotification", "START No Parameters are available");
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select * from Push_Marketing_Notification where DateCreated like @DateCreated and Count>200";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetPushedMArketingNotification", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                cmd.Parameters.AddWithValue("@DateCreated", yesterday + "%");
                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        notificationObj = new PushMarketingNotification();
                        notificationObj.ID = sdr["ID"] == null ? 0 : Convert.ToDecimal(sdr["ID"].ToString());
                        notificationObj.Subject = sdr["Subject"] == null ? "" : sdr["Subject"].ToString();
                        notificationObj.ThreadID = sdr["ThreadID"] == null ? "" : sdr["ThreadID"].ToString();
                        notificationObj.DateCreated = sdr["DateCreated"] == null ? "" : sdr["DateCreated"].ToString();
                        notificationObj.Count = sdr["Count"] == null ? 0 : Convert.ToInt64(sdr["Count"].ToString());
                        notificationObj.Type = sdr["Type"] == null ? 0 : Convert.ToInt64(sdr["Type"].ToString());
                        lstNotifications.Add(notificationObj);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetPushedMArketingNotification", "DBConnection Closed");
                }
                InsertLogs("GetPushedMArketingNotification", "END Returned services : " + serializeToJSON(lstNotifications));
                return lstNotifications;
            }
            catch (Exception ex)
            {
                InsertLogs("GetPushedMArketingNotification", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads Pushed_Notifications rows whose ThreadID is in Idlst. The list is placed into the
        /// SQL as text, so callers pass it already quoted and comma-separated, as
        /// ExportResultPushedNot does. An empty list gives "in ()" and the method returns null. Its
        /// error log entry is written under the label GetSysConfig.
        /// </summary>
        public List<PushedNotifications> GetPushedNotifications(string Idlst)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            PushedNotifications notificationObj = null;
            List<PushedNotifications> lstNotifications = new List<PushedNotifications>();
            try
            {
                InsertLogs("GetPushedNotifications", "Idlst: " + Idlst);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                string query = "select * from Pushed_Notifications where ThreadID in (" + Idlst + ");";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetPushedNotifications", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = query;
                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        notificationObj = new PushedNotifications();
                        notificationObj.ID = sdr["ID"] == null ? 0 : Convert.ToDecimal(sdr["ID"].ToString());
                        notificationObj.Data = sdr["Data"] == null ? "" : sdr["Data"].ToString();
                        notificationObj.ThreadID = sdr["ThreadID"] == null ? "" : sdr["ThreadID"].ToString();
                        notificationObj.DateCreated = sdr["DateCreated"] == null ? "" : sdr["DateCreated"].ToString();
                        lstNotifications.Add(notificationObj);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetPushedNotifications", "DBConnection Closed");
                }
                InsertLogs("GetPushedNotifications", "END Returned services : " + serializeToJSON(lstNotifications));
                return lstNotifications;
            }
            catch (Exception ex)
            {
                InsertLogs("GetSysConfig", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Counts rows in User_Notification_Trigger with the given flag whose DateCreated falls
        /// between the two strings, inclusively, comparing them as stored values. It returns 0 on
        /// any exception.
        /// </summary>
        public decimal GetTriggerCount(string From, string To, int CurrentFlag)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            try
            {
                InsertLogs("GetTriggerCount", "From: " + From + ",To: " + To + ",CurrentFlag: " + CurrentFlag);
                conn = new SqlConnection(connection);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                string query = "Select Count(*) as CountTrigger from User_Notification_Trigger Where Flag=@CurrentFlag and DateCreated between @From and @To;";
                decimal CountTrigger = 0;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Open();
                cmd.CommandText = query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@CurrentFlag", CurrentFlag);
                cmd.Parameters.AddWithValue("@From", From);
                cmd.Parameters.AddWithValue("@To", To);
                sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        CountTrigger = sdr["CountTrigger"] == null ? 0 : Convert.ToDecimal(sdr["CountTrigger"].ToString());
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("GetTriggerCount", "DBConnection Closed");
                }
                InsertLogs("GetTriggerCount", "END Returned services : " + serializeToJSON(CountTrigger));
                return CountTrigger;
            }
            catch (Exception ex)
            {
                InsertLogs("GetTriggerCount", "ERROR Exception message : " + ex.Message);
                return 0;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Translates a payload flag id into the label shown in the notification report. Any id
        /// without a case, including null, which a string switch sends to default, yields an empty
        /// label. Several ids share similar labels, differing only in case or a trailing space,
        /// exactly as written.
        /// </summary>
        public string Flagtxt(string Flag)
        {
            try
            {
                switch (Flag)
                {
                    case "1":
                        return "Page Pay";
                    case "6":
                        return "Page Pay";
                    case "7":
                        return "Merchant Details";
                    case "9":
                        return "Chat page";
                    case "5":
                        return "Generate new QR";
                    case "3":
                        return "popup with button ok";
                    case "19":
                        return "popup with button ok ";
                    case "2":
                        return "Popup with button ok";
                    case "4":
                        return "change the IDs";
                    case "8":
                        return "gChange Personal Info";
                    case "10":
                        return "IDs and Personal Info";
                    case "11":
                        return "Page Change Profile Picture";
                    case "12":
                        return "Inbox ";
                    case "13":
                        return "Minor Update";
                    case "14":
                        return "Major Update";
                    case "15":
                        return "Start Video Call";
                    case "16":
                        return "FAQ ";
                    case "17":
                        return "Refill my wallet Page";
                    case "18":
                        return "become an ambassador";
                    case "20":
                        return "Terms and Conditions";
                    case "21":
                        return "Referral T&C";
                    case "22":
                        return "Privacy Notice";
                    case "23":
                        return "Security Notice";
                    case "24":
                        return "Definitions";
                    case "25":
                        return "Framework Agreement";
                    case "26":
                        return "upgrade account";
                    case "30":
                        return "Invite Contacts";
                    case "31":
                        return "Invited Contacts";
                    case "32":
                        return "Loyalty";
                    case "33":
                        return "Requesting Data";
                    case "41":
                        return "Merchant and Targeted to the Region,Category";
                    case "43":
                        return "Top up Page";
                    case "44":
                        return "Pay Tab";
                    case "45":
                        return "Send Payment Page";
                    case "46":
                        return "Ad Image";
                    case "47":
                        return "Show QR";
                    case "48":
                        return "Scan QR";
                    case "49":
                        return "Pending Transactions";
                    case "50":
                        return "Request Payment";
                    case "51":
                        return "Service Tab";
                    case "52":
                        return "History";
                    case "53":
                        return "Bank Transfer";
                    case "54":
                        return "Bank Transfer Add";
                    case "55":
                        return "ATM withdrawal";
                    case "56":
                        return "Manage Accounts Add";
                    case "57":
                        return "Service and Utilities";
                    case "58":
                        return "options Tab";
                    case "59":
                        return "Change Pin";
                    case "60":
                        return "change Language";
                    case "61":
                        return "Reject Received Payment";
                    case "62":
                        return "Loyalty History";
                    case "63":
                        return "Help Tab";
                    case "64":
                        return "Chat";
                    case "65":
                        return "Get started";
                    default:
                        return "";
                }
            }
            catch (Exception ex)
            {
                InsertLogs("Flagtxt", "Flagtxt Exception message : " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Uses JavaScriptSerializer rather than the Json.NET library used by serializeToJSON.
        /// Input must be in the form that serializer accepts; the customization dictionaries in
        /// getCustomizedMerchants go through here.
        /// </summary>
        public T deserializeJSON<T>(string str)
        {
            return JSONserializer.Deserialize<T>(str);
        }

        /// <summary>
        /// Writes the annual report table to a dated CSV under App_Data/AnnualReport, using the
        /// table's own column names as the header. Unlike the other exports, it does not mail the
        /// file. An empty table still produces a file, with no content. Exceptions are logged to
        /// the error log.
        /// </summary>
        public void ExportAnnualReporttoExcel(DataTable AnnualDatatable)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                bool folderExists = Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data/AnnualReport/"));
                if (!folderExists)
                {
                    Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data/AnnualReport/"));
                }
                string currentDate = DateTime.Now.ToString("yyyyMMdd");
                List<string> columnNames = new List<string>();
                int columnIndex = 0;
                string format = "";
                StringBuilder csv;
                string filePath;
                foreach (DataColumn column in AnnualDatatable.Columns)
                {
                    columnNames.Add(column.ColumnName);
                    // Builds one placeholder per column with a trailing comma. Three columns give
                    // "{0},{1},{2},", so every line ends with an extra empty field.
                    format = format + "{" + columnIndex + "},";
                    columnIndex++;
                }
                InsertLogs("ExportAnnualReporttoExcel", " AnnualDatatable" + serializeToJSON(AnnualDatatable));
                csv = new StringBuilder();
                if (AnnualDatatable.Rows.Count > 0)
                {
                    string header = string.Format(format, columnNames.ToArray());
                    csv.AppendLine(header);
                    foreach (DataRow row in AnnualDatatable.Rows)
                    {
                        // ItemArray supplies the cells as the format arguments in column order.
                        // DBNull cells print as empty text, and values are not quoted, so a comma
                        // inside a value shifts later columns.
                        string line = string.Format(format, row.ItemArray);
                        csv.AppendLine(line);
                    }
                }
                filePath = AppDomain.CurrentDomain.BaseDirectory + "/App_Data/AnnualReport/AnnualReport(" + currentDate + ").csv";
                File.WriteAllText(filePath, csv.ToString(), Encoding.UTF8);
                InsertLogs("ExportAnnualReporttoExcel", "Path: " + filePath);
            }
            catch (Exception ex)
            {
                InsertErrorLogs("ExporttoExcel", ex);
            }
        }
        #endregion
    }
}
