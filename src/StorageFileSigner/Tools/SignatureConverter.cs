/*
 * Normalizes signature file content to Base64 text bytes. The bytes are read as text with line
 * breaks removed. The content is then treated as PEM if an END marker appears, kept if it matches
 * Base64, and otherwise encoded as binary DER or BER.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Utilities.Encoders;

namespace CryptoProvider.CryptoAPI.StorageFileSigner.Tools
{
    public static class SignatureConverter
    {
        private static readonly Regex Base64Regex = new Regex("^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$", RegexOptions.Compiled);
        private static readonly Regex PemBeginRegex = new Regex("-----BEGIN ([A-Z0-9\\s]+)-----", RegexOptions.Compiled);
        private static readonly Regex PemEndRegex = new Regex("-----END ([A-Z0-9\\s]+)-----", RegexOptions.Compiled);

        public static byte[] ToBase64ByteArray(Stream signatureFileStream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                signatureFileStream.CopyTo(ms);
                return ToBase64ByteArray(ms.ToArray());
            }
        }

        public static byte[] ToBase64ByteArray(byte[] bytesBuffer)
        {
            // Encoding.Default follows the system code page; the stripped string is used only for
            // matching and PEM extraction.
            var base64Sign = Encoding.Default.GetString(bytesBuffer).Replace("\r\n", "").Replace("\n", "");

            // is signature in PEM format?
            if (PemEndRegex.IsMatch(base64Sign))
            {
                return ConvertPemToBase64ArrayBuffer(base64Sign);
            }

            // is signature in Base64 format?
            if (Base64Regex.IsMatch(base64Sign))
            {
                // The original bytes are returned, including any line breaks that were stripped
                // for matching.
                return bytesBuffer;
            }

            // assume signature is in DER/BER format, try to encode it
            return Base64.Encode(bytesBuffer);
        }

        private static byte[] ConvertPemToBase64ArrayBuffer(string pemString)
        {
            var match = PemBeginRegex.Match(pemString);
            var start = match.Index + match.Length;
            if (start < 0)
                return null;

            // Example: in "-----BEGIN X-----AB==-----END X-----", start is 17 and the END index is
            // 21, giving length 4 and body "AB==".
            var length = PemEndRegex.Match(pemString).Index - start;
            if (length < 0)
                return null;

            var base64 = pemString.Substring(start, length).Trim();

            return Encoding.Default.GetBytes(base64);
        }
    }
}
