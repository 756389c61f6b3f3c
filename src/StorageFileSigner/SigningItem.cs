/*
 * Pairs a data object with one of its files in a plain mutable holder.
 */
using Ascon.Pilot.SDK;

namespace CryptoProvider.CryptoAPI.StorageFileSigner
{
    class SigningItem
    {
        public IDataObject Object { get; set; }

        public IFile File { get; set; }
    }
}
