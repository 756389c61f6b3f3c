/*
 * Validates CAdES signatures that carry a signature time stamp. Signature validation checks the
 * CMS signature value, then checks that the time stamp token's message imprint equals the digest
 * of the signer's signature bytes. Certificate validation verifies the token against its signing
 * certificate and checks that this certificate was valid at the token's generation time. If
 * certificates are embedded with the token, it then validates them as a chain. Otherwise it
 * validates the time stamp certificate alone, with current-time validity ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using CryptoProvider.CryptoAPI.Certificates;
using CryptoProvider.CryptoAPI.Properties;

using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace CryptoProvider.CryptoAPI.SignatureValidators
{
    public class TimeStampSignatureValidator : SignatureValidator
    {
        public TimeStampSignatureValidator(byte[] signatureData, byte[] documentData) 
			: base(signatureData, documentData)
        {
        }

	    public override void ValidateSignature()
	    {
		    Cms.CheckSignature(verifySignatureOnly: true);
		    CheckTimeStampSignature(Signer);
	    }

	    public override bool ValidateCertificate(out string message)
	    {
		    try
		    {
                //Получение токена
			    var timeStampToken = Asn1Helper.GetTimestampToken(Signer);
				//Валидация подписи
			    var timeStampCertificate = Asn1Helper.GetTimeStampCertificate(timeStampToken, out IList<Org.BouncyCastle.X509.X509Certificate> additionalCertificates);
				try
			    {
				    timeStampToken.Validate(timeStampCertificate);
			    }
			    catch (TspValidationException)
			    {
				    message = Resources.TimeStampCertificateValidationErrorMessage;
				    return false;
			    }

			    var genTime = timeStampToken.TimeStampInfo.GenTime;

				try
				{
					// Validity is judged at the stamp's generation time, so a certificate that has
					// since expired still passes here; this is why the fallback chain check below
					// ignores time validity.
					timeStampCertificate.CheckValidity(genTime);
				}
				catch (Exception exception) when (exception is CertificateExpiredException || exception is CertificateNotYetValidException)
				{
					message = Resources.NotTimeValidCertificateMessage;
					return false;
				}

                return additionalCertificates.Any() ? 
						CertificatesChainValidator.ValidateCertificateChain(additionalCertificates, out message) : 
						CheckCertificate(new System.Security.Cryptography.X509Certificates.X509Certificate(timeStampCertificate.GetEncoded()), ignoreTimeValid: true, out message);
            }
            catch (Exception)
		    {
			    // Any other failure, including token parsing, yields false with an empty message,
			    // so a failed result does not always carry text.
			    message = string.Empty;
				return false;
		    }
	    }

        private void CheckTimeStampSignature(SignerInfo signer)
        {
	        var timestampToken = Asn1Helper.GetTimestampToken(signer);
	        var storedHashValue = timestampToken.TimeStampInfo.GetMessageImprintDigest();
	        var actualHashValue = DigestUtilities.CalculateDigest(timestampToken.TimeStampInfo.HashAlgorithm.Algorithm, signer.GetSignature());
	        if (!storedHashValue.SequenceEqual(actualHashValue))
		        throw new Exception("time stamp hash is different");
        }
    }
}
