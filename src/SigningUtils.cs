/*
 * Static helpers that copy a stream's remaining bytes into an array and take the first CN value
 * from a distinguished-name string.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace CryptoProvider.CryptoAPI
{
    internal class SigningUtils
    {
        public const string SIG_EXTENSION = "sig";

        public static byte[] StreamToArray(Stream stream)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
        /// <summary>
        /// Accepts only "CN" or "cn"; the value runs up to the next comma or newline.
        /// </summary>
        private static readonly Regex _cnRegex = new Regex(@"(?:CN|cn)=([^\n,]+)");

        public static string GetCNPart(string str)
        {
            if (string.IsNullOrEmpty(str))
                return string.Empty;

            var matches = _cnRegex.Matches(str);
            if (matches.Count == 0)
                return string.Empty;

            // Splitting on '=' keeps only the text before any second '=', so "CN=a=b" yields "a".
            return matches[0].Value.Split('=')[1];
        }

    }
}
