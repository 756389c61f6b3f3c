/*
 * Builds the PKIX trust anchor set from the Root stores of both the current user and the local
 * machine, opened read-only; CertificatesChainValidator uses the set as its trusted roots.
 */
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.X509;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace CryptoProvider.CryptoAPI.Certificates
{
    internal class TrustedRootsProvider
    {
        public static HashSet<TrustAnchor> GetTrustedRoots()
        {
            var rootCertificates = new X509Certificate2Collection();
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                rootCertificates.AddRange(store.Certificates);
            }

            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                rootCertificates.AddRange(store.Certificates);
            }

            var trustAnchors = new HashSet<TrustAnchor>();
            foreach (X509Certificate2 cert in rootCertificates)
            {
                // Each certificate is reparsed from its raw bytes into a BouncyCastle certificate,
                // and the anchor carries no name constraints.
                var cryptoCert = new X509Certificate(cert.RawData);
                trustAnchors.Add(new TrustAnchor(cryptoCert, null));
            }

            return trustAnchors;
        }
    }
}
