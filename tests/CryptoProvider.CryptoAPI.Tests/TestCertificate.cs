using Ascon.Pilot.SDK;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// The tests share the user's certificate stores, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CryptoProvider.CryptoAPI.Tests
{
    /// <summary>
    /// A self-signed RSA certificate made for one test; every store entry it gets is removed on
    /// Dispose.
    /// </summary>
    internal sealed class TestCertificate : ICertificate, IDisposable
    {
        private const string TIME_STAMPING_OID = "1.3.6.1.5.5.7.3.8";
        private readonly List<StoreName> _stores = new List<StoreName>();

        public TestCertificate(string name, DateTimeOffset notBefore, DateTimeOffset notAfter, bool timeStamping = false)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest($"CN={name}, O=Tests", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (timeStamping)
            {
                // A time-stamp authority's certificate must carry only this usage, as a critical extension.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(TIME_STAMPING_OID) }, true));
            }
            Certificate = request.CreateSelfSigned(notBefore, notAfter);
        }

        public TestCertificate(string name) : this(name, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1))
        {
        }

        public X509Certificate2 Certificate { get; }

        public string Thumbprint => Certificate.Thumbprint;

        /// <summary>
        /// My gets the private key too, Root only the certificate.
        /// </summary>
        public TestCertificate AddTo(params StoreName[] storeNames)
        {
            foreach (var storeName in storeNames)
            {
                using var store = new X509Store(storeName, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(storeName == StoreName.My ? Certificate : X509CertificateLoader.LoadCertificate(Certificate.RawData));
                _stores.Add(storeName);
            }
            return this;
        }

        public void Dispose()
        {
            foreach (var storeName in _stores)
            {
                using var store = new X509Store(storeName, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Certificate);
            }
            Certificate.Dispose();
        }
    }
}
