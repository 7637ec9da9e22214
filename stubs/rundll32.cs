// Stand-in for Windows' print spooler as IppInstaller calls it: "rundll32.exe printui.dll,PrintUIEntry".
// A queue is a key under ...\Print\Printers in the registry (Mono's, under MONO_REGISTRY_PATH), as on Windows.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

static class Rundll32
{
    const string PRINTER_REG_KEY = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers";

    static int Main(string[] args)
    {
        string option(string name)
        {
            int index = Array.IndexOf(args, name);
            return index >= 0 ? args.ElementAtOrDefault(index + 1) : null;
        }
        using (RegistryKey printers = Registry.LocalMachine.CreateSubKey(PRINTER_REG_KEY))
        {
            // /dl /n NAME: delete the queue
            if (args.Contains("/dl"))
            {
                printers.DeleteSubKeyTree(option("/n"), false);
                return 0;
            }
            // /if /b NAME /f INF /r URL /m MODEL: install a queue from the driver's .inf
            if (!args.Contains("/if"))
            {
                return 0;
            }
            string name = option("/b"), inf = option("/f"), model = option("/m");
            if (printers.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return Refuse("The printer " + name + " exists already.");
            }
            if (!File.Exists(inf))
            {
                return Refuse("The driver file " + inf + " was not found.");
            }
            if (model == null || !File.ReadAllText(inf).Contains(model))
            {
                return Refuse("The driver " + inf + " has no model " + model + ".");
            }
            using (RegistryKey queue = printers.CreateSubKey(name))
            using (RegistryKey driverData = queue.CreateSubKey("PrinterDriverData"))
            {
                queue.SetValue("Port", option("/r"));
                queue.SetValue("Printer Driver", model);
                // The driver's defaults: each file in PrinterDriverData beside the .inf
                string defaults = Path.Combine(Path.GetDirectoryName(inf), "PrinterDriverData");
                foreach (string file in Directory.Exists(defaults) ? Directory.GetFiles(defaults) : new string[0])
                {
                    driverData.SetValue(Path.GetFileName(file), File.ReadAllBytes(file), RegistryValueKind.Binary);
                }
            }
        }
        return 0;
    }

    static int Refuse(string message)
    {
        Console.WriteLine(message);
        return 1;
    }
}
