/*
 * Wraps registry reads, writes and deletes under HKLM and HKCU, and finds Oracle installations by
 * reading service names and searching keys recursively for ORACLE_HOME values. Methods that take
 * an HK string act only when it is exactly "HKLM" or "HKCU"; any other value does nothing or
 * reports not found. Most methods catch SystemException and return a default such as false, an
 * empty string or the list built so far, so callers cannot tell a missing key from a failure.
 * RegGetOracleHomes fills the static oracleHomes list and returns that same list.
 */
using System;
using System.Collections;
using Microsoft.Win32;

namespace Talrelor.Deployment.ConfigureICSx64
{
    class RegistryUtilEx
    {
        /// <summary>
        /// Filled by RegGetOracleHomes and never cleared here, so repeated calls add to the same
        /// list. Contains skips exact duplicates only.
        /// </summary>
        public static ArrayList oracleHomes = new ArrayList();

        public static ArrayList oracleList = new ArrayList();

        public static ArrayList sidList = new ArrayList();

        public RegistryUtilEx()
        {
        }

        public static bool RegKeyExist(string key)
        {
            bool exists = false; // initialize to not exists by default

            try
            {
                // The key is opened writable, so this also returns false when the key exists but
                // the caller lacks write access, because the resulting SecurityException is
                // caught.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key, true);

                if (null != registryKey)
                {
                    exists = true;

                    registryKey.Close();
                }
                else
                {
                    exists = false;
                }
            }
            catch (SystemException)
            {
            }

            return exists;
        }

        public static bool RegKeyExist(string HK, string key)
        {
            bool exists = false; // initialize to not exists by default

            RegistryKey registryKey = null;

            try
            {
                // The comparison is case-sensitive: "hklm" leaves registryKey null and the method
                // returns false.
                if (HK == "HKLM")
                {
                    registryKey = Registry.LocalMachine.OpenSubKey(key);
                }

                if (HK == "HKCU")
                {
                    registryKey = Registry.CurrentUser.OpenSubKey(key);
                }

                if (null != registryKey)
                {
                    exists = true;
                    registryKey.Close();
                }
                else
                {
                    exists = false;
                }
            }
            catch (SystemException)
            {
            }
            return exists;
        }

        public static void RegDeleteSubKeyTree(string HK, string subKey)
        {
            try
            {
                // A missing key makes DeleteSubKeyTree throw an ArgumentException, which is
                // caught, so the call silently does nothing.
                if (HK == "HKCU")
                    Registry.CurrentUser.DeleteSubKeyTree(subKey);

                if (HK == "HKLM")
                    Registry.LocalMachine.DeleteSubKeyTree(subKey);
            }
            catch (SystemException)
            {
            }
        }

        public static void RegDeleteSubKey(string HK, string subKey)
        {
            try
            {
                // DeleteSubKey throws if the key still has subkeys. The catch swallows that, so
                // the key stays in place without notice.
                if (HK == "HKCU")
                    Registry.CurrentUser.DeleteSubKey(subKey);

                if (HK == "HKLM")
                    Registry.LocalMachine.DeleteSubKey(subKey);
            }
            catch (SystemException)
            {
            }
        }

        public static void RegDeleteValue(string HK, string subKey, string name)
        {
            try
            {
                // If subKey is missing, OpenSubKey returns null and DeleteValue throws a
                // NullReferenceException, which is caught. A missing value name is likewise
                // ignored.
                if (HK == "HKCU")
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, true)) key.DeleteValue(name);

