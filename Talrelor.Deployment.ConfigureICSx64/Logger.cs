/*
 * Writes progress messages for the ICS configuration tool to two progress logs, an error log, an
 * optional Empower log and the Windows event log. OpenLogFile opens three append streams, one in
 * TEMP and two under WinDir, and keeps them in static fields that the WriteToLog overloads and
 * WriteToErrorLog share. OpenLogFile must run before those writes, and CloseLogFile after them.
 * The Empower log is opened and closed on each message and is written only when
 * Utilities.IsEmpower returns true. Every file write swallows its exceptions, so if the streams
 * never opened, logging quietly does nothing.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Talrelor.Automation;

namespace Talrelor.Deployment.ConfigureICSx64
{
    class Logger : IDisposable
    {
        /// <summary>
        /// Chooses the CFL-V or CFL-R prefix in FormatMessage. WriteToErrorLog ignores it and
        /// always writes CFL-R.
        /// </summary>
        public static bool ValidationMode { get; set; }

        static FileStream log;

        static TextWriter tw;

        static FileStream log2;

        static TextWriter tw2;

        static FileStream errorLog;

        static TextWriter errorTw;

        public static void OpenLogFile()
        {
            string icopPath = Environment.GetEnvironmentVariable("TEMP");
            string winPath = Environment.GetEnvironmentVariable("WinDir");
            // If either variable is missing, no stream is opened, the writer fields stay null, and
            // every later write fails inside its own catch.
            if (null != icopPath && null != winPath)
            {
                string strLogPath = Path.Combine(icopPath, Constants.FileIcopLog);
                string strLogPath2 = Path.Combine(winPath, Constants.FileIcsLog);
                string strErrlogPath = Path.Combine(winPath, Constants.FileIcsErrorLog);

                // Streams open in order, so a failure part way leaves the earlier ones open and
                // the later ones null. For example, if the WinDir progress log fails, WriteToLog
                // still writes to the TEMP log and then throws on tw2, and that exception is
                // swallowed.
                try
                {
                    // Append mode creates the file if it is missing and keeps whatever is already
                    // in it.
                    log = new FileStream(strLogPath, FileMode.Append, FileAccess.Write);
                    tw = new StreamWriter(log);
                    log2 = new FileStream(strLogPath2, FileMode.Append, FileAccess.Write);
                    tw2 = new StreamWriter(log2);
                    errorLog = new FileStream(strErrlogPath, FileMode.Append, FileAccess.Write);
                    errorTw = new StreamWriter(errorLog);
                }
                catch (Exception)
                {

                }


            }

        }

        public static void WriteToLog(string msg)
        {
            try
            {
                tw.WriteLine(msg);
                // Flushing after each line gets the text onto disk even if CloseLogFile is never
                // reached.
                tw.Flush();
                tw2.WriteLine(msg);
                tw2.Flush();
            }
            catch (Exception)
            {
            }
        }

        public static void WriteToLog(string msg, bool format)
        {
            try
            {
                if (format)
                {
                     msg = FormatMessage(msg);
                }
                 tw.WriteLine(msg);
                 tw.Flush();
                 tw2.WriteLine(msg);
                 tw2.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Synchronized on a static method locks on the Logger type. Only this overload and
        /// WriteToErrorLog take that lock; the other two WriteToLog overloads share the same
        /// writers without it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void WriteToLog(string msg, bool format, bool heading)
        {
            try
            {
                if (format)
                {
                    msg = FormatMessage(msg);
                }

                if (heading)
                {
                    // Constants.StrAst is used as a format string with the message as {0}. Because
                    // this runs after FormatMessage, the timestamp ends up inside the heading
                    // decoration.
                    msg = String.Format(Constants.StrAst, msg);
                }

                tw.WriteLine(msg);
                tw.Flush();
                tw2.WriteLine(msg);
                tw2.Flush();
            }
            catch (Exception)
            {
            }
        }

        public static void CloseLogFile()
        {
            try
            {
                // Each writer is closed before its stream. If any call throws, for example on a
                // null field after a failed open, the closes after it are skipped.
                tw.Close();
                log.Close();
                tw2.Close();
                log2.Close();
                errorTw.Close();
                errorLog.Close();
            }
            catch (Exception)
            {
            }
        }


        public static string FormatMessage(string message)
        {
            // Gives a 12-hour time with milliseconds and AM/PM. A time of 2:05:07.042 PM formats
            // as "02:05:07:042 PM", so the line reads "CFL-R [02:05:07:042 PM]: msg".
            String timeFormat = "hh:mm:ss:fff tt";
            String res;
            DateTime currentDateTime = System.DateTime.Now;
            if (ValidationMode)
            {
                res = String.Format("CFL-V [{0}]: {1}", currentDateTime.ToString(timeFormat), message);
            }
            else
            {
                res = String.Format("CFL-R [{0}]: {1}", currentDateTime.ToString(timeFormat), message);
            }


            return res;
        }


        public static void WriteToEmpowerLog(string msg, bool format)
        {

            if (!Utilities.IsEmpower())
            {
                return;
            }

            string winPath;

            string empowerLogName = Constants.FileEmpowerLog;
            winPath = Environment.GetEnvironmentVariable("WinDir");

            
            
            try
            {
                if (null != winPath)
                {
                    // The file is opened per message, so it is not held open between calls.
                    // Encoding.Default is used here, while the shared writers use StreamWriter's
                    // default encoding.
                    using(var log = new FileStream(Path.Combine(winPath, empowerLogName), FileMode.Append, FileAccess.Write))
                    {
                        StreamWriter tw;

                        tw = new StreamWriter(log, Encoding.Default);
                        var modifiedMessage = msg;
                        if (format)
                        {
                            modifiedMessage = FormatMessage(msg);
                        }

                        tw.WriteLine(modifiedMessage);
                        tw.Flush();
                        tw.Close();
                        log.Close();
                    }


                }
            }
            catch (Exception)
            {
            }

        }

        public static void EventLogWriteEntry(string msg, EventLogEntryType level, int eventID)
        {
            const string eventLogSource = "Talrelor ICS Companion";

            const string logName = "Application";

            // Exceptions from checking or creating the source are not caught here and reach the
            // caller. Creating a source registers it under the Application log.
            if(!EventLog.SourceExists(eventLogSource))
            {
                EventLog.CreateEventSource(eventLogSource, logName);
            }

            EventLog.WriteEntry(eventLogSource, msg, level, eventID);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void WriteToErrorLog(string msg)
        {
            try
            {

                
                // The error log stamps a month/day/year date and a 12-hour time with no
                // milliseconds or AM/PM marker.
                const string ColDateTimeFmt = "MM/dd/yy, hh:mm:ss";
                DateTime currentDateTime = System.DateTime.Now;                
                String message = String.Format("CFL-R [{0}]: {1}", currentDateTime.ToString(ColDateTimeFmt), msg); 
                errorTw.WriteLine(message);
                errorTw.Flush();
                
                
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Write to all log files
        /// </summary>
        /// <param name="msg">Message to be logged</param>
        public static void WriteToAllLogs(string msg)
        {
            // Adds a timestamp and writes the message to both progress logs, and to the Empower
            // log when one applies.
            Logger.WriteToLog(msg, true);
            if (Utilities.IsEmpower())
                Logger.WriteToEmpowerLog(msg, true);

        }

        public static void WriteToAllLogsEx(string msg)
        {
            Logger.WriteToLog(msg, true);
            if (Utilities.IsEmpower())
                Logger.WriteToEmpowerLog(msg, true);
            // Same as WriteToAllLogs, but the message also goes to the error log with that log's
            // own date stamp.
            Logger.WriteToErrorLog(msg);

        }

        /// <summary>
        /// Only suppresses finalization. It does not close the static streams; CloseLogFile does
        /// that.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        private void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

    }
}
