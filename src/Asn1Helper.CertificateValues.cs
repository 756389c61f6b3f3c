using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using System.Collections.Generic;
using System.Linq;

namespace CryptoProvider.CryptoAPI
{
    internal partial class Asn1Helper
    {
        /// <summary>
        /// The certificates kept in the token's certificate-values attribute (id-aa-ets-certValues),
        /// in their stored order. Empty when the attribute is absent.
        /// </summary>
        public static IList<X509Certificate> GetCertificatesChainFromUnsignedAttributes(TimeStampToken token)
        {
            var certValues = token.UnsignedAttributes?[PkcsObjectIdentifiers.IdAAEtsCertValues];
            if (certValues == null)
                return new List<X509Certificate>();

            return Asn1Sequence.GetInstance(certValues.AttrValues[0])
                .Cast<Asn1Encodable>()
                .Select(x => new X509Certificate(X509CertificateStructure.GetInstance(x)))
                .ToList();
        }
    }
}
