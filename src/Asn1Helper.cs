/*
 * Reads and writes CMS signer attributes for electronic signatures. It covers the signing time and
 * a text comment from signed attributes, a signature timestamp token from unsigned attributes, and
 * a CAdES level worked out from which unsigned attributes are present. Attribute reads take a .NET
 * SignerInfo, while timestamp and level checks use BouncyCastle types. Getters return null rather
 * than throwing when an attribute is missing, and GetSignDate and GetSignerRole also turn parse
 * errors into null.
 */
using Ascon.Pilot.SDK;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using SignerInfo = System.Security.Cryptography.Pkcs.SignerInfo;

namespace CryptoProvider.CryptoAPI
{
    internal partial class Asn1Helper
    {
        /// <summary>
        /// Signed attribute OID holding the signer role text; EncodeCommentAttribute writes it and
        /// GetSignerRole looks it up.
        /// </summary>
        private const string COMMENT_OID = "1.2.643.2.45.1.1.1";

        public static DateTime? GetSignDate(SignerInfo signerInfo)
        {
            var signTimeAttribute = GetSignedAttribute(signerInfo, PkcsObjectIdentifiers.Pkcs9AtSigningTime.ToString());
            if (signTimeAttribute == null)
                return null;

            try
            {
                // Only the first attribute value is decoded; an empty value list or a malformed
                // time lands in the catch and gives null.
                var signingTime = new Pkcs9SigningTime(signTimeAttribute.Values[0].RawData);
                return signingTime.SigningTime;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string GetSignerRole(SignerInfo signerInfo)
        {
            var commentAttribute = GetSignedAttribute(signerInfo, COMMENT_OID);
            if (commentAttribute == null)
                return null;

            try
            {
                return DecodeCommentAttribute(commentAttribute);
            }
            catch (Exception e)
            {
                return null;
            }
        }

        public static CryptographicAttributeObject EncodeCommentAttribute(string value)
        {
            var commentOid = new Oid(COMMENT_OID);
            // The text is stored as a DER BMPString, the only form DecodeCommentAttribute accepts
            // back.
            var encodedValue = new DerBmpString(value).GetDerEncoded();
            var asnEncodedData = new AsnEncodedData(commentOid, encodedValue);
            return new CryptographicAttributeObject(commentOid, new AsnEncodedDataCollection(asnEncodedData));
        }

        public static string DecodeCommentAttribute(CryptographicAttributeObject attribute)
        {
            if (attribute.Values.Count == 0)
                return null;

            // Only the first value is read; bytes that are not valid ASN.1 throw here, and any
            // other ASN.1 type yields null.
            var commentValueAsn1 = Asn1Object.FromByteArray(attribute.Values[0].RawData);
            if (commentValueAsn1 is DerBmpString comment)
                return comment.ToString();

            return null;
        }
        
        public static TimeStampToken GetTimestampToken(SignerInfo signerInfo)
        {
            var enumerator = signerInfo.UnsignedAttributes.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var attr = enumerator.Current;
                // The first unsigned attribute with the signature timestamp OID wins, and its
                // first value is parsed as CMS signed data.
                if (attr.Oid.Value == PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id)
                {
                    return new TimeStampToken(new CmsSignedData(attr.Values[0].RawData));
                }
            }

            return null;
        }

        public static X509Certificate GetTimeStampCertificate(TimeStampToken token, out IList<X509Certificate> certChain)
        {
            // certChain is always assigned; when it holds certificates, its first entry is taken
            // as the timestamp signer certificate.
            certChain = GetCertificatesChainFromUnsignedAttributes(token);
            if (certChain.Any())
                return certChain.First();

            // Fallback: the certificate embedded in the token that matches its signer ID,
            // re-encoded into a new certificate object; null when none matches.
            var cert = token.GetCertificates().EnumerateMatches(token.SignerID).FirstOrDefault();
            if (cert != null)
                return new X509Certificate(cert.GetEncoded());

            return null;
        }

        public static CadesType GetCadesType(byte[] signature, bool isSelfSigned)
        {
            var signed = new CmsSignedData(signature);
            // Only the first signer is classified; First throws when the data has no signers.
            return GetCadesType(signed.GetSignerInfos().GetSigners().First(), isSelfSigned);
        }

        private static CryptographicAttributeObject GetSignedAttribute(SignerInfo signerInfo, string oid)
        {
            if (signerInfo.SignedAttributes == null)
                return null;

            var enumerator = signerInfo.SignedAttributes.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var attr = enumerator.Current;
                if (attr.Oid.Value == oid)
                    return attr;
            }

            return null;
        }
        
        /// <summary>
        /// Each check may override the level set before it, so the last satisfied condition
        /// decides, in the order B, BP, T, A, X type 1, X type 2, XL type 2. For example, a
        /// signature timestamp, certificate and revocation refs and values, an ESC timestamp and an
        /// archive timestamp move the level through T, A and XType1, ending at XLType2.
        /// </summary>
        private static CadesType GetCadesType(SignerInformation signerInfo, bool isSelfSignedCertificate)
        {
            var cadesType = CadesType.CadesB;

            if (signerInfo.UnsignedAttributes == null)
                return cadesType;
            
            // GetAll may return null; the null-conditional comparison then evaluates false.
            var hasPolicyId = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsSigPolicyID)?.Count > 0;
            cadesType = hasPolicyId ? CadesType.CadesBp : cadesType;

            var signatureTimestamps = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAASignatureTimeStampToken);
            var isCadesTSigned = signatureTimestamps != null && signatureTimestamps.Count > 0;
            cadesType = isCadesTSigned ? CadesType.CadesT : cadesType;

            var hasCertificateRefs = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertificateRefs);
            var hasRevocationRefs = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsRevocationRefs);
            // Level A needs the signature timestamp plus both certificate and revocation
            // references.
            var isCadesA = (isCadesTSigned && hasRevocationRefs?.Count > 0 && hasCertificateRefs?.Count > 0);
            cadesType = isCadesA ? CadesType.CadesA : cadesType;

            var hasCertificatesValues = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertValues)
                ?.Count > 0;
            var hasRevocationValues = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsRevocationValues)
                ?.Count > 0;
            var dataRequiredForFinalVerification =
                isCadesA && hasRevocationValues && hasCertificatesValues;

            // Without both value sets the X levels are not tried, so the result stays at whatever
            // A, T, BP or B level was already reached.
            if (!dataRequiredForFinalVerification)
                return cadesType;

            var hasEscTimestamp = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsEscTimeStamp)
                ?.Count > 0;
            var cadesXType1Signed = dataRequiredForFinalVerification && hasEscTimestamp;
            cadesType = cadesXType1Signed ? CadesType.CadesXType1 : cadesType;

            var hasAdditionalTimestamps =
                signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsCertCrlTimestamp)?.Count > 0;
            var isCadesXType2 = dataRequiredForFinalVerification && hasAdditionalTimestamps;
            // A CRL timestamp overrides type 1 when both kinds of timestamp are present.
            cadesType = isCadesXType2 ? CadesType.CadesXType2 : cadesType;
            
            var hasArchiveTimestamps = signerInfo.UnsignedAttributes.GetAll(PkcsObjectIdentifiers.IdAAEtsArchiveTimestamp)?.Count > 0;
            var isCadesXLong = (cadesXType1Signed || isCadesXType2) && hasArchiveTimestamps;
            cadesType = isCadesXLong ? CadesType.CadesXLType2 : cadesType;

            return cadesType;
        }
    }
}
