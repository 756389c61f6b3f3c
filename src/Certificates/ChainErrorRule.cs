/*
 * Pairs one X509 chain status flag with the message to report when a built chain carries that
 * flag; both values are fixed at construction.
 */
using System.Security.Cryptography.X509Certificates;

namespace CryptoProvider.CryptoAPI.Certificates
{
    internal sealed class ChainErrorRule
    {
        public X509ChainStatusFlags Flag { get; }

        public string ErrorMessage { get;}

        public ChainErrorRule(X509ChainStatusFlags flag, string errorMessage)
        {
            Flag = flag;
            ErrorMessage = errorMessage;
        }
    }
}
