/*
 * Collects the dotted OIDs of the algorithms that installed CryptoAPI providers report.
 * FindAllSupportedAlgorithms walks provider types and opens a context without a key container for
 * each. It passes each handle to FindAlgorithms, which enumerates algorithm entries and asks
 * GetOid to map each algorithm ID to an OID. Results go into one shared HashSet, so duplicates
 * across providers collapse. A failure for one provider or algorithm is swallowed and the walk
 * goes on.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CryptoProvider.CryptoAPI
{
    internal class AlgorithmsFinder
    {
        /// <summary>
        /// Owns a provider context and releases it through CryptReleaseContext when disposed or
        /// finalized; zero and -1 count as no handle, so a failed acquire releases nothing.
        /// </summary>
        private sealed class ProvHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern bool CryptReleaseContext(IntPtr hProv, Int32 dwFlags);

            public ProvHandle() : base(true) { }

            protected override bool ReleaseHandle()
            {
                return CryptReleaseContext(base.handle, 0);
            }
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptEnumProviderTypes(
            int dwIndex, int pdwReserved, int dwFlags, [In] ref int pdwProvType, StringBuilder pszTypeName, [In] ref int pcbTypeName);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptAcquireContext(
            out ProvHandle phProv, string pszContainer, string pszProvider, int dwProvType, UInt32 dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptGetProvParam(
            ProvHandle hProv, int dwParam, IntPtr pbData, ref int pdwDataLen, int dwFlags);

        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CryptFindOIDInfo(
            uint dwKeyType, IntPtr pvKey, uint dwGroupId);

        private const int PP_ENUMALGS = 1;
        private const int CRYPT_FIRST = 1;
        private const int CRYPT_OID_INFO_ALGID_KEY = 3;
        /// <summary>
        /// Opens a context without a key container, which is enough for querying algorithm lists.
        /// </summary>
        private const uint CRYPT_VERIFYCONTEXT = 0xF0000000;

        internal static HashSet<string> FindAllSupportedAlgorithms()
        {
            var dwIndex = 0;
            var dwProvType = 0;
            int pcbTypeName = 0;

            var oids = new HashSet<string>();

            // The name buffer is null, so each call yields only the provider type and the name
            // size; the loop stops at the first index the API reports as absent.
            while (CryptEnumProviderTypes(dwIndex, 0, 0, ref dwProvType, null, ref pcbTypeName))
            {
                // Repeats the query for the same index and advances dwIndex, so the next outer
                // check looks at the following provider type.
                if (CryptEnumProviderTypes(dwIndex++, 0, 0, ref dwProvType, null, ref pcbTypeName))
                {
                    ProvHandle hProv = null;

                    try
                    {
                        if (!CryptAcquireContext(out hProv, null, null, dwProvType, CRYPT_VERIFYCONTEXT))
                            continue;

                        FindAlgorithms(hProv, oids);
                    }
                    catch (Exception)
                    {
                        // continue with next provider.
                    }
                    finally
                    {
                        // Disposal runs whether the acquire failed, enumeration threw or the loop
                        // continued, releasing any context that was acquired.
                        hProv?.Dispose();
                    }
                }
            }

            return oids;
        }

        private static void FindAlgorithms(ProvHandle hProv, HashSet<string> oids)
        {
            var bContinue = true;
            var dlen = 1024;
            // CRYPT_FIRST restarts the enumeration on the first call; after a success flags goes
            // to 0 so each later call returns the next entry.
            var flags = CRYPT_FIRST;

            while (bContinue)
            {
                var pBuff = Marshal.AllocHGlobal(dlen);

                try
                {
                    // dlen is passed by reference, so the next allocation uses the length written
                    // back by this call; a false return ends the enumeration.
                    if (CryptGetProvParam(hProv, PP_ENUMALGS, pBuff, ref dlen, flags))
                    {
                        flags = 0;
                        var oid = GetOid(pBuff);
                        if (!String.IsNullOrEmpty(oid))
                            oids.Add(oid);
                    }
                    else
                        bContinue = false;
                }
                catch (Exception)
                {
                    // continue
                }
                finally
                {
                    Marshal.FreeHGlobal(pBuff);
                }
            }
        }

        private static string GetOid(IntPtr alg_id)
        {
            // The buffer begins with the algorithm's ALG_ID, so it serves as the key pointer; null
            // is returned when no OID is registered for that ID.
            var pOid = CryptFindOIDInfo(CRYPT_OID_INFO_ALGID_KEY, alg_id, 0);
            if (pOid == IntPtr.Zero)
                return null;

            var info = (CRYPT_OID_INFO)Marshal.PtrToStructure(pOid, typeof(CRYPT_OID_INFO));
            return Marshal.PtrToStringAnsi(info.pszOID);
        }

        public struct CRYPT_OID_INFO
        {
            public int cbSize;
            public IntPtr pszOID;
            public IntPtr pwszName;
            public int dwGroupId;
            public int dwValue;
            public IntPtr pwszExtension;
        }
    }
}
