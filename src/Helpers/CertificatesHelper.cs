/*
 * Adds, finds and removes X.509 certificates in the local machine certificate stores, using
 * TrustedPeople for the installation and removal entry points. Each operation opens its own
 * X509Store, works on it and closes it, so no store handle is shared between calls. Certificates
 * come either from a file next to the executable or from an embedded manifest resource. Lookups
 * use subject name or thumbprint and also match invalid certificates, because validOnly is false.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace PrineRel.Helpers
{
    internal class CertificatesHelper
    {
        /// <summary>
        /// Relative path resolved against the application base directory, so the certificate file
        /// has to ship in a Certs folder beside the executable.
        /// </summary>
        private const string CertsDorvafenComAuCer = @"Certs\gateway.example.cer";

        public static void InstallDorvafenCertificate()
        {
            var certificatesHelper = new CertificatesHelper();

            var certSourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CertsDorvafenComAuCer);

            LogHelper.WriteInfo($"Installing certificate from {certSourcePath}");
            // certSourcePath is already rooted, so this second Path.Combine returns it unchanged
            // and the file read is the one logged above.
            certificatesHelper.InstallCertificate(StoreName.TrustedPeople, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, certSourcePath));
        }

        /// <summary>
        /// Removes every certificate in LocalMachine TrustedPeople that matches findValue under
        /// findType (subject name by default); finding nothing is not an error and leaves the store
        /// unchanged.
        /// </summary>
        public static void RemoveAllCertificates(string findValue, X509FindType findType = X509FindType.FindBySubjectName)
        {
            const StoreName storeName = StoreName.TrustedPeople;

            // Deleting all certificates with subject
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);

            // validOnly is false, so expired or untrusted certificates are matched and removed as
            // well.
            var results = store.Certificates.Find(findType, findValue, validOnly: false);
            if (results?.Count > 0)
            {
                var certificatesEnumerator = results.GetEnumerator();
                // Iterates the separate collection returned by Find, so removing each certificate
                // from the store does not disturb this loop.
                while (certificatesEnumerator.MoveNext())
                {
                    var cert = certificatesEnumerator.Current;

                    LogHelper.WriteInfo($"Removing certificate {cert.FriendlyName} with thumbprint {cert.Thumbprint}");
                    store.Remove(cert);
                }
            }

            store.Close();
        }

        /// <summary>
        /// Loads the certificate from a file path (a relative path resolves against the current
        /// directory) and adds it to the machine store.
        /// </summary>
        public void InstallCertificate(StoreName storeName, string certificateFileName)
        {
            var cert = new X509Certificate2(certificateFileName);
            InstallCertificate(storeName, cert);
        }

        /// <summary>
        /// Writes into the LocalMachine location of the given store, so the process needs rights to
        /// modify machine certificate stores.
        /// </summary>
        public void InstallCertificate(StoreName storeName, X509Certificate2 cert)
        {
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);

            store.Close();
        }

        public X509Certificate2 LoadFromResource(string resourceFile)
        {
            // The resource name is scoped by this class's namespace through GetType(), so
            // resourceFile is only the last part of the name; a missing resource gives null and is
            // turned into an exception.
            using (var strm = Assembly.GetExecutingAssembly().GetManifestResourceStream(GetType(), resourceFile))
            {
                if (strm == null)
                {
                    throw new Exception(
                        $"could not load cert: {resourceFile}");
                }

                // Copies the whole stream one byte at a time into a buffer sized from the stream
                // length, then imports those bytes as the certificate.
                var file = new byte[strm.Length];
                for (int i = 0; i < strm.Length; i++)
                {
                    file[i] = (byte)strm.ReadByte();
                }

                var cert = new X509Certificate2();
                cert.Import(file);

                return cert;
            }
        }

        /// <summary>
        /// Removes exactly one TrustedPeople certificate by thumbprint: several matches throw
        /// without removing anything, no match prints a console warning and returns, and the
        /// finally block closes the store on every path.
        /// </summary>
        public static void RemoveOldPublicKeyCert(string thumbprint)
        {
            var storeMachineCertTP = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);

            try
            {
                storeMachineCertTP.Open(OpenFlags.ReadWrite);

                var existingCollection = storeMachineCertTP.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    thumbprint,
                    false);

                if (existingCollection.Count > 1)
                {
                    throw new Exception("More than one public key cert found by thumb print.");
                }
                
                if (existingCollection.Count == 0)
                {
                    Console.WriteLine($"WARNING:  No public key cert found.  Continuing...");
                    return;
                }

                var certificate = existingCollection[0];
                storeMachineCertTP.Remove(certificate);
            }
            finally
            {
                storeMachineCertTP.Close();
            }
            
        }

        public bool CheckCertExistByThumbPrint(string thumbprint, StoreLocation sl, StoreName sn)
        {
            var storeMachineCertTp = new X509Store(sn, sl);
            try
            {
                storeMachineCertTp.Open(OpenFlags.ReadWrite);

                var existingCollection = storeMachineCertTp.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    thumbprint,
                    false);

                // True only when exactly one certificate has the thumbprint; zero or several
                // matches both give false.
                return existingCollection.Count == 1;
            }
            finally
            {
                storeMachineCertTp.Close();
            }
        }

        /// <summary>
        /// Checks LocalMachine TrustedPeople, the same store used by the install and remove
        /// methods.
        /// </summary>
        public bool CheckCertExistByThumbPrint(string thumbprint)
        {
            return CheckCertExistByThumbPrint(thumbprint, StoreLocation.LocalMachine, StoreName.TrustedPeople);
        }
    }
}
