using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace GUI
{
    public static class CertificateUtils
    {
        private const string _certSubjectName = "Welvivia Oy";
        private const string _certFileName = "certificate.cer";

        /// <summary>
        /// Copies certificate binary data to a file
        /// </summary>
        /// <param name="fileName">Filename, where certificate will be copied.</param>
        /// <param name="resource">Certificate binary data.</param>
        /// <returns>True, if certificate was successfully extracted. False otherwise.</returns>
        private static bool ExtractCertificate(string fileName, byte[] resource)
        {
            //Delete old certificate (if it exists)
            if (File.Exists(fileName)) File.Delete(fileName);

            // Any exception during writing, such as a null resource or a file that cannot be
            // created, is swallowed and reported as false.
            try
            {
                // CreateNew throws if the file still exists, for example when the delete above
                // failed silently because of a race.
                using (FileStream fileStream = File.Open(fileName, FileMode.CreateNew))
                {
                    //Copy certificate resource data to a file
                    fileStream.Write(resource, 0, resource.Length);
                    fileStream.Flush();
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Adds certificate to Trusted Publisher certificate store. If certificate already exists there, adding
        /// is not performed.
        /// </summary>
        /// <param name="resource">Certificate binary data.</param>
        /// <returns>True, if operation succeeded. False otherwise. Note that "true" will be returned also, if 
        /// certificate already exists in TP store.</returns>
        public static bool AddCertificateToTP(byte[] resource)
        {
            bool operationSucceeded = false;

            // CurrentUser store, so the certificate is trusted only for the signed-in user.
            X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);

            store.Open(OpenFlags.ReadWrite);

            // The store is opened before extraction, and if extraction fails the method returns
            // false without closing it.
            if (ExtractCertificate(_certFileName, resource))
            {
                try
                {
                    // A relative file name, so the file is read from the process's current working
                    // directory.
                    store.Add(new X509Certificate2(X509Certificate.CreateFromCertFile(_certFileName)));
                    operationSucceeded = true;
                }
                catch (Exception exception)
                {
                    // The failure reason goes only to the console; callers see just false.
                    Console.WriteLine(exception.Message);
                    operationSucceeded = false;
                }
                finally
                {
                    store.Close();
                }
            }
            return operationSucceeded;
        }
    
        /// <summary>
        /// Checks, if TP store contains Welvivia Oy certificate.
        /// </summary>
        /// <returns>True, if TP store contains certificate made for Welvivia Oy. False otherwise</returns>
        public static bool CheckIfWelviviaCertificateIsInTPCertificateStore()
        {
            X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);

            store.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certificates = store.Certificates;

            // Matches on the subject prefix only, so any certificate whose subject starts with
            // this common name counts, whatever its key or issuer. The _certSubjectName constant
            // is not used here.
            bool result = certificates.Cast<X509Certificate2>().Any(x509 => x509.Subject.StartsWith("CN=Welvivia Oy"));

            store.Close();
            
            return result;
        }

    }
}
