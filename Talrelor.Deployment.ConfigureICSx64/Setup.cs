/*
 * Converts the AnyCPU assemblies of an installed ICS to require 32-bit execution by setting the
 * X86REQUIRED CLR flag. The two RunTalrelorCorFlags variants walk the list from
 * Utilities.GetICSList in three passes: clear attributes, detect, then convert. Before converting
 * they stop the file service and kill matching processes, and afterwards they re-sign the list,
 * rebuild acq.cks on Empower systems and restart the service. NeedsToRun makes the same AnyCpu
 * check over a fixed set of five executables, and IsCompatibleWithx64 only reports.
 * ReCreateChecksum rebuilds every package checksum, and the remaining members forward settings to
 * Logger, App.ResourceDictionary or the static SilentMode flag that the conversion methods read.
 */
using System;
using System.IO;
using System.Windows;
using System.Threading;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Diagnostics;
using System.Management;
using Talrelor.Automation;


namespace Talrelor.Deployment.ConfigureICSx64
{
	/// <summary>
	/// Holds no instance fields, so every instance behaves the same; the only shared state is the
	/// static SilentMode, which one call to SetSilentMode turns on for all instances.
	/// </summary>
	public class Setup
	{
		/// <summary>
		/// Only forwards to Logger; the other methods here write through Logger without opening
		/// anything themselves.
		/// </summary>
		public void OpenLogFiles()
		{
			Logger.OpenLogFile();
		}  
		
		public void CloseLogFiles()
		{
			Logger.CloseLogFile();
		}

