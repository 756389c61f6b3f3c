/*
 * Base for detached CMS signature validators. The constructor decodes the signature over the
 * supplied document bytes, and subclasses work from the decoded Cms and its first signer.
 * CheckCertificate first builds a lenient chain that skips revocation, ignores time validity and
 * allows an unknown root. Only if that succeeds does it rebuild with online revocation checking
 * and the requested time rule. It then turns the first recognised chain status into a message.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using CryptoProvider.CryptoAPI.Certificates;
using CryptoProvider.CryptoAPI.Properties;

namespace CryptoProvider.CryptoAPI.SignatureValidators
{
    public abstract class SignatureValidator
    {
        public abstract void ValidateSignature();

        public abstract bool ValidateCertificate(out string message);

        protected readonly SignedCms Cms;

        protected SignatureValidator(byte[] signatureData, byte[] documentData)
        {
			Cms = new SignedCms(new ContentInfo(documentData), detached: true);
	        Cms.Decode(signatureData);
        }

        public SignerInfo Signer => Cms.SignerInfos[0];

	     protected bool CheckCertificate(X509Certificate certificate, bool ignoreTimeValid, out string message)
        {
	        var x509Certificate2 = new X509Certificate2(certificate);

	        using var partialChain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck, VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.AllowUnknownCertificateAuthority }};
	        var isPartialChain = partialChain.Build(x509Certificate2);

	        var isChain = false;

			if (isPartialChain)
	        {
		        partialChain.Reset();
				partialChain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
		        partialChain.ChainPolicy.VerificationFlags = ignoreTimeValid ? X509VerificationFlags.IgnoreNotTimeValid : X509VerificationFlags.NoFlag;
				isChain = partialChain.Build(x509Certificate2);
	        }

	        // The statuses scanned come from whichever Build ran last: the lenient one if it
	        // failed, otherwise the strict one.
	        if (!(isPartialChain & isChain))
	        {
				foreach (var chainStatus in partialChain.ChainStatus)
				{
					if (ChainStatusMessageResolver.TryGetFirstMessage(chainStatus, out message))
						return false;
				}

				// Generic message used when no status entry matches any known rule.
				message = Resources.CertificateValidationErrorMessage;
		        return false;
	        }

			message = string.Empty;
			return true;
        }
    }
}
