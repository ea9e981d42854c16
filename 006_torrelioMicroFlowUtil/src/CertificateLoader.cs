/*
 * Loads X.509 certificates from a password-protected file or from the local machine's personal
 * store, and caches them by name in a shared instance. LoadCertificateOnStore checks the
 * name-keyed cache first. On a miss it either reads the file through FileToByteArray or scans the
 * store for a matching display name, then caches what it finds. LoadX509Certificate is a separate,
 * uncached lookup in the same store through the System.Security API. One static lock guards
 * instance creation and every cache access.
 */
using Microsoft.Web.Services2.Security.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace torrelio.MicroFlow.Util
{
    public class CertificateLoader
    {
        private static CertificateLoader _instance;

        public static CertificateLoader Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance != null)
                    {
                        return _instance;
                    }
                    _instance = new CertificateLoader();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Keyed by certName alone, so a later call with the same name gets the cached certificate
        /// even if the directory, password or useDirectory differ.
        /// </summary>
        private IDictionary<string, X509Certificate2> _certificates = new Dictionary<string, X509Certificate2>();

        /// <summary>
        /// Returns null when no store certificate has a friendly or simple display name exactly
        /// equal to certName. Such misses are not cached, so each one rescans the store.
        /// </summary>
        public X509Certificate2 LoadCertificateOnStore(string certName, string directoryCertificate, string passwordCertificate, bool useDirectory)
        {
            X509Certificate2 _certificate;

            // Only the lookup is locked, so two threads that miss at once may both load, and the
            // later write replaces the cache entry.
            lock (_lock)
            { _certificates.TryGetValue(certName, out _certificate); }

            if (_certificate != null)
            {
                return _certificate;
            }

            var store = X509CertificateStore.LocalMachineStore("My");
            store.OpenRead();

            try
            {
                if(useDirectory)
                {
                    var certificate = new X509Certificate2(FileToByteArray(directoryCertificate), passwordCertificate, X509KeyStorageFlags.Exportable);
                    
                    lock(_lock)
                    { _certificates[certName] = certificate; }

                    _certificate = certificate;
                    return _certificate;
                }

                foreach (Microsoft.Web.Services2.Security.X509.X509Certificate certificateToFind in store.Certificates)
                {
                    // The first store certificate whose name matches wins, and it is wrapped in an
                    // X509Certificate2 before caching.
                    if (certificateToFind.FriendlyDisplayName.Equals(certName) || certificateToFind.SimpleDisplayName.Equals(certName))
                    {
                        var certificate = new X509Certificate2(certificateToFind);
                        lock (_lock)
                        { _certificates[certName] = certificate; }

                        _certificate = certificate;
                        return _certificate;
                    }
                }
            }
            finally
            {
                // A failure while closing is swallowed so it cannot replace the result or an
                // exception thrown in the try.
                try { store.Close(); } catch { store = null; }
            }

            return _certificate;
        }

        /// <summary>
        /// Tries the subject's simple name first and falls back to the friendly name only when no
        /// simple-name match exists; returns null when neither matches.
        /// </summary>
        public static X509Certificate LoadX509Certificate(string friendlyName)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            var cert = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c =>
                c.GetNameInfo(X509NameType.SimpleName, false) == friendlyName);

            if (cert == null)
            {
                cert = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c => c.FriendlyName == friendlyName);
            }

            store.Close();

            return cert;
        }

        /// <summary>
        /// Any error opening or reading the file is swallowed and null is returned. The length from
        /// FileInfo is cast to Int32 for ReadBytes.
        /// </summary>
        public byte[] FileToByteArray(string _FileName)
        {
            byte[] _Buffer = null;

            try
            {
                FileStream _FileStream = new FileStream(_FileName, FileMode.Open, FileAccess.Read);

                BinaryReader _BinaryReader = new BinaryReader(_FileStream);

                long _TotalBytes = new FileInfo(_FileName).Length;

                _Buffer = _BinaryReader.ReadBytes((Int32)_TotalBytes);

                _FileStream.Close();
                _FileStream.Dispose();
                _BinaryReader.Close();
            }
            catch {}

            return _Buffer;
        }

        /// <summary>
        /// Declared last, but static initializers run before any static member is used, so Instance
        /// and the cache can rely on it.
        /// </summary>
        private static object _lock = new object();
    }
}
