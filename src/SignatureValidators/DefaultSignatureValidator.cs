/*
 * Validates a detached signature that has no time stamp. It checks only the signature value, then
 * builds the signer certificate's chain with time validity enforced at the chain's verification
 * time.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace CryptoProvider.CryptoAPI.SignatureValidators
{
    public class DefaultSignatureValidator : SignatureValidator
    {
        public DefaultSignatureValidator(byte[] signatureData, byte[] documentData) 
			: base(signatureData, documentData)
        {
        }

	    public override void ValidateSignature()
	    {
		    Cms.CheckSignature(verifySignatureOnly: true);
	    }

	    public override bool ValidateCertificate(out string message)
		{
			return CheckCertificate(Signer.Certificate, ignoreTimeValid: false, out message);
		}
    }
}
