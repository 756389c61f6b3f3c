/*
 * Builds one verification row per signature found among the given signature objects, then checks
 * the rows one by one while a modeless window shows progress. The constructor sorts each signature
 * file. Files with signature requests are checked through the signer using their snapshot. Other
 * files are read and normalized to Base64 text, and when they hold more than one signer they are
 * split into one row per signer. VerifySignaturesAsync must be called after construction: it opens
 * the window, awaits each check in order and writes the outcome or the exception message into its
 * row. The OK command closes the window.
 */
using Ascon.Pilot.SDK;
using Ascon.Pilot.SDK.Controls3;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Ascon.Pilot.SDK.Controls3.Commands;
using CryptoProvider.CryptoAPI.StorageFileSigner.Tools;

namespace CryptoProvider.CryptoAPI.StorageFileSigner.Dialogs
{
    public class SignatureVerificationViewModel : PropertyChangedBase
    {
        private readonly IDataObject _signedFileObject;
        private readonly IFileProvider _fileProvider;
        private readonly IDigitalSigner _signer;

        private SignatureVerificationView _signatureVerificationView;

        public ObservableCollection<SignatureVerificationItemViewModel> VerifiedSignatures { get; } =
            new ObservableCollection<SignatureVerificationItemViewModel>();

        public SignatureVerificationViewModel(IDataObject signedFileObject, IReadOnlyCollection<IDataObject> signatureFileObjects, IFileProvider fileProvider,
            IDigitalSigner signer)
        {
            _signedFileObject = signedFileObject;
            SignedFileName = _signedFileObject.DisplayName;
            _fileProvider = fileProvider;
            _signer = signer;

            // A signature file with pending signature requests is checked through its snapshot.
            // Any other file is read as imported bytes. An object with no file gives no row.
            foreach (var signatureFileObject in signatureFileObjects)
            {
                // Only the first file of each object is used.
                var file = signatureFileObject.ActualFileSnapshot.Files.FirstOrDefault();
                if (file == null)
                    continue;

                if (file.SignatureRequests.Any())
                {
                    VerifiedSignatures.Add(new SignatureVerificationItemViewModel(signatureFileObject.ActualFileSnapshot, signatureFileObject.DisplayName));
                }
                else
                {
                    var signatureByteArray = SignatureConverter.ToBase64ByteArray(_fileProvider.OpenRead(file));
                    var signatureSplitter = new SignatureSplitter();

                    // Load returns false both for unparseable data and for a single signer, so
                    // both cases keep the whole file as one row; only multi-signer data reaches
                    // Split.
                    if (!signatureSplitter.Load(signatureByteArray))
                    {
                        VerifiedSignatures.Add(new SignatureVerificationItemViewModel(signatureByteArray, signatureFileObject.DisplayName));
                        continue;
                    }

                    foreach (var cmsSignedData in signatureSplitter.Split())
                    {
                        // Each per-signer message is re-encoded and converted to Base64 text, so
                        // all imported rows share one format.
                        var signatureByteArrayPerSigner = SignatureConverter.ToBase64ByteArray(cmsSignedData.GetEncoded());
                        VerifiedSignatures.Add(new SignatureVerificationItemViewModel(signatureByteArrayPerSigner, signatureFileObject.DisplayName));
                    }
                }
            }

            // Fixed at construction; no rows are added later.
            SignaturesCount = VerifiedSignatures.Count;

            OkCommand = new DelegateCommand(OkCommandPressed);
        }

        public string SignedFileName { get; }

        public int SignaturesCount { get; }

        public ICommand OkCommand { get; }

        public async Task VerifySignaturesAsync()
        {
            // Without a signed file to check against, no window opens and every row stays in the
            // checking state.
            var signedFile = _signedFileObject.ActualFileSnapshot.Files.FirstOrDefault();
            if (signedFile == null)
            {
                return;
            }

            _signatureVerificationView = new SignatureVerificationView() { DataContext = this };
            _signatureVerificationView.SetParentWindow(Ascon.Pilot.Theme.Tools.LayoutHelper.GetOwnerWindow());
            _signatureVerificationView.Show();

            // Checks run one after another; a failure in one row is caught and stored there, so
            // the loop goes on to the next row.
            foreach (var signatureVerificationItem in VerifiedSignatures)
            {
                try
                {
                    ISignatureVerificationResult signatureData;

                    if (!signatureVerificationItem.IsImportedSignature)
                    {
                        // The signed file is reopened for each check. The request is taken from
                        // the first file's first signature request, which the constructor checked
                        // exists.
                        signatureData = await _signer.ReadSignatureAsync(
                            _signedFileObject,
                            _fileProvider.OpenRead(signedFile),
                            signatureVerificationItem.SignatureActualFilesSnapshot,
                            signatureVerificationItem.SignatureActualFilesSnapshot.Files.First().SignatureRequests.First());
                    }
                    else
                    {
                        signatureData = await _signer.ReadImportedSignatureAsync(_fileProvider.OpenRead(signedFile), signatureVerificationItem.SignatureBase64ByteArray);
                    }

                    signatureVerificationItem.ProcessedSignatureData = signatureData;
                }
                catch (System.Exception ex)
                {
                    // Setting IsChecking works here because no result was assigned, so the item's
                    // setter still accepts the change.
                    signatureVerificationItem.IsChecking = false;
                    signatureVerificationItem.ErrorMessage = ex.Message;
                }
            }
        }

        private void OkCommandPressed()
        {
            CloseView(true);
        }

        private void CloseView(bool dialogResult)
        {
            // The view is shown modeless, so the result is not handed back as DialogResult.
            _signatureVerificationView?.Close();
        }
    }
}
