/*
 * Exercises DigitalSigner end to end. Each test makes a throwaway certificate with
 * TestCertificate, signs the fixed Content through SignAsync, and checks the Base64 result with
 * ReadImportedSignatureAsync. Which certificate stores the certificate is added to decides the
 * chain outcome. The time-stamp tests decode the signature with SignedCms, attach a BouncyCastle
 * time-stamp token as an unsigned attribute, and re-encode it before verifying. The level test
 * adds bare unsigned attributes and asks Asn1Helper.GetCadesType which CAdES level each
 * combination reaches.
 */
using Ascon.Pilot.SDK;
using CryptoProvider.CryptoAPI.Properties;
using CryptoProvider.CryptoAPI.StorageFileSigner.Tools;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using SignerInfo = System.Security.Cryptography.Pkcs.SignerInfo;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using ContentInfo = System.Security.Cryptography.Pkcs.ContentInfo;

namespace CryptoProvider.CryptoAPI.Tests
{
    public class DigitalSignerTests
    {
        /// <summary>
        /// The bytes every test signs. Verifying the same signature against other bytes must fail,
        /// which shows the signature is bound to the stream passed in.
        /// </summary>
        private static readonly byte[] Content = Encoding.UTF8.GetBytes("The signed document.");

        /// <summary>
        /// Every test in this class relies on SignAsync and ReadImportedSignatureAsync working with
        /// a null constructor argument.
        /// </summary>
        private readonly DigitalSigner _signer = new DigitalSigner(null);

        [Fact]
        public async Task SignatureVerifiesOverItsContentOnly()
        {
            // Adding the certificate to both My and Root lets its chain end at a trusted root, so
            // no chain fault hides a content fault.
            using var certificate = new TestCertificate("Ann Lee").AddTo(StoreName.My, StoreName.Root);
            var signature = await Sign(certificate);

            // A fresh signature reports this key OID and only the base CadesB level, since no
            // unsigned attributes have been added yet.
            Assert.Equal("1.2.840.113549.1.1.1", signature.PublicKeyOid);
            Assert.Equal(CadesType.CadesB, signature.CadesType);

            var result = await Verify(Content, signature.SignatureBase64);
            Assert.True(result.IsSignatureValid, result.ErrorMessage);
            Assert.Equal(string.Empty, result.ErrorMessage);
            Assert.Equal("Ann Lee", result.First.Owner);
            Assert.Equal("CN=Ann Lee, O=Tests", result.First.CertificateInfo.Issuer);
            // A sign date other than UnknownDateTime shows that the signing time was read back
            // from the signature.
            Assert.NotEqual(Resources.UnknownDateTime, result.SignDate);

            // Same signature, different bytes: the result is invalid and must carry a non-empty
            // message.
            var changed = await Verify(Encoding.UTF8.GetBytes("Another document."), signature.SignatureBase64);
            Assert.False(changed.IsSignatureValid);
            Assert.NotEmpty(changed.ErrorMessage);
        }

        [Fact]
        public async Task SignerCertificateChainFaultsGiveTheirMessages()
        {
            // This certificate is only in My, never in Root, so its chain ends at an untrusted
            // root and the result must carry exactly that resource message.
            using var untrusted = new TestCertificate("Untrusted").AddTo(StoreName.My);
            var untrustedResult = await Verify(Content, (await Sign(untrusted)).SignatureBase64);
            Assert.False(untrustedResult.IsSignatureValid);
            Assert.Equal(Resources.UntrustedRootCertificateMessage, untrustedResult.ErrorMessage);

            // Trusted, but its validity window closed a year ago, so time validity is the only
            // fault left to report.
            using var expired = new TestCertificate("Expired", DateTimeOffset.Now.AddYears(-2), DateTimeOffset.Now.AddYears(-1))
                .AddTo(StoreName.My, StoreName.Root);
            var expiredResult = await Verify(Content, (await Sign(expired)).SignatureBase64);
            Assert.False(expiredResult.IsSignatureValid);
            Assert.Equal(Resources.NotTimeValidCertificateMessage, expiredResult.ErrorMessage);
        }

