// Stand-in for Microsoft.Web.Services2.Security.X509 (WSE 2.0, not served): only the members that
// CertificateLoader calls, doing the work over System.Security.Cryptography.X509Certificates.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Web.Services2.Security.X509
{
    public class X509CertificateStore
    {
        private readonly X509Store _store;

        private X509CertificateStore(X509Store store)
        {
            _store = store;
        }

        public static X509CertificateStore LocalMachineStore(string storeName)
        {
            return new X509CertificateStore(new X509Store(storeName, StoreLocation.LocalMachine));
        }

        public void OpenRead()
        {
            _store.Open(OpenFlags.ReadOnly);
        }

        public IEnumerable<X509Certificate> Certificates =>
            _store.Certificates.Cast<X509Certificate2>().Select(c => new X509Certificate(c)).ToList();

        public void Close()
        {
            _store.Close();
        }
    }

    public class X509Certificate : System.Security.Cryptography.X509Certificates.X509Certificate
    {
        private readonly X509Certificate2 _certificate;

        public X509Certificate(X509Certificate2 certificate) : base(certificate)
        {
            _certificate = certificate;
        }

        public string FriendlyDisplayName => _certificate.FriendlyName;

        public string SimpleDisplayName => _certificate.GetNameInfo(X509NameType.SimpleName, false);
    }
}
