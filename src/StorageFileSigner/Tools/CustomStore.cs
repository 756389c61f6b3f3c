/*
 * A BouncyCastle store that returns every item it holds for any selector, including a null
 * selector.
 */
using System.Collections.Generic;
using Org.BouncyCastle.Utilities.Collections;

namespace CryptoProvider.CryptoAPI.StorageFileSigner.Tools
{
    public class CustomStore<T> : IStore<T>
    {
        private readonly IEnumerable<T> _certificates;

        public CustomStore(IEnumerable<T> certificates)
        {
            _certificates = certificates;
        }

        public IEnumerable<T> EnumerateMatches(ISelector<T> selector)
        {
            return _certificates;
        }
    }
}
