/*
 * Turns on the JobEndPjl setting for a printer queue and forces its ModelSelection value to
 * Weisshorn. Both settings sit as XML text inside binary values under the queue's
 * PrinterDriverData registry key, and the class can also report or check them. Binary values are
 * read as Latin-1 strings, edited with plain string search and replace, and written back byte for
 * byte. Two values, TOSH_REG_VALUE_1 and TOSH_REG_VALUE_2, are handled alike: the first must
 * exist, and the second is edited when it can be. A second path runs PowerShell to change the same
 * flag inside a printer property, or to load that property from a file, passing the queue name in
 * an environment variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace IppInstaller
{
    public class JobEndPjl
    {
        /**
         * It doesn't exist in the tosh_* registry key! When it is written to the key is created. Read while the printer is created from the TOSHPrinterDefaultsPSettings
         */
        private const string TOSH_REG_VALUE_1 = "TOSHPrinterDefaultsPSettings";

        /// <summary>
        /// Second settings value, edited and checked like TOSH_REG_VALUE_1, but EnableJobEndPjl
        /// goes on without it.
        /// </summary>
        private const string TOSH_REG_VALUE_2 = "TOSHPrinterInstallDefaultsPSettings";

        /// <summary>
        /// The three item prefixes stop at the opening quote of the value, so Contains on them
        /// matches an item whatever value it holds.
        /// </summary>
        private const string jobEndPjlString = "<Item id=\"JobEndPjl\" value=\"";

        private const string modelSelectionString = "<Item id=\"ModelSelection\" value=\"";

        private const string modelMpsEnable = "<Item id=\"model_MPS_enable\" value=\"";

        /// <summary>
        /// Full key name that starts with the HKEY_LOCAL_MACHINE root name, as Registry.GetValue
        /// and Registry.SetValue require; GetRegistryKey puts the queue name into {0}.
        /// </summary>
        private static string TOSH_PRINTER_REG_KEY = Registry.LocalMachine.ToString() + "\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers\\{0}\\PrinterDriverData";

        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE for use with OpenSubKey; each subkey name under it is a
        /// queue name.
        /// </summary>
        private static string PRINTER_REG_KEY = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers";

        public static void Test()
        {
            // Builds the report for a fixed queue name and discards the result.
            ShowJobEndPjl("tosh_1");
        }

        /// <summary>
        /// Rewrites both settings values of the queue so that JobEndPjl is True and ModelSelection
        /// is Weisshorn.
        /// </summary>
        public static void EnableJobEndPjl(string queueName)
        {
            
            // A missing first value stops the whole operation before anything is written.
            String s = ReadBinaryFromRegistryAsString(GetRegistryKey(queueName), TOSH_REG_VALUE_1);
            if (s == null)
            {
                throw new Exception("Registry Value " + GetRegistryKey(queueName) + "\\" + TOSH_REG_VALUE_1 + " not found.");
            }
            
            // Throws when either item is missing, so in that case the first value is left
            // untouched.
            s = ReplaceJobEndPjlStrings(s);
            WriteStringToRegistryAsBinary(GetRegistryKey(queueName), TOSH_REG_VALUE_1, s);
            
            // The second value is optional: its absence, a missing item or a failed write are all
            // swallowed, and the first value stays changed.
            try
            {
                s = ReadBinaryFromRegistryAsString(GetRegistryKey(queueName), TOSH_REG_VALUE_2);
                if (s == null)
                {
                    throw new Exception("Registry Value " + GetRegistryKey(queueName) + "\\" + TOSH_REG_VALUE_2 + " not found.");
                }

                s = ReplaceJobEndPjlStrings(s);
                WriteStringToRegistryAsBinary(GetRegistryKey(queueName), TOSH_REG_VALUE_2, s);
            } 
            catch (Exception)
            {
            }     
            
        }

        public static String ShowJobEndPjl(string queueName)
        {
            // Builds a text report with two sections, one per value, each holding its full path, a
            // blank line, then the indented XML or a "Can't read" note when the value is absent or
            // empty.
            String ret = String.Empty;

            ret += GetRegistryKey(queueName) + "\\" + TOSH_REG_VALUE_1 + Environment.NewLine + Environment.NewLine;
            String val = ReadBinaryFromRegistryAsString(GetRegistryKey(queueName), TOSH_REG_VALUE_1);
            // PrintXML returns an empty string when the text is not well-formed XML, so the
            // section then shows only the path.
            ret += string.IsNullOrEmpty(val) ? "Can't read " + TOSH_REG_VALUE_1 : PrintXML(val);

            ret += Environment.NewLine + Environment.NewLine + Environment.NewLine;

            ret += GetRegistryKey(queueName) + "\\" + TOSH_REG_VALUE_2 + Environment.NewLine + Environment.NewLine;
            val = ReadBinaryFromRegistryAsString(GetRegistryKey(queueName), TOSH_REG_VALUE_2);
            ret += string.IsNullOrEmpty(val) ? "Can't read " + TOSH_REG_VALUE_2 : PrintXML(val);
      
            return ret;
        }

        /**
         * Return the queues from the established printers list
         */ 
        public static List<String> GetQueues()
        {
            List<String> ret = new List<string>();             
            // Lists every subkey name of the printers key, whatever settings the queue holds.
            RegistryKey printerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PRINTER_REG_KEY);
            foreach (string s in printerKey.GetSubKeyNames())
            {
                try
                {
                    ret.Add(s);
                }
                catch (Exception ex)
                {
                    Logger.Error("Error while reading " + s + " Exception= " + ex?.ToString());
                }
            } 
            printerKey.Close();
            return ret;
        }

        /**
         * Return the Tosh queues from the established printers list
         */ 
        public static List<String> GetToshQueues()
        {
            List<String> ret = new List<string>();
            RegistryKey printerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PRINTER_REG_KEY);
            foreach (string s in printerKey.GetSubKeyNames())
            {
                try
                {
                    // A queue counts only when its first settings value exists and is non-empty; a
                    // queue whose read fails is logged and skipped, and the scan goes on.
                    String val = ReadBinaryFromRegistryAsString(GetRegistryKey(s), TOSH_REG_VALUE_1); 
                    if (!String.IsNullOrEmpty(val))
                    {
                       ret.Add(s);
                    }                    
                }
                catch (Exception ex)
                {
                    Logger.Error("Error while reading " + s + " Exception= " + ex?.ToString());
                }

            }
            printerKey.Close();
            return ret;
        }

        public static JobEndPjlCheck CheckJobEndPjl(String queueName)
        {
            // Each field is tri-state: null when the value is missing or empty, or when the item
            // isn't found in it.
            JobEndPjlCheck jobEndPjlStatus = new JobEndPjlCheck();

            String val = ReadBinaryFromRegistryAsString(GetRegistryKey(queueName), TOSH_REG_VALUE_1);
            if (string.IsNullOrEmpty(val))
            {
                jobEndPjlStatus.DefaultsPSettingsJobEndPjl = null;
                jobEndPjlStatus.DefaultsPSettingsModelSelection = null;
            }
            else
            {
               // True is tested before False, so a value holding both forms reads as true; any
               // other JobEndPjl value, or the element written with other spacing, reads as null.
               if (val.Contains("<Item id=\"JobEndPjl\" value=\"True\"/>"))
                {
                    jobEndPjlStatus.DefaultsPSettingsJobEndPjl = true;
                } else if (val.Contains("<Item id=\"JobEndPjl\" value=\"False\"/>"))
                {
                    jobEndPjlStatus.DefaultsPSettingsJobEndPjl = false;
                } else
                {
                    jobEndPjlStatus.DefaultsPSettingsJobEndPjl = null;
                }
               // ModelSelection is true only for Weisshorn, false for any other value (found
               // through the prefix), and null when the item is missing.
               if (val.Contains("<Item id=\"ModelSelection\" value=\"Weisshorn\"/>"))
                {
                    jobEndPjlStatus.DefaultsPSettingsModelSelection = true;
                } else if (val.Contains(modelSelectionString))
                {
                    jobEndPjlStatus.DefaultsPSettingsModelSelection = false;
                } else
                {
                    jobEndPjlStatus.DefaultsPSettingsModelSelection = null;
                }
            }           

            // The same tests run on the second value and fill the Install fields.
            val = ReadBinaryFromRegistryAsString(GetRegistryKey(queueName), TOSH_REG_VALUE_2);
            if (string.IsNullOrEmpty(val))
            {
                jobEndPjlStatus.InstallDefaultsPSettingsJobEndPjl = null;
                jobEndPjlStatus.InstallDefaultsPSettingsModelSelection = null;
            }
            else
            {
                if (val.Contains("<Item id=\"JobEndPjl\" value=\"True\"/>"))
                {
                    jobEndPjlStatus.InstallDefaultsPSettingsJobEndPjl = true;
                }
                else if (val.Contains("<Item id=\"JobEndPjl\" value=\"False\"/>"))
                {
                    jobEndPjlStatus.InstallDefaultsPSettingsJobEndPjl = false;
                }
                else
                {
                    jobEndPjlStatus.InstallDefaultsPSettingsJobEndPjl = null;
                }
                if (val.Contains("<Item id=\"ModelSelection\" value=\"Weisshorn\"/>"))
                {
                    jobEndPjlStatus.InstallDefaultsPSettingsModelSelection = true;
                }
                else if (val.Contains(modelSelectionString))
                {
                    jobEndPjlStatus.InstallDefaultsPSettingsModelSelection = false;
                }
                else
                {
                    jobEndPjlStatus.InstallDefaultsPSettingsModelSelection = null;
                }
            }

            return jobEndPjlStatus;
        }

        /**
         *  Iterate over the attributes of the printer, find the jobEndPjl attribute and change its value to True (if needed). Also change the modelselection for Toshiba printers.
         *  It also works for bi-di printers 
         */ 
        private static string ReplaceJobEndPjlStrings(String s)
        {

            // Both items must be present, otherwise this throws and the caller writes nothing
            // back.
            if (!s.Contains(jobEndPjlString))
            {
                throw new Exception("Can't find string to replace: " + jobEndPjlString);
            }

            if (!s.Contains(modelSelectionString))
            {
                throw new Exception("Can't find string to replace: " + modelSelectionString);
            }

            // Only the exact False form changes and True stays as it is, so running this again on
            // its own output gives the same text.
            s = s.Replace("<Item id=\"JobEndPjl\" value=\"False\"/>", "<Item id=\"JobEndPjl\" value=\"True\"/>");

            // Example: for value="X"/> idx points just after the opening quote and tail_idx at the
            // quote of "/>, so head + Weisshorn + tail gives value="Weisshorn"/>. Only the first
            // ModelSelection item changes, and a closing "/> must follow it.
            int idx = s.IndexOf(modelSelectionString) + modelSelectionString.Length;
            String head = s.Substring(0, idx);
            int tail_idx = s.IndexOf("\"/>", idx);
            String tail = s.Substring(tail_idx, s.Length - tail_idx);
            s = head + "Weisshorn" + tail;

            return s;
        }
   

        /**
         * Read registry value as binary array and convert it to a string
         */ 
        private static String ReadBinaryFromRegistryAsString(String keyName, String valueName)
        {
            // Registry.GetValue returns the given default null when the key or value is missing; a
            // value that is not binary makes the cast throw.
            byte[] rawPrefsAsByte = (byte[])Microsoft.Win32.Registry.GetValue(keyName, valueName, null);
            if (rawPrefsAsByte == null)
            {
                return null;                
            }
            // Each byte maps to the character of the same code (Latin-1), so writing the string
            // back gives the same bytes.
            return Encoding.GetEncoding("ISO-8859-1").GetString(rawPrefsAsByte);
        }

        /**
         * Convert string to binary array and write it to the registry 
         */ 
        private static void WriteStringToRegistryAsBinary(String keyName, String valueName, String value)
        {
            
            // Each character becomes two hex digits and each pair is parsed back into one byte, so
            // codes 0 to 255 map to the byte of the same number, the inverse of the Latin-1 read.
            // Example: "<I" gives "3c49", then bytes 0x3C and 0x49.
            string hex = "";
          
            foreach (char s in value)
            {
                hex = hex + string.Format("{0:x2}", (int)s);
              
            }
           
            byte[] raw = Enumerable.Range(0, hex.Length)
             .Where(x => x % 2 == 0)
             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
             .ToArray();

            // Registry.SetValue creates the key when it is missing and replaces the whole value.
            Microsoft.Win32.Registry.SetValue(keyName, valueName, raw, RegistryValueKind.Binary);

            return;
        }

        /** 
         * Return Printer PrinterDriverData registry key from the printer's name 
         */
        private static string GetRegistryKey(string queueName)
        {
            return String.Format(TOSH_PRINTER_REG_KEY, queueName);
        }

        private static string PrintXML(String xml)
        {
            string result = "";

            // The writer puts the reparsed document, indented, into a memory buffer that is then
            // read back as text.
            MemoryStream mStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(mStream, System.Text.Encoding.Unicode);
            XmlDocument document = new XmlDocument();

            try
            {
                // Load the XmlDocument with the XML.
                document.LoadXml(xml);

                writer.Formatting = System.Xml.Formatting.Indented;

                document.WriteContentTo(writer);
                writer.Flush();
                mStream.Flush();

                // Have to rewind the MemoryStream in order to read
                // its contents.
                mStream.Position = 0;

                // Read MemoryStream contents into a StreamReader.
                StreamReader sReader = new StreamReader(mStream);

                // Extract the text from the StreamReader.
                result = sReader.ReadToEnd();
            }
            catch (XmlException ex)
            {
                Logger.Error("Error while formal XML. XmlException= " + ex?.ToString());
            }

            // These closes run on the success path and after an XmlException; any other exception
            // skips them and propagates.
            mStream.Close();
            writer.Close();

            return result;
        }

   
        public static void EnableJobEndPjlWithPrinterProperties(string queueName)
        {
            using (var process = new Process())
            {
                // The script first requires exactly one printer with the name and exactly one
                // string property with the given name. When that text holds a "JobEndPjl" key not
                // already set to "True", a regex with look-behind and look-ahead turns only that
                // False into True. In the C# string, \\\" becomes \" so PowerShell receives
                // literal quotes inside the quoted command, and backticks escape quotes inside its
                // own strings.
                process.StartInfo.FileName = "powershell.exe";

                /*
                 * Exit with exitcode:
                 *  Success          ->  0
                 *  
                 *  2001             ->  printer not found
                 *  2002             -> printer has no 'ToshibaPrinterProperties' property
                 *  2003             -> printer property has no 'JobEndPjl' subproperty
                 *  2004             -> no need to change (already set)
                */
                process.StartInfo.Arguments = 
                    "-executionpolicy bypass -command \""
                      + "If (@(Get-Printer | Where-Object { $_.Name -eq $env:IPP_QUEUE_NAME }).Length -ne 1) { Exit 2001 }" 
                      + " Elseif (@(Get-PrinterProperty -PrinterName $env:IPP_QUEUE_NAME |"
                      +     " Where-Object { ($_.PropertyName -eq \\\"ToshibaPrinterProperties\\\") -and ($_.Type -eq \\\"String\\\") }).Length -ne 1) { Exit 2002 }"
                      + " Else { $oldValue = $(Get-PrinterProperty -PrinterName $env:IPP_QUEUE_NAME -PropertyName \\\"ToshibaPrinterProperties\\\").Value;"
                      +   " If (-not $oldValue.Contains(\\\"`\\\"JobEndPjl`\\\"\\\")) { Exit 2003 }"
                      +   " Elseif ($oldValue.Contains(\\\"`\\\"JobEndPjl`\\\": `\\\"True`\\\"\\\")) { Exit 2004 }"
                      +   " Else { Set-PrinterProperty -PrinterName $env:IPP_QUEUE_NAME -PropertyName \\\"ToshibaPrinterProperties\\\""
                      +    " -Value $($oldValue -replace '(?<=\\\"JobEndPjl\\\": \\\")False(?=\\\")','True'); Exit 0; } }\""
                    ;

                // The logged command holds no queue name, because the script reads the name from
                // IPP_QUEUE_NAME.
                Logger.Info("Command line: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);

                // Passing the name through the environment keeps quotes and other special
                // characters in it out of the command text. A null name becomes empty, which
                // matches no printer and ends with exit code 2001.
                process.StartInfo.EnvironmentVariables["IPP_QUEUE_NAME"] = queueName ?? "";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = false;
                process.Start();

                // After one minute the process is killed and an exception thrown; no exit code
                // throws, and failures are only logged.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new Exception("Can't change printer's setting. Timeout (1 minute) reached.");
                }

                switch (process.ExitCode)
                {

                    case 0:
                        Logger.Info("Printer's setting was changed successfully");
                        break;

                    case 2001:
                        Logger.Error("Can't change printer's setting. The printer wasn't found");
                        break;

                    case 2002:
                        Logger.Error("Can't change printer's setting. The printer has no 'ToshibaPrinterProperties' property");
                        break;

                    case 2003:
                        Logger.Error("Can't change printer's setting. The printer property has no 'JobEndPjl' subproperty");
                        break;

                    case 2004:
                        Logger.Info("Don't have to change printer's setting. It's already set");
                        break;

                    default:
                        Logger.Error("Change printer's setting process returned unknown exitcode: " + process.ExitCode);
                        break;

                }

            }


        }


        public static void ImportPrinterProperties(string queueName)
        {

            using (var process = new Process())
            {
                // The value comes from Get-Content on Program.PROPERTIES_FILE, whose path is
                // spliced into the command between escaped quotes, while the queue name again
                // comes from IPP_QUEUE_NAME.
                process.StartInfo.FileName = "powershell.exe";

                /*
                 * Exit with exitcode:
                 *  Success          ->  0
                */
                process.StartInfo.Arguments =
                    "-executionpolicy bypass -command \""
                      + "Set-PrinterProperty -PrinterName $env:IPP_QUEUE_NAME -PropertyName \\\"ToshibaPrinterProperties\\\""
                    + " -Value $(Get-Content \\\"" + Program.PROPERTIES_FILE + "\\\")" +"\""
            ;

                Logger.Info("Command line: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);

                process.StartInfo.EnvironmentVariables["IPP_QUEUE_NAME"] = queueName ?? "";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = false;
                process.Start();

                // Same one-minute limit as above; a nonzero exit is only logged, never thrown.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new Exception("Can't set printer's properties. Timeout (1 minute) reached.");
                }

                if (process.ExitCode == 0)
                {
                    Logger.Info("Printer's properties were changed successfully");
                }
                else
                {
                    Logger.Error("Change printer's properties process returned unknown exitcode: " + process.ExitCode);
                }

            }


        }


    }
}
