/*
 * Serves PNG icons embedded as assembly resources, loading each one once and caching its bytes in
 * a thread-safe dictionary keyed by file name.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace CryptoProvider.CryptoAPI.StorageFileSigner
{
    class StorageIcons
    {
        private static readonly ConcurrentDictionary<string, byte[]> Cache 
            = new ConcurrentDictionary<string, byte[]>();

        public static byte[] Sign => GetIcon("sign.png");

        public static byte[] VerifySignature => GetIcon("verify.png");
        
        private static byte[] GetIcon(string resourceName)
        {
            // GetOrAdd may call LoadIcon more than once under concurrent first access, but only
            // one result is stored.
            return Cache.GetOrAdd(resourceName, LoadIcon);
        }

        private static byte[] LoadIcon(string resourceName)
        {
            using (var stream = typeof(StorageIcons).Assembly.GetManifestResourceStream($"{typeof(StorageIcons).Namespace}.Resources.{resourceName}"))
            {
                if (stream == null)
                {
                    // A missing resource is cached as null, so callers must handle a null icon.
                    return null;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
