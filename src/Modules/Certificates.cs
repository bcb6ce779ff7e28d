using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Garvifen.Terminal.Modules
{
    /// <summary>
    /// The terminal's certificate in the current user's personal store, and the terminal id in its common name.
    /// </summary>
    public static class Certificates
    {
        public static X509Certificate2 GetTerminalCertificate()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Cast<X509Certificate2>().FirstOrDefault(x => x.HasPrivateKey);
            }
            finally
            {
                store.Close();
            }
        }

        public static int GetTerminalID()
        {
            var commonName = GetTerminalCertificate()?.GetNameInfo(X509NameType.SimpleName, false);

            return int.TryParse(commonName, out var id) ? id : -1;
        }
    }
}
