/*
 * Signs a batch of selected objects one after another while a progress dialog bound to this model
 * shows how many are done. RunAsync opens the dialog and calls SignAsync for each object, checking
 * the shared cancellation token between objects. SignAsync takes the first PDF- or XPS-like file
 * and finds its unsigned signature requests for the allowed positions. If there are none, it adds
 * an additional request for the current person's main position and reloads the object. It then
 * signs on a worker thread and applies the changes. On failure an error dialog lets the user
 * retry, skip or cancel the whole batch.
 */
using Ascon.Pilot.SDK;
using Ascon.Pilot.SDK.Controls3.Commands;
using Ascon.Pilot.SDK.Extensions2;
using Ascon.Pilot.Theme.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CryptoProvider.CryptoAPI.BatchDigitalSigner
{
    public class ProgressDialogModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Both masks are matched against the extension including its dot and ignoring case, so
        /// ".DWFX" counts as XPS-like and "report.pdf.bak" matches neither.
        /// </summary>
        const string PDF_ALIKE_REGEX_MASK = @"\.pdf$";
        const string XPS_ALIKE_REGEX_MASK = @"\.xps$|\.dwfx$";

        /// <summary>
        /// Assigned only in RunAsync, so CloseCommand and the error dialog need RunAsync to have
        /// run first.
        /// </summary>
        private ProgressDialog _progressView;
        private int _signedDocsCount;
        private List<IDataObject> _selectedObjects;
        private IDigitalSigner _signer;
        private IFileProvider _fileProvider;
        private readonly IObjectModifier _modifier;
        private readonly IObjectsRepository _repository;
        private IEnumerable<int> _suitablePositions;
        private ICertificate _certificate;
        /// <summary>
        /// Passed to the ProgressDialog, whose closing cancels it; SignAsync also cancels it when
        /// the error dialog returns no result.
        /// </summary>
        private CancellationTokenSource _cancelToken;

        public ProgressDialogModel(List<IDataObject> selectedObjects, IDigitalSigner signer, IFileProvider fileProvider, 
            IObjectModifier modifier, IObjectsRepository repository, IEnumerable<int> positions, ICertificate certificate)
        {
            _selectedObjects = selectedObjects;
            _signer = signer;
            _fileProvider = fileProvider;
            _modifier = modifier;
            _repository = repository;
            _suitablePositions = positions;
            _certificate = certificate;
            _cancelToken = new CancellationTokenSource();

            // The lambda reads _progressView when the command runs, so it refers to the dialog
            // created in RunAsync.
            CloseCommand = new DelegateCommand(() => _progressView.Close());
        }

        public ICommand CloseCommand { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public int TotalDocsCount 
        {
            get
            {
                return _selectedObjects.Count;
            }
        }
        public int SignedDocsCount 
        {
            get
            {
                return _signedDocsCount;
            }
            set
            {
                _signedDocsCount = value;
                OnPropertyChanged(nameof(SignedDocsCount));
            }
        }
        public bool IsInProgress
        {
            get 
            {
                // For 3 selected objects and 2 processed this stays true. An empty selection gives
                // 0 == 0, which is false at once.
                return SignedDocsCount != TotalDocsCount;
            }
        }
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public async Task RunAsync()
        {
            _progressView = new ProgressDialog(_cancelToken)
            {
                DataContext = this
            };
            _progressView.SetParentWindow(LayoutHelper.GetOwnerWindow());
            _progressView.Show();
            foreach (var document in _selectedObjects)
            {
                // Checked only between objects, so the object in progress finishes first;
                // returning here skips the IsInProgress notification below.
                if (_cancelToken.IsCancellationRequested) { return; }
                await SignAsync(document);

                // Counts every processed object, including those skipped for having no suitable
                // file.
                SignedDocsCount++;
            }
            // IsInProgress is derived, so its change is announced once at the end and not on each
            // increment.
            OnPropertyChanged(nameof(IsInProgress));
        }

        private async Task SignAsync(IDataObject obj)
        {
            var signatureRequests = GetSignatureRequestsToSign(obj, out IFile file);
            if (file == null) { return; }

            // SetSignatures adds the request to every PDF- or XPS-like file of the object. After
            // the reload, it is only picked up if the main position is among the allowed
            // positions; otherwise nothing is signed.
            if (!signatureRequests.Any())
            {
                var currentPerson = _repository.GetCurrentPerson();
                var currentPosition = currentPerson.MainPosition;
                _modifier.Edit(obj)
                         .SetSignatures(x => IsXpsOrPdfAlike(x.Name))
                         .Add(Guid.NewGuid())
                         .WithIsAdditional(true)
                         .WithPositionId(currentPosition.Position)
                         .WithRequestSigner(currentPerson.ActualName);
                _modifier.Apply();

                // Refetched so that GetSignatureRequestsToSign reads the request that was just
                // applied.
                obj = await _repository.GetObjectAsync(obj.Id, CancellationToken.None);
                signatureRequests = GetSignatureRequestsToSign(obj, out file);
            }

            try
            {
                await Task.Run(async () =>
                {
                    foreach (var signatureRequest in signatureRequests)
                    {
                        // A fresh read stream is opened for each request and disposed after its
                        // signing call.
                        using (var stream = _fileProvider.OpenRead(file))
                        {
                            await _signer.SignAsync(_modifier, obj.Id, file, stream, _certificate, signatureRequest);
                        }
                    }
                });
                // If cancellation was requested during signing, Apply is skipped.
                if (_cancelToken.IsCancellationRequested) { return; }
                _modifier.Apply();
            }
            catch (Exception ex)
            {
                ExceptionDialogModel errorDialog = new ExceptionDialogModel(obj, ex.Message, _progressView);
                errorDialog.Show();
                // TryAgain repeats SignAsync for the same object. Skip leaves the counter to move
                // on. A null result cancels the batch and closes the progress dialog.
                switch (errorDialog.CloseResult)
                {
                    case ExceptionDialogResult.TryAgain:
                        await SignAsync(obj);
                        break;
                    case ExceptionDialogResult.Skip:
                        return;
                    case null:
                        _cancelToken.Cancel();
                        _progressView.Close();
                        break;
                }
            }
        }

        private IReadOnlyList<ISignatureRequest> GetSignatureRequestsToSign(IDataObject obj, out IFile file)
        {
            // Only the first PDF- or XPS-like file in the current snapshot is considered.
            file = obj.ActualFileSnapshot.Files.FirstOrDefault(x => IsXpsOrPdfAlike(x.Name));
            if (file == null) { return Array.Empty<ISignatureRequest>(); }

            // Keeps requests for allowed positions that have no signs yet; ToList fixes the result
            // before any later edits.
            return file.SignatureRequests.Where(x => _suitablePositions.Contains(x.PositionId) && !x.Signs.Any())
                                         .ToList();
        }

        public static bool IsPdfAlike(string filePath)
        {
            return IsFileMatchesExtensionMask(filePath, PDF_ALIKE_REGEX_MASK);
        }

        public static bool IsXpsOrPdfAlike(string filePath)
        {
            return IsXpsAlike(filePath) || IsPdfAlike(filePath);
        }

        public static bool IsXpsAlike(string filePath)
        {
            return IsFileMatchesExtensionMask(filePath, XPS_ALIKE_REGEX_MASK);
        }

        public static bool IsFileMatchesExtensionMask(string filePath, string mask)
        {
            // Path.GetExtension gives an empty or null result when there is no extension, and such
            // paths never match.
            string extension = Path.GetExtension(filePath);
            return !string.IsNullOrEmpty(extension) && Regex.IsMatch(extension, mask, RegexOptions.IgnoreCase);
        }
    }
}