        [Fact]
        public async Task TimeStampMustCoverThisSignature()
        {
            using var certificate = new TestCertificate("Ann Lee").AddTo(StoreName.My);
            using var authority = new TestCertificate("Time Stamps", DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1), timeStamping: true)
                .AddTo(StoreName.Root);
            // Raw DER is needed because AddTimeStamp decodes the bytes with SignedCms.
            var signature = Convert.FromBase64String((await Sign(certificate)).SignatureBase64);

            // Stamping the signer's own signature value gives the imprint a signature time stamp
            // must cover. The result is read as CadesT and stays valid.
            var stamped = AddTimeStamp(signature, authority, x => x.GetSignature());
            var result = await Verify(Content, stamped);
            Assert.Equal(CadesType.CadesT, result.CadesType);
            Assert.True(result.IsSignatureValid, result.ErrorMessage);

            // With keepChain the authority certificate also travels inside the token, and
            // verification must still pass.
            var withChain = await Verify(Content, AddTimeStamp(signature, authority, x => x.GetSignature(), keepChain: true));
            Assert.True(withChain.IsSignatureValid, withChain.ErrorMessage);

            // The token covers unrelated bytes. The level is still CadesT because only the
            // attribute's presence decides it, but the imprint check fails with this exact
            // message.
            var foreign = AddTimeStamp(signature, authority, x => Encoding.UTF8.GetBytes("another signature"));
            var foreignResult = await Verify(Content, foreign);
            Assert.Equal(CadesType.CadesT, foreignResult.CadesType);
            Assert.False(foreignResult.IsSignatureValid);
            Assert.Equal("time stamp hash is different", foreignResult.ErrorMessage);
        }

        [Fact]
        public async Task CadesLevelsBuildOnEachOther()
        {
            using var certificate = new TestCertificate("Ann Lee").AddTo(StoreName.My);
            var signature = Convert.FromBase64String((await Sign(certificate)).SignatureBase64);
            var policy = PkcsObjectIdentifiers.IdAAEtsSigPolicyID;
            var stamp = PkcsObjectIdentifiers.IdAASignatureTimeStampToken;
            // refs holds the time stamp plus both kinds of refs; values adds the certificate and
            // revocation values to those three.
            var refs = new[] { stamp, PkcsObjectIdentifiers.IdAAEtsCertificateRefs, PkcsObjectIdentifiers.IdAAEtsRevocationRefs };
            var values = refs.Concat(new[] { PkcsObjectIdentifiers.IdAAEtsCertValues, PkcsObjectIdentifiers.IdAAEtsRevocationValues }).ToArray();
            // Each pair is an expected level and the attributes added for it. For example, policy
            // plus stamp gives CadesT, while stamp plus certificate refs alone stays at CadesT.
            var cases = new (CadesType, Org.BouncyCastle.Asn1.DerObjectIdentifier[])[]
            {
                (CadesType.CadesB, new Org.BouncyCastle.Asn1.DerObjectIdentifier[0]),
                (CadesType.CadesBp, new[] { policy }),
                (CadesType.CadesT, new[] { policy, stamp }),
                // CadesA needs both kinds of refs.
                (CadesType.CadesT, new[] { stamp, PkcsObjectIdentifiers.IdAAEtsCertificateRefs }),
                (CadesType.CadesA, refs),
                // The X levels need the values of both kinds.
                (CadesType.CadesA, refs.Append(PkcsObjectIdentifiers.IdAAEtsCertValues).Append(PkcsObjectIdentifiers.IdAAEtsEscTimeStamp).ToArray()),
                (CadesType.CadesXType1, values.Append(PkcsObjectIdentifiers.IdAAEtsEscTimeStamp).ToArray()),
                (CadesType.CadesXType2, values.Append(PkcsObjectIdentifiers.IdAAEtsCertCrlTimestamp).ToArray()),
                (CadesType.CadesXLType2, values.Append(PkcsObjectIdentifiers.IdAAEtsEscTimeStamp).Append(PkcsObjectIdentifiers.IdAAEtsArchiveTimestamp).ToArray()),
                // An archive time stamp alone does not lift CadesA.
                (CadesType.CadesA, values.Append(PkcsObjectIdentifiers.IdAAEtsArchiveTimestamp).ToArray()),
            };

            foreach (var (expected, oids) in cases)
            {
                // Decoding afresh for every case keeps attributes from one case out of the next.
                var cms = new SignedCms();
                cms.Decode(signature);
                foreach (var oid in oids)
                {
                    // Only the presence of each attribute counts, so an ASN.1 NULL stands for its value.
                    cms.SignerInfos[0].AddUnsignedAttribute(new AsnEncodedData(oid.Id, new byte[] { 5, 0 }));
                }
                // The modified message is re-encoded so the classifier sees exactly the attributes
                // added for this case.
                Assert.Equal(expected, Asn1Helper.GetCadesType(cms.Encode(), false));
            }
        }

