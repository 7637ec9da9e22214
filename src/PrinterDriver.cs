/*
 * Prepares the driver folder and reads the model name out of its INF file. InitDriverDirectory
 * unpacks Program.DRIVER_ZIP into Program.DRIVER_DIR only when the folder does not exist yet.
 * GetModelName relies on GetInfFileName finding an .inf file there and returns an empty string
 * otherwise.
 */
using System;
using System.IO;
using System.IO.Compression;
namespace IppInstaller
{
    class PrinterDriver
    {

        public static void InitDriverDirectory()
        {
            // An existing folder is kept as it is even when the zip differs; a missing zip leaves
            // the folder absent.
            if (!Directory.Exists(Program.DRIVER_DIR))
            {               
                if (File.Exists(Program.DRIVER_ZIP))
                {                  
                    ZipFile.ExtractToDirectory(Program.DRIVER_ZIP, Program.DRIVER_DIR);
                }
            }
        }

        public static String GetInfFileName()
        {
            try {
                String[] inf_filenames = Directory.GetFiles(Program.DRIVER_DIR, "*.inf");
                // Takes the first .inf entry that GetFiles returns, and null when there is none or
                // the folder is missing.
                return inf_filenames.Length > 0 ? inf_filenames[0] : null;
            } catch (DirectoryNotFoundException)
            {
            }
            return null;
        }

        public static String GetModelName()
        {
            String ret = String.Empty;
            if (String.IsNullOrEmpty(GetInfFileName()))
            {
                return String.Empty;
            }

            var lines = File.ReadAllLines(GetInfFileName());
            bool manufacturer_section = false;
            bool value_line = false;

            // The first section header after [Manufacturer] starts the model lines; the first line
            // from there holding '=' gives the name, which is the part left of '=' with spaces and
            // quotes trimmed.
            foreach (var line in lines)
            {
                if (line.StartsWith("[Manufacturer]"))
                {
                    manufacturer_section = true;
                    continue;
                } else
                 if (manufacturer_section)
                {
                    if (line.StartsWith("["))
                    {
                        value_line = true;
                    }

                    if (value_line)
                    {
                        if (line.Contains("="))
                        {
                            ret = line.Split('=')[0].Trim().Trim('"');
                            break;
                        }
                    }
                }
            }

            // A %token% name is then looked up: the first line starting with the token and holding
            // '=' gives the text right of '='. Example: %Model1% becomes Model1, and Model1 =
            // "Printer A" yields Printer A.
            if (ret.StartsWith("%") && ret.EndsWith("%"))
            {
                ret = ret.Trim('%');
                foreach (var line in lines)
                {
                    if (line.StartsWith(ret) && line.Contains("="))
                    {
                        ret = line.Split('=')[1].Trim().Trim('"');
                        break;
                    }

                }
            }


            return ret;
        }
       
    }
}
