/*
 * Checks both uninstall modes on a built copy: uninstall clears the app folder of everything but
 * the executable, and then the executable too; uninstallall also removes the queue and the folder
 * itself. Each test reads the event log for the closing message.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace IppInstaller.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void UninstallRemovesTheProgramFiles()
        {
            var installer = new Installer();
            installer.Driver("Test Printer");
            installer.Config = "server=http://127.0.0.1:631/q\nname=Q\n";
            Directory.CreateDirectory(Path.Combine(installer.App, "driver"));
            File.WriteAllText(Path.Combine(installer.App, "driver", "printer.inf"), "");

            Assert.Equal(0, installer.Run("uninstall"));

            // Right after exit only the executable is left; the check five seconds later expects
            // it gone, so it is removed after the program has ended.
            Assert.Equal(new[] { installer.Exe }, Directory.GetFileSystemEntries(installer.App));
            Assert.Contains("bririTo IPP Printer Installer v2.0.2 uninstalled.", installer.EventLog);
            Thread.Sleep(5000);
            Assert.Empty(Directory.GetFileSystemEntries(installer.App));
        }

        [Fact]
        public void UninstallAllRemovesTheQueueAndTheProgram()
        {
            var installer = new Installer("bririTo Printer");
            installer.Driver("Test Printer");
            Assert.Equal(0, installer.Run("server=http://127.0.0.1:631/q", "name=Q", "silent"));
            Assert.True(Directory.Exists(installer.Queue("Q")));

            // Installed first through a silent run, so there is a real queue Q to remove.
            Assert.Equal(0, installer.Run("uninstallall", "name=Q"));

            Assert.False(Directory.Exists(installer.Queue("Q")));
            Assert.Contains("Printer Q removed and bririTo IPP Printer Installer v2.0.2 uninstalled.", installer.EventLog);
            Thread.Sleep(5000);
            Assert.False(Directory.Exists(installer.App));
        }
    }
}