                if (HK == "HKLM")
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, true)) key.DeleteValue(name);
            }
            catch (SystemException)
            {
            }
        }

        public static string RegGetValue(string root, string sub)
        {
            string retStr = String.Empty;

            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(root);
                if (null != key)
                {
                    // A missing value gives null, which Convert.ToString turns into "", so a
                    // missing key and a missing value both return empty. Numeric values come back
                    // as text, for example a DWORD of 1 becomes "1".
                    retStr = Convert.ToString(key.GetValue(sub));
                    key.Close();
                }
            }
            catch (SystemException)
            {
            }

            return retStr;
        }

        public static void RegSetValue(string subKey, string name, string value)
        {
            try
            {
                // CreateSubKey creates any missing keys along the path, or opens the existing one
                // for writing. The value is always stored as a string type.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
                    key.SetValue(name, value, RegistryValueKind.String);
            }
            catch (SystemException)
            {
            }
        }


        public static ArrayList RegGetOracleSIDs()
        {
            string[] nameValues;
            const string rootReg = @"SYSTEM\CurrentControlSet\Services\";
            var lst = new ArrayList();
            
            
            try
            {
                using (RegistryKey services = Registry.LocalMachine.OpenSubKey(rootReg))
                    nameValues = services.GetSubKeyNames();

                if (null != nameValues)
                {
                    for (int i = 0; i < nameValues.Length; i++)
                    {
                        // Contains matches the text anywhere in the service name, not only at its
                        // start.
                        if ((nameValues[i]).Contains(@"OracleService"))
                        {
                            // The prefix is replaced with one marker character, then that first
                            // character is removed. "OracleServiceORCL" becomes "#ORCL" and then
                            // "ORCL".
                            lst.Add(nameValues[i].Replace("OracleService", "#").Remove(0, 1));

                            string imagePathValue = RegGetValue(rootReg + nameValues[i], "ImagePath");
                            imagePathValue.Remove(imagePathValue.ToUpper().IndexOf(@"BIN"));
                        }
                    }
                }
            }
            catch (SystemException syEx)
            {
                // Any exception ends the scan, and the SIDs gathered up to that point are still
                // returned.
                Console.WriteLine(syEx.ToString());
            }

            return lst;
        }

        /// <summary>
        /// Searches depth-first. A key's ORACLE_HOME is returned only if the ORACLE_SID in the same
        /// key equals sid exactly, case included; otherwise each subkey is searched in turn and the
        /// first non-empty result wins. A missing key makes rk null, and the caught exception
        /// yields "".
        /// </summary>
        public static string RegGetOracleHome(string key, string sid)
        {
            string home = String.Empty;
            bool homeFound = false;


            try
            {
                var rk = Registry.LocalMachine.OpenSubKey(key);
                var valueNames = rk.GetValueNames();

                for (int i = 0; i < valueNames.Length; i++)
                {
                    if ("ORACLE_HOME" == valueNames[i])
                    {
                        var v = RegGetValue(key, valueNames[i]);
                        var tmpSid = RegGetValue(key, "ORACLE_SID");

                        if (tmpSid == sid)
                        {
                            home = v;
                            homeFound = true;
                            break;
                        }
                    }
                }

                if (false == homeFound)
                {
                    var subKeys = rk.GetSubKeyNames();
                    for (int i = 0; i < rk.SubKeyCount; i++)
                    {
                        // Each recursive call has its own catch, so an unreadable subkey only
                        // makes that branch return "", and the loop goes on to the next one.
                        var c = RegGetOracleHome(key + @"\" + subKeys[i], sid);
                        if (!String.IsNullOrEmpty(c))
                        {
                            home = c;
                            break;
                        }
                    }
                }
                rk.Close();
            }
            catch (SystemException)
            {
            }


            return home;
        }

        /// <summary>
        /// Get all the OracleHome vlaues in the registry
        /// </summary>
        /// <param name="regKey"></param>
        /// <returns></returns>
        public static ArrayList RegGetOracleHomes(string regKey)
        {

            try
            {
                var rk = Registry.LocalMachine.OpenSubKey(regKey);
                var valueNames = rk.GetValueNames();

                for (int i = 0; i < valueNames.Length; i++)
                {
                    if ("ORACLE_HOME" == valueNames[i])
                    {
                        var v = RegGetValue(regKey, valueNames[i]);
                        if (!oracleHomes.Contains(v))
                        {
                            oracleHomes.Add(v);
                        }
                    }
                }

                var subKeys = rk.GetSubKeyNames();
                for (int i = 0; i < rk.SubKeyCount; i++)
                {
                    // Each recursive call adds its finds straight into the shared oracleHomes
                    // list, so its return value is not needed. A failure in one subtree stops only
                    // that branch.
                    RegGetOracleHomes(String.Format(@"{0}\{1}", regKey, subKeys[i]));
                }
                rk.Close();
            }
            catch (SystemException)
            {
            }

            return oracleHomes;
        }

        public static string[] RegGetSubKeyNames(string root)
        {
            // There is no catch here. A missing root returns null and the NullReferenceException
            // reaches the caller.
            RegistryKey BaseKey = Registry.LocalMachine.OpenSubKey(root);
            return BaseKey.GetSubKeyNames();
        }

    }
}
