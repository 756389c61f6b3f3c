using Ascon.Pilot.SDK;
using CryptoProvider.CryptoAPI.Properties;
using CryptoProvider.CryptoAPI.SignatureValidators;
using CryptoProvider.CryptoAPI.StorageFileSigner.Tools;
using Org.BouncyCastle.Utilities.Encoders;
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace CryptoProvider.CryptoAPI
{
    /// <summary>
    /// The extension's own signer: signs with the user's certificate from the CurrentUser\My store
    /// and verifies through the signature validators.
    /// </summary>
    [Export(typeof(IDigitalSigner))]
    public class DigitalSigner : IDigitalSigner
    {
        private readonly IFileProvider _fileProvider;

        [ImportingConstructor]
        public DigitalSigner(IFileProvider fileProvider)
        {
            _fileProvider = fileProvider;
        }

        public ICertificate GetCertificate()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var certificate = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                .FirstOrDefault(x => x.HasPrivateKey);
            return certificate == null ? null : new Certificate(certificate.Thumbprint);
        }

        public Task<ISignResult> SignAsync(Stream content, ICertificate certificate)
        {
            using var signingCertificate = FindCertificate(certificate);
            var cms = new SignedCms(new ContentInfo(SigningUtils.StreamToArray(content)), detached: true);
            // The signer's own certificate goes into the signature, so it verifies without the
            // signer's store. A self-signed one would be left out as a root by the default option.
            var signer = new CmsSigner(signingCertificate) { IncludeOption = X509IncludeOption.EndCertOnly };
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
            cms.ComputeSignature(signer);

            var signature = cms.Encode();
            var cadesType = Asn1Helper.GetCadesType(signature, IsSelfSigned(signingCertificate));
            return Task.FromResult<ISignResult>(new SignResult(Convert.ToBase64String(signature), signingCertificate.PublicKey.Oid.Value, cadesType));
        }

        public async Task SignAsync(IObjectModifier modifier, Guid objectId, IFile file, Stream content, ICertificate certificate, ISignatureRequest request)
        {
            var result = await SignAsync(content, certificate);
            // Stored as StorageFileSigner stores a signature: the stamp makes the file name unique,
            // and the request's sign names the file that holds the signature.
            var stamp = Guid.NewGuid();
            using var stream = new MemoryStream(Encoding.ASCII.GetBytes(result.SignatureBase64));
            var builder = modifier.EditById(objectId);
            builder.AddFile($"{file.Name}{stamp}.{SigningUtils.SIG_EXTENSION}", stream, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow, out var sigId);
            builder.SetSignatures(x => x.Id == file.Id).Edit(request.Id).WithSign(sigId.ToString())
                   .WithPublicKeyOid(result.PublicKeyOid).WithLastSignCadesType(result.CadesType);
        }

        public Task<ISignatureVerificationResult> ReadSignatureAsync(IDataObject dataObject, Stream document, IFilesSnapshot signatureSnapshot, ISignatureRequest request)
        {
            var signatureFile = signatureSnapshot.Files.FirstOrDefault(x => request.Signs.Contains(x.Id.ToString()));
            if (signatureFile == null)
            {
                throw new FileNotFoundException("The file of the signature is not found.");
            }

            using var signatureStream = _fileProvider.OpenRead(signatureFile);
            return ReadImportedSignatureAsync(document, SignatureConverter.ToBase64ByteArray(signatureStream));
        }

        public Task<ISignatureVerificationResult> ReadImportedSignatureAsync(Stream document, byte[] signatureBase64)
        {
            var signature = Base64.Decode(signatureBase64);
            var cms = new SignedCms();
            cms.Decode(signature);
            var signerCertificate = cms.SignerInfos[0].Certificate;
            var cadesType = Asn1Helper.GetCadesType(signature, signerCertificate != null && IsSelfSigned(signerCertificate));

            var validator = SignatureValidatorFactory.GetValidator(cadesType, signature, SigningUtils.StreamToArray(document));
            bool isValid;
            string message;
            try
            {
                validator.ValidateSignature();
                isValid = validator.ValidateCertificate(out message);
            }
            catch (Exception e)
            {
                isValid = false;
                message = e.Message;
            }

            var signDate = Asn1Helper.GetSignDate(validator.Signer)?.ToLocalTime().ToString() ?? Resources.UnknownDateTime;
            var owner = new SignatureInfo(SigningUtils.GetCNPart(signerCertificate?.Subject), new CertificateInfo(signerCertificate?.Issuer));
            return Task.FromResult<ISignatureVerificationResult>(new VerificationResult(isValid, message, signDate, cadesType, owner));
        }

        private static X509Certificate2 FindCertificate(ICertificate certificate)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
            if (found.Count == 0)
            {
                throw new CryptographicException($"The certificate {certificate.Thumbprint} is not in the personal store.");
            }
            return found[0];
        }

        private static bool IsSelfSigned(X509Certificate2 certificate)
        {
            return certificate.SubjectName.RawData.SequenceEqual(certificate.IssuerName.RawData);
        }

        private record Certificate(string Thumbprint) : ICertificate;

        private record SignResult(string SignatureBase64, string PublicKeyOid, CadesType CadesType) : ISignResult;

        private record CertificateInfo(string Issuer) : ICertificateInfo;

        private record SignatureInfo(string Owner, ICertificateInfo CertificateInfo) : ISignatureInfo;

        private record VerificationResult(bool IsSignatureValid, string ErrorMessage, string SignDate, CadesType CadesType, ISignatureInfo First) : ISignatureVerificationResult;
    }
}
