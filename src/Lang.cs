/*
 * Maps text keys to English or German strings based on Program.LANGUAGE, returning the key itself
 * when the language or key has no entry. German lookups also rewrite Program.Version, which
 * SetProgramVersion can do on its own without looking up any text.
 */
using System;

namespace IppInstaller
{
    public class Lang
    {
        /// <summary>
        /// English maps only four keys, so under "en" a key such as "label_printer_name" comes back
        /// unchanged as "label_printer_name".
        /// </summary>
        public static string GetText(string txt)
        {
            if (Program.LANGUAGE == "en")
            {
                switch (txt)
                {
                    case "error_admin":
                        return "This application must be run as administrator!";
                    case "printer_already_exists":
                        // The {0} placeholder is for the printer name and must be filled by
                        // formatting the returned string.
                        return "Printer with name \"{0}\" already exists. \n\nPlease choose another printer name.";
                    case "error":
                        return "Error:";
                    case "installation_finished":
                        return "installation finished";
                    default:
                        return txt;
                }
            }

            else if(Program.LANGUAGE == "de")
            {
                // This runs on every German lookup. Repeats do no harm, because after the first
                // call "Printer Installer" is no longer in the string.
                Program.Version = Program.Version.Replace("Printer Installer", "Drucker Installation");

                switch(txt)
                {
                    case "label_printer_name":
                        return "Name des Druckers:";
                    case "label_ipp_server":
                        return "Drucker-URL:";
                    case "label_printer_driver":
                        return "Druckertreiber:";
                    case "cb_install_cert":
                        return "Zertifikat installieren";
                    case "cb_install_driver":
                        return "Druckertreiber installieren";
                    case "btn_install":
                        return "Drucker installieren";
                    case "error_admin":
                        return "Diese Anwendung muss als Administrator ausgeführt werden!";
                    case "printer_already_exists":
                        return "Der Drucker mit dem Namen \"{0}\" existiert bereits. \n\nBitte wählen Sie einen anderen Druckernamen.";
                    case "error":
                        return "Fehler:";
                    case "installation_finished":
                        return "Installation beendet";
                    default:
                        return txt;
                }
            }

            // Reached for any other language code, including null, so the raw key is shown.
            return txt;
        }

        public static void SetProgramVersion()
        {
            if (Program.LANGUAGE == "de")
            {
                Program.Version = Program.Version.Replace("Printer Installer", "Drucker Installation");
            }
        }
    }
}
