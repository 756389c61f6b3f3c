/*
 * Defines two outcomes, retry or skip, with retry as zero.
 */
namespace CryptoProvider.CryptoAPI.BatchDigitalSigner
{
    public enum ExceptionDialogResult
    {
        TryAgain = 0,
        Skip
    }
}