        /// <summary>
        /// Does the same as RunTalrelorCorFlags. The only difference is the catch, which here logs
        /// just the exception message.
        /// </summary>
        public void RunTalrelorCorFlagsEx()
        {
            // Everything below sits in one try, so any exception that is not caught by the
            // per-file attribute try ends the run where it happens; one thrown after StopService
            // also skips the StartService at the end.
            try
            {
                string cultureName = InitializeResources.NeutralCulture;
                string systemIsuptoDateString = Properties.Resources.SystemIsUptoDate;
                string executionCompletedMessage = Properties.Resources.Executed;

                // Picks localized texts from the upper-cased neutral culture name: "ja" becomes
                // "JA" and takes the Japanese pair, "zh-CHS" becomes "ZH-CHS" and takes the
                // Chinese pair, and any other name, such as "de", keeps the English defaults.
                switch (cultureName.ToUpper())
                {
                    case "JA":
                        executionCompletedMessage = Properties.Resources.ExecutedJA;
                        systemIsuptoDateString = Properties.Resources.SystemIsUptoDateJA;
                        break;

                    case "KO":
                        executionCompletedMessage = Properties.Resources.ExecutedKO;
                        systemIsuptoDateString = Properties.Resources.SystemIsUptoDateKO;
                        break;

                    case "ZH-CHS":
                        executionCompletedMessage = Properties.Resources.ExecutedZH;
                        systemIsuptoDateString = Properties.Resources.SystemIsUptoDateZH;
                        break;

                    default:
                        systemIsuptoDateString = Properties.Resources.SystemIsUptoDate;
                        executionCompletedMessage = Properties.Resources.Executed;
                        break;
                }

                // "hh" is the 12-hour clock, so "tt" adds the AM/PM marker that tells 2:05:09 PM
                // from 2:05:09 AM.
                string dateFormat = "MM-dd-yyyy hh:mm:ss tt";
                // The resource text is a composite format string with the timestamp as argument 0;
                // a text without a placeholder drops the timestamp, and malformed braces make
                // string.Format throw into the outer catch.
                executionCompletedMessage = string.Format(executionCompletedMessage, DateTime.Now.ToString(dateFormat));

                // Stays false when no ICS is found, so that case also ends in the "up to date"
                // branch below.
                bool hasChanged = false;
                // Starts empty so the later loops have a list to walk even when ICSFound is false.
                System.Collections.ArrayList fileList = new System.Collections.ArrayList();
                string icsPath = string.Empty;

                if (Utilities.ICSFound())
                {
                    icsPath = System.IO.Path.Combine(Utilities.GetICSInstallDir(), "Bin");
                    fileList = Utilities.GetICSList();

                    // First pass: FileAttributes.Normal clears ReadOnly and the other attributes,
                    // so SetClrFlags can later rewrite the file; a failure is logged per file and
                    // the loop goes on.
                    foreach (string file in fileList)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            try
                            {
                                System.IO.File.SetAttributes(file, FileAttributes.Normal);
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteToErrorLog(ex.Message);
                            }
                        }
                    }

                    // Second pass only detects. It stops at the first existing AnyCpu file: for
                    // [a.exe x86, b.dll AnyCpu, c.dll] it reads a and b, sets hasChanged and never
                    // reads c. Missing files are skipped.
                    foreach (string file in fileList)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            if (AssemblyMetaData.ReadFile(file).Platform == AssemblyMetaData.TargetPlatform.AnyCpu)
                            {
                                hasChanged = true;
                                break;
                            }
                        }
                    }
                }

                // The service stop, process kills, flag writes, re-signing and checksum work all
                // run only when at least one AnyCpu file was found.
                if (hasChanged)
                {
                    string serviceName = "TalrelorFileService";
                    // The service is stopped only if it is installed; the same check is made again
                    // before the restart.
                    if (Utilities.FindService(serviceName))
                    {
                        Utilities.StopService(serviceName);
                    }

                    // Third pass reads each file's metadata again, because the detection pass may
                    // have stopped early; only AnyCpu files are rewritten, and files already
                    // marked x86 are left alone.
                    foreach (string file in fileList)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            AssemblyMetaData metaData = AssemblyMetaData.ReadFile(file);
                            if (metaData.Platform == AssemblyMetaData.TargetPlatform.AnyCpu)
                            {
                                // For ...\Bin\ACQUITYServer.exe the name is "ACQUITYServer";
                                // GetProcessesByName matches on the name only, so a process with
                                // that name running from any folder is killed too.
                                string processName = System.IO.Path.GetFileNameWithoutExtension(file);
                                foreach (System.Diagnostics.Process proc in System.Diagnostics.Process.GetProcessesByName(processName))
                                {
                                    proc.Kill();
                                    // This waits until the killed process has exited, polling
                                    // every 2 seconds with no upper limit. The sleep comes after
                                    // the check, so there is always at least one 2-second wait.
                                    bool procexists = true;
                                    while (procexists)
                                    {
                                        procexists = !proc.HasExited;
                                        System.Threading.Thread.Sleep(2000);
                                    }
                                }

                                // The OR keeps every bit already set in the header and adds
                                // X86REQUIRED, so only that bit differs after SetClrFlags writes
                                // the file.
                                AssemblyMetaData.ClrFlags flags = (AssemblyMetaData.ClrFlags)metaData.Flags;

                                // Update the flag
                                flags = flags | AssemblyMetaData.ClrFlags.X86REQUIRED;

                                // Write the changes to the file
                                AssemblyMetaData.SetClrFlags(file, flags);
                            }
                        }
                    }

                    // ReSign gets the whole list, converted or not, and runs only after every flag
                    // write is done.
                    Utilities.ReSign(fileList);

                    // The checksum rebuild and the completion message happen only on Empower
                    // systems; a non-Empower conversion writes no completion message to the
                    // install log.
                    if (Utilities.IsEmpower())
                    {
                        //Acquity System is Empower

                        //Update checksum file

                        //Update Acquity Checksum file
                        //       Checksum File , List of files for the Cksum file
                        string filestocksum = "nunit*.dll og901as.dll RWUXThemeS.dll ScriptHelper.dll *Profile.exe sfl202as.dll ";
                        // Each segment ends in a space; without it "sfl202as.dll" and
                        // "ACQUITYConsole.exe" would run together into one pattern. The patterns
                        // match the acq.cks entry in ReCreateChecksum.
                        filestocksum = filestocksum + "ACQUITYConsole.exe ACQUITYLog*.* AcquityPlot*.* ACQUITYServer.exe start*.exe *ControlEditMgr.ocx ";
                        filestocksum = filestocksum + "atl*.* mfc*.* msv*.* ";
                        // The checksum file lives in the Bin folder computed above; icsPath is
                        // non-empty here because hasChanged can only be true when ICSFound was
                        // true.
                        Utilities.ReCreateChecksum(System.IO.Path.Combine(icsPath, "acq.cks"), filestocksum);

                        Utilities.UpdateInstallLog(executionCompletedMessage);
                    }

                    // Restarts the service stopped above, again only if FindService reports it
                    // installed.
                    if (Utilities.FindService(serviceName))
                    {
                        Utilities.StartService(serviceName);
                    }
                }
                else
                {
                    // Silent mode suppresses only the "up to date" message; the Empower completion
                    // message is written regardless of SilentMode.
                    if (!SilentMode)
                    {
                        Utilities.UpdateInstallLog(systemIsuptoDateString);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs only ex.Message, with no stack trace and no general resource message; that
                // is the only difference from RunTalrelorCorFlags.
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// The try body matches RunTalrelorCorFlagsEx. The catch differs, as described there.
        /// </summary>
        public void RunTalrelorCorFlags()
        {
            try
            {
                string cultureName = InitializeResources.NeutralCulture;
                string systemIsuptoDateString = Properties.Resources.SystemIsUptoDate;
                string executionCompletedMessage = Properties.Resources.Executed;

                switch (cultureName.ToUpper())
                {
                    case "JA":
                        executionCompletedMessage = Properties.Resources.ExecutedJA;
                        systemIsuptoDateString = Properties.Resources.SystemIsUptoDateJA;
                        break;

                    case "KO":
                        executionCompletedMessage = Properties.Resources.ExecutedKO;
                        systemIsuptoDateString = Properties.Resources.SystemIsUptoDateKO;
                        break;

                    case "ZH-CHS":
                        executionCompletedMessage = Properties.Resources.ExecutedZH;
                        systemIsuptoDateString = Properties.Resources.SystemIsUptoDateZH;
                        break;

                    default:
                        systemIsuptoDateString = Properties.Resources.SystemIsUptoDate;
                        executionCompletedMessage = Properties.Resources.Executed;
                        break;
                }

                // Same 12-hour timestamp format as in RunTalrelorCorFlagsEx.
                string dateFormat = "MM-dd-yyyy hh:mm:ss tt";
                executionCompletedMessage = string.Format(executionCompletedMessage, DateTime.Now.ToString(dateFormat));

                bool hasChanged = false;
                System.Collections.ArrayList fileList = new System.Collections.ArrayList();
                // Filled only inside the ICSFound branch and used for the acq.cks path below.
                string icsPath = string.Empty;

                if (Utilities.ICSFound())
                {
                    icsPath = System.IO.Path.Combine(Utilities.GetICSInstallDir(), "Bin");
                    fileList = Utilities.GetICSList();

                    foreach (string file in fileList)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            try
                            {
                                System.IO.File.SetAttributes(file, FileAttributes.Normal);
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteToErrorLog(ex.Message);
                            }
                        }
                    }

                    // Check to see if there are any files that need to be changed
                    foreach (string file in fileList)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            if (AssemblyMetaData.ReadFile(file).Platform == AssemblyMetaData.TargetPlatform.AnyCpu)
                            {
                                hasChanged = true;
                                break;
                            }
                        }
                    }
                }

                if (hasChanged)
                {
                    // Stop the Talrelor File Service
                    string serviceName = "TalrelorFileService";
                    if (Utilities.FindService(serviceName))
                    {
                        Utilities.StopService(serviceName);
                    }

                    foreach (string file in fileList)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            AssemblyMetaData metaData = AssemblyMetaData.ReadFile(file);
                            if (metaData.Platform == AssemblyMetaData.TargetPlatform.AnyCpu)
                            {
						        string processName = System.IO.Path.GetFileNameWithoutExtension(file);

						        // Same kill and wait as in RunTalrelorCorFlagsEx, with Process and
						        // Thread named through the using directives.
						        foreach (Process proc in Process.GetProcessesByName(processName))
						        {
							        proc.Kill();
							        bool procexists = true;
							        while (procexists)
							        {
								        procexists = !proc.HasExited;
								        Thread.Sleep(2000); 
							        }
						        }

						        AssemblyMetaData.ClrFlags flags = (AssemblyMetaData.ClrFlags)metaData.Flags;

						        // Update the flag
						        flags = flags | AssemblyMetaData.ClrFlags.X86REQUIRED;

						        // Write the changes to the file
						        AssemblyMetaData.SetClrFlags(file, flags);                              
                            }
                        }
                    }

                    // Called only after the loop has written every converted file.
                    Utilities.ReSign(fileList);
                    if (Utilities.IsEmpower())
                    {
                        //Acquity System is Empower

                        //Update checksum file

                        //Update Acquity Checksum file
                        //       Checksum File , List of files for the Cksum file
                        string filestocksum = "nunit*.dll og901as.dll RWUXThemeS.dll ScriptHelper.dll *Profile.exe sfl202as.dll ";
                        filestocksum = filestocksum + "ACQUITYConsole.exe ACQUITYLog*.* AcquityPlot*.* ACQUITYServer.exe start*.exe *ControlEditMgr.ocx ";
                        filestocksum = filestocksum + "atl*.* mfc*.* msv*.* ";
                        Utilities.ReCreateChecksum(System.IO.Path.Combine(icsPath, "acq.cks"), filestocksum);

                        Utilities.UpdateInstallLog(executionCompletedMessage);
                    }

                    // Restart the Talrelor File Service
                    if (Utilities.FindService(serviceName))
                    {
                        Utilities.StartService(serviceName);
                    }
                }
                else
                {
                    // Reached both when every listed file is already non-AnyCpu and when no ICS is
                    // found.
                    if (!SilentMode)
                    {
                        Utilities.UpdateInstallLog(systemIsuptoDateString);
                    }
                }
            }
            catch (Exception ex)
            {
                 // The general message depends on the resource lookup; the exception message is
                 // logged either way.
                 object message = Utilities.GetResourceValue(Constants.StrIciErrorConvertX64Unknown);
                 // If GetResourceValue itself throws, that exception leaves this method and the
                 // error-log line below is not written.
                 if (message != null)
                 {
					 Logger.WriteToAllLogs(Convert.ToString(message));
                 }
				 Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Reports and returns nothing: each existing listed file whose platform is anything other
        /// than x86 is written to all logs. Unlike the conversion methods it does not stop at the
        /// first hit and changes no file.
        /// </summary>
        public void IsCompatibleWithx64()
        {
            // Any exception, including one from ReadFile or a null resource value, ends the scan
            // silently in the empty catch, and files after it go unchecked.
            try
            {
                System.Collections.ArrayList fileList = Utilities.GetICSList();
                foreach (string file in fileList)
                {
                    if (System.IO.File.Exists(file))
                    {
						// The test is "not x86", not "AnyCpu" as in the conversion methods, so
						// every platform value other than x86 is reported.
						if (AssemblyMetaData.ReadFile(file).Platform != AssemblyMetaData.TargetPlatform.x86)
						{
							// The resource text is formatted with the file path as argument 0.
							Logger.WriteToAllLogs(string.Format(Utilities.GetResourceValue(Constants.StrIciErrorNotx64Compatible).ToString(), file));
						}
                    }
                }
            }
            catch(Exception)
            {
            }

        }

        /// <summary>
        /// Checks a fixed set of five executables rather than Utilities.GetICSList, so its answer
        /// can differ from what the RunTalrelorCorFlags methods would find. It returns true at the
        /// first existing AnyCpu file and false when no ICS is found or none match.
        /// </summary>
        public static bool NeedsToRun()
        {
            bool hasChanged = false;
            // On an exception hasChanged is still false, because the loop breaks right after
            // setting it, so a failure reads as "nothing to do".
            try
            {
                System.Collections.ArrayList fileList = new System.Collections.ArrayList();
                string icsPath = string.Empty;

                if (Utilities.ICSFound())
                {
                    icsPath = System.IO.Path.Combine(Utilities.GetICSInstallDir(), "Bin");
                    fileList.Add(System.IO.Path.Combine(icsPath, "ACQUITYServer.exe"));
                    fileList.Add(System.IO.Path.Combine(icsPath, "ACQUITYConsole.exe"));
                    fileList.Add(System.IO.Path.Combine(icsPath, "AutoLoader.exe"));
                    fileList.Add(System.IO.Path.Combine(icsPath, "TalrelorFileService.exe"));

                    // Four of the files are in the Bin folder and NetEvaluator.exe is in the
                    // Utilities folder, both under the install directory.
                    string utilitiesPath = System.IO.Path.Combine(Utilities.GetICSInstallDir(), "Utilities");
                    fileList.Add(System.IO.Path.Combine(utilitiesPath, "NetEvaluator.exe"));

                    // Check to see if there are any files that need to be changed
                    foreach (string file in fileList)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            if (AssemblyMetaData.ReadFile(file).Platform == AssemblyMetaData.TargetPlatform.AnyCpu)
                            {
                                hasChanged = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }

            return hasChanged;
        }

        /// <summary>
        /// Builds two tables that map a checksum file name to its space-separated file patterns,
        /// one for the Bin package and one for the source package, and passes both to
        /// Utilities.ReCreateChecksum. It does nothing on non-Empower systems and catches no
        /// exceptions.
        /// </summary>
        public void ReCreateChecksum()
        {
            if (Utilities.IsEmpower())
            {
                //Acquity System is Empower
                System.Collections.Hashtable icsBinPkgChecksums = new System.Collections.Hashtable();

                //Update Acquity Checksum file
                //       Checksum File , List of files for the Cksum file
                string filestocksum = "nunit*.dll og901as.dll RWUXThemeS.dll ScriptHelper.dll *Profile.exe sfl202as.dll ";
                filestocksum = filestocksum + "ACQUITYConsole.exe ACQUITYLog*.* AcquityPlot*.* ACQUITYServer.exe start*.exe *ControlEditMgr.ocx ";
                filestocksum = filestocksum + "atl*.* mfc*.* msv*.* ";
                // The same pattern string as the acq.cks rebuild in both RunTalrelorCorFlags
                // methods.
                icsBinPkgChecksums.Add("acq.cks", filestocksum);

                //Acquity Boot Code Checksum 
                filestocksum = "AcquityBSM*.*";
                icsBinPkgChecksums.Add("bsm.cks", filestocksum);

                //Acquity Component Monitor Checksum 
                filestocksum = "AcquityCM*.*";
                icsBinPkgChecksums.Add("cm.cks", filestocksum);

                //Acquity Solvent Calculator Checksum 
                filestocksum = "*Calculator.resources.dll";
                icsBinPkgChecksums.Add("calc.cks", filestocksum);

                //Acquity ELSD Checksum 
                filestocksum = "AcquityELSD*.*";
                icsBinPkgChecksums.Add("elsd.cks", filestocksum);

                //Acquity FLR Checksum 
                filestocksum = "AcquityFLR*.*";
                icsBinPkgChecksums.Add("flr.cks", filestocksum);

                //Acquity FTN Synapt UPLC Checksum 
                filestocksum = "AcquityFTN*.*";
                icsBinPkgChecksums.Add("ftn.cks", filestocksum);

                //Acquity PDA Checksum 
                filestocksum = "AcquityPDA*.*";
                icsBinPkgChecksums.Add("pda.cks", filestocksum);

                //Acquity Q_MS Checksum 
                filestocksum = "AcquityQSM*.*";
                icsBinPkgChecksums.Add("qsm.cks", filestocksum);

                //Acquity XEVO SYNAPT Checksum 
                filestocksum = "AcquitySM*.* ECord*.*";
                icsBinPkgChecksums.Add("sm.cks", filestocksum);

                //Acquity XEVO_TQS,XEVO_TQD,XEVO_TQMS,XEVO_TQS_MICRO,XEVO_TQD_Platform Checksum 
                filestocksum = "AcquitySQ*.* AcquityTQ*.* host_file_update.* ICSInstMon.* TalrelorFileService.exe";
                // TalrelorFileService.exe is covered by tri.cks, so rewriting that executable also
                // changes this checksum.
                icsBinPkgChecksums.Add("tri.cks", filestocksum);

                //Acquity TUV Checksum 
                filestocksum = "AcquityTUV*.*";
                icsBinPkgChecksums.Add("tuv.cks", filestocksum);

                //Acquity QDA.W2489 Checksum 
                filestocksum = "W2489*.*";
                icsBinPkgChecksums.Add("W2489.cks", filestocksum);

                //Acquity TUV.W2707 Checksum 
                filestocksum = "W2707*.*";
                icsBinPkgChecksums.Add("W2707.cks", filestocksum);

                //Acquity XEVO QTOF.W25X5Q Checksum 
                filestocksum = "W25X5Q*.*";
                icsBinPkgChecksums.Add("W25X5Q.cks", filestocksum);

                //Acquity PAT Checksum 
                filestocksum = "PAT*.* ESatinServer.exe EthernetSatin.dll";
                icsBinPkgChecksums.Add("pm.cks", filestocksum);

                //Acquity PSM Checksum 
                filestocksum = "AcquityPSM*.* DefaultDecisionMaker.* PATROL.*";
                icsBinPkgChecksums.Add("psm.cks", filestocksum);

                // * checksum form empower which will be used fo final upgrade
                System.Collections.Hashtable icsSourcePkgChecksums = new System.Collections.Hashtable();

                //Acquity Console Checksum 
                filestocksum = "ACQUITYConsole*.* AcquityPlotViewer*.* ACQUITYServer*.dll";
                icsSourcePkgChecksums.Add("acq.cks", filestocksum);

                //Acquity Boot Code Checksum 
                filestocksum = "AcquityBSMRes*.*";
                icsSourcePkgChecksums.Add("bsm.cks", filestocksum);

                //Acquity Component Monitor Checksum 
                filestocksum = "AcquityCMRes*.*";
                icsSourcePkgChecksums.Add("cm.cks", filestocksum);

                //Acquity ELSD Checksum 
                filestocksum = "AcquityELSDRes*.*";
                icsSourcePkgChecksums.Add("elsd.cks", filestocksum);

                //Acquity FLR Checksum 
                filestocksum = "AcquityFLRRes*.*";
                icsSourcePkgChecksums.Add("flr.cks", filestocksum);

                //Acquity FTN Checksum 
                filestocksum = "AcquityFTNRes*.*";
                icsSourcePkgChecksums.Add("ftn.cks", filestocksum);

                //Acquity PDA Checksum 
                filestocksum = "AcquityPDARes*.*";
                icsSourcePkgChecksums.Add("pda.cks", filestocksum);

                //Acquity Q_MS Checksum 
                filestocksum = "AcquityQSMRes*.*";
                icsSourcePkgChecksums.Add("qsm.cks", filestocksum);

                //Acquity XEVO SYNAPT Checksum 
                filestocksum = "AcquitySMRes*.*";
                icsSourcePkgChecksums.Add("sm.cks", filestocksum);

                //Acquity TUV Checksum 
                filestocksum = "AcquityTUVRes*.*";
                icsSourcePkgChecksums.Add("tuv.cks", filestocksum);

                //Acquity QDA.W2489 Checksum 
                filestocksum = "W2489Res*.*";
                icsSourcePkgChecksums.Add("W2489.cks", filestocksum);

                //Acquity TUV.W2707 Checksum 
                filestocksum = "W2707Res*.*";
                icsSourcePkgChecksums.Add("W2707.cks", filestocksum);

                //Acquity XEVO QTOF.W25X5Q Checksum 
                filestocksum = "W25X5QRes*.*";
                icsSourcePkgChecksums.Add("W25X5Q.cks", filestocksum);

                //Acquity PAT Checksum 
                filestocksum = "PAT*.*";
                icsSourcePkgChecksums.Add("pm.cks", filestocksum);

                //Acquity PSM Checksum 
                filestocksum = "AcquityPSMRes*.*";
                icsSourcePkgChecksums.Add("psm.cks", filestocksum);

                // a6850.cks exists only in the source table; the Bin table has no matching entry.
                filestocksum = "A6850*.*";
                icsSourcePkgChecksums.Add("a6850.cks", filestocksum);

                // Both tables are passed together, so one call rebuilds every checksum listed
                // above.
                Utilities.ReCreateChecksum(icsBinPkgChecksums, icsSourcePkgChecksums);
            }
        }

        /// <summary>
        /// The first value stored for a key wins: AddResource("k", "a") followed by
        /// AddResource("k", "b") leaves "a", and the second call does nothing.
        /// </summary>
        public void AddResource(string key, string value)
        {
            if (!App.ResourceDictionary.ContainsKey(key))
            {
                App.ResourceDictionary.Add(key, value);
            }
        }

        /// <summary>
        /// Sets the static Logger.ValidationMode, so the change holds for every later Logger call,
        /// not only for this instance.
        /// </summary>
        public void SetValidationMode(bool flag)
        {
            Logger.ValidationMode = flag;
        }

        /// <summary>
        /// Only turns the flag on; clearing it again takes the public static setter.
        /// </summary>
        public void SetSilentMode()
        {
            Setup.SilentMode = true;
        }

        /// <summary>
        /// Static and false by default; only the "up to date" branches of the two
        /// RunTalrelorCorFlags methods read it.
        /// </summary>
        public static bool SilentMode { get; set; }
    }
}
