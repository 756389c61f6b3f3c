using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.X509;
using System.Collections.Generic;

namespace CryptoProvider.CryptoAPI.Certificates
{
    internal class CertificatesChainValidator
    {
        /// <summary>
        /// Throws on failure: the result itself is not checked, so a chain that does not build to a
        /// trusted root shows up as an exception from Validate. Returns true with an empty message
        /// when the chain validates. Revocation is not checked.
        /// </summary>
        public static bool ValidateCertificateChain(IList<X509Certificate> chain, out string message)
        {
            var trustRoots = TrustedRootsProvider.GetTrustedRoots();
            var certPath = new PkixCertPath(chain);
            var parameters = new PkixParameters(trustRoots);
            parameters.IsRevocationEnabled = false;

            var validator = new PkixCertPathValidator();

            validator.Validate(certPath, parameters);
            message = string.Empty;
            return true;
        }
    }
}
