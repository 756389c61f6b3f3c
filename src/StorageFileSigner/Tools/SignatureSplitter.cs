/*
 * Splits a CMS signed message with several signers into separate messages, one per signer. Load
 * decodes Base64 text, parses the CMS and reports success only when there is more than one signer.
 * Split must follow a Load. Each message it returns keeps only its signer, the certificate chain
 * found for it, the CRLs issued by those certificates and all attribute certificates.
 */
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CryptoProvider.CryptoAPI.StorageFileSigner.Tools
{
    public class SignatureSplitter
    {
        private CmsSignedData _cms;

        public bool Load(byte[] bytes)
        {
            try
            {
                var buffer = Base64.Decode(bytes);
                _cms = new CmsSignedData(buffer);
                // A single-signer message still sets _cms, so Split would return one item; a parse
                // error returns false and leaves any earlier _cms in place.
                return _cms.GetSignerInfos().GetSigners().Count > 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public IReadOnlyCollection<CmsSignedData> Split()
        {
            if (_cms == null)
            {
                throw new Exception("SignatureSplitter is not loaded.");
            }

            var result = new List<CmsSignedData>();
            var signers = _cms.GetSignerInfos().GetSigners();
            var allCerts = _cms.GetCertificates().EnumerateMatches(null).ToList();
            var allCrls = _cms.GetCrls().EnumerateMatches(null).ToList();
            var allAcs = _cms.GetAttributeCertificates().EnumerateMatches(null).ToList();

            foreach (SignerInformation signer in signers)
            {
                var sis = new SignerInformationStore(new[] { signer });
                var certs = FindSignerCertificates(signer, allCerts);
                var cs = new CustomStore<X509Certificate>(certs);
                var crs = new CustomStore<X509Crl>(FindSignerCrls(certs, allCrls));
                var acs = new CustomStore<X509V2AttributeCertificate>(allAcs);
                // Certificates and CRLs are replaced first, then the signer set, yielding a copy
                // of the message with only this signer.
                var res = CmsSignedData.ReplaceSigners(CmsSignedData.ReplaceCertificatesAndCrls(_cms, cs, crs, acs), sis);
                result.Add(res);
            }

            return result;
        }

        private static IEnumerable<X509Crl> FindSignerCrls(IEnumerable<X509Certificate> signerCerts, IEnumerable<X509Crl> crls)
        {
            // A CRL is kept when its issuer name equals the subject of any certificate in the
            // chain.
            return crls.Where(x => signerCerts.Any(y => y.SubjectDN.Equivalent(x.IssuerDN))).ToList();
        }

        private static IList<X509Certificate> FindSignerCertificates(SignerInformation signer, IReadOnlyCollection<X509Certificate> certs)
        {
            var result = new List<X509Certificate>();
            // A signer with no matching certificate gets an empty chain, so its message carries no
            // certificates or CRLs.
            var signerCert = certs.FirstOrDefault(x => signer.SignerID.Match(x));

            if (signerCert != null)
            {
                result.Add(signerCert);
                var currentCert = signerCert;

                // Walks issuer links upward until it reaches a self-signed certificate or a
                // missing issuer; skipping certificates already in the chain prevents cycles.
                while (currentCert != null && !IsSelfSigned(currentCert))
                {
                    var issuerCert = certs.FirstOrDefault(x => x.SubjectDN.Equivalent(currentCert.IssuerDN) && !result.Contains(x));
                    if (issuerCert != null)
                    {
                        result.Add(issuerCert);
                    }
                    currentCert = issuerCert;
                }
            }

            return result;
        }

        private static bool IsSelfSigned(X509Certificate cert)
        {
            return cert.SubjectDN.Equivalent(cert.IssuerDN);
        }
    }
}
