// Stand-in for the host SDK's digital-signature contract: the host calls the IDigitalSigner
// that an extension exports, and the extension's own dialogs call it too.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Ascon.Pilot.SDK
{
    /// <summary>
    /// CAdES levels, from the basic one up, in the order that later levels build on earlier ones.
    /// </summary>
    public enum CadesType
    {
        CadesB,
        CadesBp,
        CadesT,
        CadesA,
        CadesXType1,
        CadesXType2,
        CadesXLType2
    }

    public interface ICertificate
    {
        /// <summary>
        /// Finds the certificate again in the store.
        /// </summary>
        string Thumbprint { get; }
    }

    public interface ISignResult
    {
        string SignatureBase64 { get; }

        string PublicKeyOid { get; }

        CadesType CadesType { get; }
    }

    public interface ICertificateInfo
    {
        string Issuer { get; }
    }

    public interface ISignatureInfo
    {
        string Owner { get; }

        ICertificateInfo CertificateInfo { get; }
    }

    public interface ISignatureVerificationResult
    {
        bool IsSignatureValid { get; }

        string ErrorMessage { get; }

        string SignDate { get; }

        CadesType CadesType { get; }

        /// <summary>
        /// The first signer.
        /// </summary>
        ISignatureInfo First { get; }
    }

    public interface IDigitalSigner
    {
        /// <summary>
        /// The user's signing certificate, or null when there is none.
        /// </summary>
        ICertificate GetCertificate();

        Task<ISignResult> SignAsync(Stream content, ICertificate certificate);

        /// <summary>
        /// Signs the file of the object and stores the signature as the given request's sign. The
        /// caller applies the modifier.
        /// </summary>
        Task SignAsync(IObjectModifier modifier, Guid objectId, IFile file, Stream content, ICertificate certificate, ISignatureRequest request);

        Task<ISignatureVerificationResult> ReadSignatureAsync(IDataObject dataObject, Stream document, IFilesSnapshot signatureSnapshot, ISignatureRequest request);

        /// <summary>
        /// The signature is Base64 text.
        /// </summary>
        Task<ISignatureVerificationResult> ReadImportedSignatureAsync(Stream document, byte[] signatureBase64);
    }
}
