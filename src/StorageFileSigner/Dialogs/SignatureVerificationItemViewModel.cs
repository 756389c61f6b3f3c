/*
 * Holds one row of a signature check and its verification outcome. The constructor used decides
 * what the row holds: imported signature bytes, or a file snapshot to check. IsChecking starts
 * true and turns false once a result is assigned; after that it can no longer change. Assigning
 * ProcessedSignatureData copies its error message and raises change notifications for the
 * properties derived from it.
 */
using Ascon.Pilot.SDK;
using Ascon.Pilot.SDK.Controls3;

namespace CryptoProvider.CryptoAPI.StorageFileSigner.Dialogs
{
    public class SignatureVerificationItemViewModel : PropertyChangedBase
    {
        const string TS_POSTFIX = "TS";

        /// <summary>
        /// For imported rows the snapshot stays null; the other constructor leaves the byte array
        /// null instead.
        /// </summary>
        public SignatureVerificationItemViewModel(byte[] signatureBase64ByteArray, string fileName)
        {
            SignatureBase64ByteArray = signatureBase64ByteArray;
            FileName = fileName;
            IsImportedSignature = true;
        }

        public SignatureVerificationItemViewModel(IFilesSnapshot filesSnapshot, string fileName)
        {
            SignatureActualFilesSnapshot = filesSnapshot;
            FileName = fileName;
            IsImportedSignature = false;
        }

        public string FileName { get; }

        public IFilesSnapshot SignatureActualFilesSnapshot { get; }

        public byte[] SignatureBase64ByteArray { get; }

        public bool IsImportedSignature { get; }

        private bool _isChecking = true;
        public bool IsChecking
        {
            get => _isChecking;
            set
            {
                // Once a result exists the flag is frozen, and setting an unchanged value raises
                // no notification.
                if (ProcessedSignatureData != null || _isChecking == value)
                {
                    return;
                }
                _isChecking = value;
                NotifyOfPropertyChange(nameof(IsChecking));
            }
        }

        private ISignatureVerificationResult _processedSignatureData;

        /// <summary>
        /// Null while the row has no result yet.
        /// </summary>
        public bool? IsSignatureValid => ProcessedSignatureData?.IsSignatureValid;

        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                NotifyOfPropertyChange(nameof(ErrorMessage));
            }
        }

        public string DisplayedSignDate
        {
            get
            {
                // No result, or an empty date, gives an empty string.
                if (string.IsNullOrEmpty(ProcessedSignatureData?.SignDate))
                {
                    return string.Empty;
                }

                // Types at or above CAdES-T carry a time stamp, so the date gets the "TS"
                // suffix.
                return ProcessedSignatureData.CadesType >= CadesType.CadesT ? $"{ProcessedSignatureData.SignDate} {TS_POSTFIX}" : ProcessedSignatureData.SignDate;
            }
        }

        public ISignatureVerificationResult ProcessedSignatureData
        {
            get => _processedSignatureData;
            set
            {
                // This must run before the result is stored, because the IsChecking setter ignores
                // changes once ProcessedSignatureData is non-null.
                IsChecking = false;
                _processedSignatureData = value;
                ErrorMessage = _processedSignatureData.ErrorMessage;
                NotifyOfPropertyChange(nameof(IsSignatureValid));
                NotifyOfPropertyChange(nameof(DisplayedSignDate));
                NotifyOfPropertyChange(nameof(ProcessedSignatureData));
            }
        }
    }
}