        private Task<ISignResult> Sign(ICertificate certificate)
        {
            // A new stream on every call means each signing reads Content from position zero.
            return _signer.SignAsync(new MemoryStream(Content), certificate);
        }

        private Task<ISignatureVerificationResult> Verify(byte[] content, string signatureBase64)
        {
            // The Base64 text is passed as ASCII bytes, the same form as an imported signature
            // file.
            return _signer.ReadImportedSignatureAsync(new MemoryStream(content), Encoding.ASCII.GetBytes(signatureBase64));
        }

        private Task<ISignatureVerificationResult> Verify(byte[] content, byte[] signature)
        {
            // Turns raw DER back into Base64 so both overloads verify through the same call.
            return Verify(content, Convert.ToBase64String(signature));
        }

        /// <summary>
        /// Adds a time-stamp token over the imprint of the given bytes, as a signature-time-stamp
        /// attribute of the signer.
        /// </summary>
        private static byte[] AddTimeStamp(byte[] signature, TestCertificate authority, Func<SignerInfo, byte[]> stampedBytes, bool keepChain = false)
        {
            var cms = new SignedCms();
            cms.Decode(signature);
            // Only the first signer is stamped; signatures made by Sign carry one signer.
            var signer = cms.SignerInfos[0];

            // TimeStampTokenGenerator needs BouncyCastle types, so the authority's certificate and
            // RSA private key are converted.
            var authorityCertificate = new BcCertificate(authority.Certificate.RawData);
            var authorityKey = DotNetUtilities.GetRsaKeyPair(authority.Certificate.GetRSAPrivateKey()).Private;
            var generator = new TimeStampTokenGenerator(authorityKey, authorityCertificate, TspAlgorithms.Sha256, "1.2.3.4.1");
            generator.SetCertificates(new CustomStore<BcCertificate>(new[] { authorityCertificate }));
            // The request asks for the authority's certificate, so the token carries it.
            var requestGenerator = new TimeStampRequestGenerator();
            requestGenerator.SetCertReq(true);
            // The imprint is the SHA-256 of whatever stampedBytes returns for the signer, for
            // example the signer's signature value.
            var request = requestGenerator.Generate(TspAlgorithms.Sha256, SHA256.HashData(stampedBytes(signer)));
            // Serial number one and the current UTC time are enough, since each token is used
            // once.
            var token = generator.Generate(request, BigInteger.One, DateTime.UtcNow);
            if (keepChain)
            {
                // The chain kept in the token's certificate values wins over the system store.
                var tokenData = token.ToCmsSignedData();
                // A certificate-values attribute holding only the authority certificate.
                var values = new Attribute(PkcsObjectIdentifiers.IdAAEtsCertValues, new DerSet(new DerSequence(authorityCertificate.CertificateStructure)));
                // Only unsigned attributes are replaced, so the signed attributes and the token's
                // own signature stay unchanged.
                var tokenSigner = SignerInformation.ReplaceUnsignedAttributes(tokenData.GetSignerInfos().GetSigners().First(), new AttributeTable(new Asn1EncodableVector(values)));
                // ReplaceSigners rebuilds the signed data around the altered signer, and the token
                // is recreated from it.
                token = new TimeStampToken(CmsSignedData.ReplaceSigners(tokenData, new SignerInformationStore(tokenSigner)));
            }

            // The encoded token becomes the signature-time-stamp value, and the re-encoded message
            // is returned.
            signer.AddUnsignedAttribute(new AsnEncodedData(PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id, token.GetEncoded()));
            return cms.Encode();
        }
    }
}
