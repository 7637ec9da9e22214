/*
 * Finds a .cer file and adds it to the current user's trusted root store, with GetCertFileName
 * picking the file that InstallCertificate then loads.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace IppInstaller
{
    internal class Certificate
    {
        /// <summary>
        /// returns path to first found certificate
        /// search path is "certificates", then main directory
        /// </summary>
        public static string GetCertFileName()
        {
            try
            {
                // Only the first match is used; a missing directory falls through to the next
                // search location, and null comes back when neither location holds a .cer file.
                string[] certs= Directory.GetFiles(Program.CERTIFICATE_DIR, "*.cer");
                if(certs.Length>0) {
                    return certs[0];
                }
            }
            catch(DirectoryNotFoundException) { }
            try {
                string[] certs = Directory.GetFiles(Program.ROOT_DIR, "*.cer");
                if (certs.Length > 0)
                {
                    return certs[0];
                }
            }
            catch(DirectoryNotFoundException) { }
            return(null);
        }

        public static void InstallCertificate()
        {
            // Opened read-write because Add changes the store, and closed once the certificate has
            // been added.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(X509Certificate.CreateFromCertFile(GetCertFileName())));
            store.Close();
        }
    }
}
