/*
 * Adds "sign" and "verify signatures" commands to the storage context menu, and removes stale
 * signature files when the files they sign change or are deleted. Signing runs on a background
 * task: each file is signed with the chosen certificate, and the Base64 signature is stored as a
 * new ".sig" object next to it. A change handler gathers deleted or content-changed files by
 * parent folder, then deletes the matching signatures on a pool thread and shows a balloon.
 * Verification finds the partner file on disk by name, asks the user to pick one if none is found,
 * and hands both to SignatureVerificationViewModel. All creates, deletes and Apply calls happen
 * under a lock on the shared _modifier.
 */
using CryptoProvider.CryptoAPI.Properties;
using CryptoProvider.CryptoAPI.StorageFileSigner.Dialogs;
using Ascon.Pilot.SDK;
using Ascon.Pilot.SDK.Menu;
using Ascon.Pilot.Theme.Tools;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using IDataObject = Ascon.Pilot.SDK.IDataObject;

namespace CryptoProvider.CryptoAPI.StorageFileSigner
{
    /// <summary>
    /// Exported twice so the same class serves both as a storage menu extension and as a change
    /// processor that sees every object change.
    /// </summary>
    [Export(typeof(IMenu<StorageContext>))]
    [Export(typeof(IObjectChangeProcessor))]
    public class StorageFileSigner : IMenu<StorageContext>, IObjectChangeProcessor
    {
        /// <summary>
        /// Filled with the signed file's full name, for example "plan.pdf" gives "plan.pdf*.sig".
        /// This matches the attachment names SignAsync builds from the file name, a GUID and
        /// ".sig".
        /// </summary>
        private const string SIGNATURE_SEARCH_PATTERN = "{0}*.sig";
        /// <summary>
        /// Filled with the signed file's base name, for example "plan" gives "plan.*".
        /// FindSignedFile then narrows these matches by extension.
        /// </summary>
        private const string SIGNED_FILE_SEARCH_PATTERN = "{0}.*";
        private const string SIG_EXTENSION = ".sig";
        private const string SIGN_COMMAND_NAME = "sign";
        private const string VERIFY_SIGNATURES_COMMAND_NAME = "verify_signatures";
        private readonly IFileProvider _fileProvider;
        private readonly IObjectModifier _modifier;
        private readonly IDigitalSigner _signer;
        private readonly IObjectsRepository _repository;
        private readonly IPilotDialogService _dialogService;

        [ImportingConstructor]
        public StorageFileSigner(IFileProvider fileProvider, IDigitalSigner signer, IObjectModifier modifier, IObjectsRepository repository, IPilotDialogService dialogService)
        {
            _fileProvider = fileProvider;
            _modifier = modifier;
            _signer = signer;
            _repository = repository;
            _dialogService = dialogService;
        }

        public void Build(IMenuBuilder builder, StorageContext context)
        {
            //Если выбраны все файлы котоыре можно подписать
            var files = context.SelectedObjects.Select(x => x.DataObject).Where(x => x.Type.Name == "File" && !IsSignatureFile(x.DisplayName)).ToList();
            // When the menu already has at least five items, the new items go in at position 5;
            // otherwise they go at the top.
            var startIndex = builder.Count >= 5 ? 5 : 0;
            if (files.Any())
            {
                // Sign is still shown without the needed rights, but disabled, so the user can see
                // that the command exists.
                var hasAccessToSign = HasAccessToSign(files);
                builder.AddItem(SIGN_COMMAND_NAME, startIndex).WithIsEnabled(hasAccessToSign).WithHeader(Resources.Sign).WithIcon(StorageIcons.Sign);
                startIndex++;
                // Verify is offered for a signed file only when exactly one such file is selected.
                if (files.Count == 1)
                {
                    builder.AddItem(VERIFY_SIGNATURES_COMMAND_NAME, startIndex).WithHeader(Resources.VerifySignatures).WithIcon(StorageIcons.VerifySignature);
                }
                return;
            }

            // Reached only when no signable file is selected. A single selected ".sig" file gets a
            // verify item, which uses the singular header.
            if (context.SelectedObjects.Select(x => x.DataObject).Where(x => x.Type.Name == "File" && IsSignatureFile(x.DisplayName)).Count() == 1)
            {
                builder.AddItem(VERIFY_SIGNATURES_COMMAND_NAME, startIndex).WithHeader(Resources.VerifySignature).WithIcon(StorageIcons.VerifySignature);
            }
        }

        //Обработка действия в контекстом меню
        public void OnMenuItemClick(string name, StorageContext context)
        {
            if (name == SIGN_COMMAND_NAME)
            {
                ProcessSignCommand(context.SelectedObjects);
                return;
            }

            if (name == VERIFY_SIGNATURES_COMMAND_NAME)
            {
                ProcessVerifySignaturesCommand(context.SelectedObjects);
            }
        }

        //Если были удален или изменен файл
        public bool ProcessChanges(IEnumerable<DataObjectChange> changes, IObjectModifier modifier)
        {
            // Maps a parent folder id to the display names of its deleted or changed files. This
            // lets each folder be resolved once when its signatures are looked up.
            var foldersWithDeletedFiles = new Dictionary<Guid, List<string>>();
            foreach (var change in changes)
            {
                if (change.New.Type.Name == "File" && !IsSignatureFile(change.New.DisplayName))
                {
                    // A file that is in the recycle bin, is permanently deleted, or has new
                    // content counts as gone, because its old signatures no longer match it.
                    if (change.New.ObjectStateInfo.State == ObjectState.InRecycleBin || change.New.ObjectStateInfo.State == ObjectState.DeletedPermanently || IsFileChanged(change))
                    {
                        if (foldersWithDeletedFiles.TryGetValue(change.Old.ParentId, out var files))
                        {
                            files.Add(change.New.DisplayName);
                        }
                        else
                        {
                            foldersWithDeletedFiles.Add(change.Old.ParentId, new List<string> { change.New.DisplayName });
                        }
                    }
                }
            }
            //Начиначем удаление в потоке для избежания блокировки при слишком большом количестве объектов
            if (foldersWithDeletedFiles.Any())
            {
                // The returned task is not awaited. The method returns true at once whether or not
                // any deletions are queued.
                Task.Run(() => { DeleteSignatures(foldersWithDeletedFiles); });
            }

            return true;
        }

        private void ProcessSignCommand(IEnumerable<IStorageDataObject> selectedObjects)
        {
            // Returns early when no certificate comes back, for example when the user cancels the
            // choice.
            var certificate = _signer.GetCertificate();
            if (certificate == null)
            {
                return;
            }

            // Only the first file in each object's current snapshot is signed. Objects with an
            // empty snapshot are dropped.
            var files = selectedObjects.Select(x => x.DataObject).Where(x => x.Type.Name == "File" && !IsSignatureFile(x.DisplayName))
                .Select(x => new SigningItem { Object = x, File = x.ActualFileSnapshot.Files.FirstOrDefault() }).Where(x => x.File != null).ToList();

            if (!files.Any())
            {
                return;
            }

            // Signing runs on a pool thread so the menu click returns at once. Errors are reported
            // per file inside SignAsync.
            Task.Run(async () => { await SignAsync(files, certificate); });
        }

        private void ProcessVerifySignaturesCommand(IEnumerable<IStorageDataObject> selectedObjects)
        {
            var files = selectedObjects.Select(x => x.DataObject).Where(x => x.Type.Name == "File").ToList();
            // A selected signature file takes priority. If there is none, the first non-signature
            // file is checked against all of its signatures.
            var firstSignatureFile = files.FirstOrDefault(x => IsSignatureFile(x.DisplayName));

            if (firstSignatureFile != null)
            {
                VerifySignature(firstSignatureFile);
                return;
            }

            var signedFile = files.FirstOrDefault(x => !IsSignatureFile(x.DisplayName));

            if (signedFile != null)
            {
                VerifyFileSignatures(signedFile);
            }
        }

        private void DeleteSignatures(IReadOnlyDictionary<Guid, List<string>> foldersWithDeletedFiles)
        {
            var deletedSignatures = new List<IDataObject>();
            // Read once, outside the lock, and reused for every Delete access check below.
            var personId = _repository.GetCurrentPerson().Id;
            // Shares the lock with SignAsync, so a background deletion never interleaves its
            // Delete/Apply sequence with a signing Create/Apply.
            lock (_modifier)
            {
                foreach (var folder in foldersWithDeletedFiles)
                {
                    var folderPath = _repository.GetStoragePath(folder.Key);
                    // Signatures are removed only when the folder itself is still alive. If the
                    // whole folder was deleted, its contents are left alone.
                    if (_repository.GetStorageObjects(new[] { folderPath }).FirstOrDefault().DataObject.ObjectStateInfo?.State == ObjectState.Alive)
                    {
                        var subFilePaths = new List<string>();
                        foreach (var file in folder.Value)
                        {
                            var signatures = FindSignatureFiles(folderPath, file);
                            subFilePaths.AddRange(signatures);
                        }
                        foreach (var subFile in _repository.GetStorageObjects(subFilePaths))
                        {
                            // Skips signatures that are already deleted, and those the current
                            // person has no Delete right on.
                            if (subFile.DataObject.ObjectStateInfo.State == ObjectState.Alive && _repository.GetCurrentAccess(subFile.DataObject.Id, personId).HasFlag(AccessLevel.Delete))
                            {
                                _modifier.Delete(subFile.DataObject);
                                deletedSignatures.Add(subFile.DataObject);
                            }
                        }
                    }
                }
                // Returning here skips both Apply and the balloon when nothing was deleted.
                if (!deletedSignatures.Any())
                {
                    return;
                }
                _modifier.Apply();
            }
            ShowDeletionResult(deletedSignatures);
        }

        private void ShowDeletionResult(IReadOnlyCollection<IDataObject> deletedSignatures)
        {
            var names = deletedSignatures.Select(x => x.DisplayName).ToList();
            // At most five names are listed. With 7 deletions, five names are shown and
            // MoreFilesInfo is appended with 2.
            var displayedNames = names.Take(5).ToList();
            var moreFilesCount = names.Count - displayedNames.Count;

            if (moreFilesCount > 0)
            {
                displayedNames.Add(string.Format(Resources.MoreFilesInfo, moreFilesCount));
            }
            var fileNames = string.Join(", ", displayedNames);

            var singleDeletion = deletedSignatures.Count == 1;
            var title = singleDeletion ? Resources.SignatureDeletedTitle : Resources.SignaturesDeletedTitle;
            var info = singleDeletion ? string.Format(Resources.SignatureDeletedInfo, fileNames) : string.Format(Resources.SignaturesDeletedInfo, fileNames);
            // This can be called from the background deletion task, so the balloon is posted to
            // the WPF UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _dialogService.ShowBalloon(title, info, PilotBalloonIcon.Info);
            }));
        }

        private bool HasAccessToSign(IReadOnlyCollection<IDataObject> selectedFiles)
        {
            var personId = _repository.GetCurrentPerson().Id;
            // Signature objects are created in the signed file's parent, so Create is checked on
            // the first file's parent folder. This assumes all selected files share one folder, as
            // they do in a single-level menu.
            var hasAccessToCreate = _repository.GetCurrentAccess(selectedFiles.First().ParentId, personId).HasFlag(AccessLevel.Create);
            //Если меню одноуровневое, то проверяем доступ на создание в текущей папке
            if (!hasAccessToCreate)
            {
                return false;
            }
            //И доступе на подписание выбранных объектов
            return selectedFiles.All(x => _repository.GetCurrentAccess(x.Id, personId).HasFlag(AccessLevel.Agreement));
        }

        /// <summary>
        /// Each file is read and signed outside the lock. Only the object creation and Apply are
        /// serialized, so slow signing does not block deletions.
        /// </summary>
        private async Task SignAsync(IEnumerable<SigningItem> files, ICertificate cert)
        {
            //Создаем новые
            foreach (var file in files)
            {
                // A failure on one file is reported and the loop goes on with the rest.
                try
                {
                    var item = file.File;
                    using var byteContent = _fileProvider.OpenRead(item);
                    var result = await _signer.SignAsync(byteContent, cert);

                    lock (_modifier)
                    {
                        var sigObject = _modifier.Create(file.Object.ParentId, file.Object.Type);
                        // The visible title comes from the signed object's title plus the signer
                        // suffix, for example "Plan" becomes "Plan_Ab c.sig".
                        sigObject.SetAttribute("$Title", GetSigFileName(file.Object));
                        using var stream = new MemoryStream();
                        // The signature is stored as text, not raw bytes. Flush and rewinding to 0
                        // are needed so AddFile reads the whole Base64 string from the start.
                        using var textStream = new StreamWriter(stream);
                        textStream.Write(result.SignatureBase64);
                        textStream.Flush();
                        stream.Position = 0;
                        // The same GUID goes into the attachment name and becomes the signature
                        // record's key. Each signing therefore gets a unique name and record, even
                        // for repeated signatures of the same file.
                        var stamp = Guid.NewGuid();
                        sigObject.AddFile($"{item.Name}{stamp}{SIG_EXTENSION}", stream, DateTime.UtcNow, DateTime.UtcNow,
                                          DateTime.UtcNow, out var sigId);
                        // The new signature record points at the attachment via sigId and keeps
                        // the key OID and CAdES type from the signing result.
                        sigObject.SetSignatures(x => true).Add(stamp).WithSign(sigId.ToString())
                                 .WithPublicKeyOid(result.PublicKeyOid).WithLastSignCadesType(result.CadesType);
                        _modifier.Apply();
                    }
                }
                catch (Exception e)
                {
                    ShowSigningError($"{file.Object?.DisplayName}: {e.Message}");
                }
            }
        }

        // The message box is kept out of SignAsync: a method that names a WinForms type fails as a
        // whole where WinForms cannot load, and signing must not depend on it.
        private static void ShowSigningError(string message)
        {
            System.Windows.Forms.MessageBox.Show(message);
        }

        private void VerifySignature(IDataObject signatureFileObject)
        {
            // A signature file whose partner cannot be found on disk falls back to a single-file
            // picker, and the method stops if the user cancels.
            var signedFilePath = FindSignedFile(_repository.GetStoragePath(signatureFileObject.Id));
            IDataObject signedFileObject;
            if (string.IsNullOrEmpty(signedFilePath))
            {
                var selectedStorageFiles = GetSelectedFiles(Resources.SelectSignedFileTitle, false);
                if (selectedStorageFiles == null)
                {
                    return;
                }

                signedFileObject = selectedStorageFiles.First().DataObject;
            }
            else
            {
                signedFileObject = _repository.GetStorageObjects(new[] { signedFilePath }).FirstOrDefault()?.DataObject;
                if (signedFileObject == null)
                {
                    return;
                }
            }

            var viewModel = new SignatureVerificationViewModel(signedFileObject, new IDataObject[] { signatureFileObject }, _fileProvider, _signer);
            // The returned task is not awaited, so this method returns while verification goes on
            // in the view model.
            viewModel.VerifySignaturesAsync();
        }

        private void VerifyFileSignatures(IDataObject signedFileObject)
        {
            var signedFilePath = _repository.GetStoragePath(signedFileObject.Id);
            // Searches the signed file's on-disk folder for "<name>*.sig" files. If none are
            // found, the user is asked to pick signature files instead.
            var signatureFilePaths = FindSignatureFiles(Path.GetDirectoryName(signedFilePath), Path.GetFileName(signedFilePath)).ToList();
            var signatureFileObjects = new List<IDataObject>();
            if (!signatureFilePaths.Any())
            {
                var selectedStorageFiles = GetSelectedFiles(Resources.SelectSignatureFilesTitle, true);
                if (selectedStorageFiles == null)
                {
                    return;
                }

                signatureFileObjects.AddRange(selectedStorageFiles.Select(x => x.DataObject));
            }
            else
            {
                // Paths that do not resolve to storage objects may be dropped here. If none
                // resolve, verification does not start.
                signatureFileObjects.AddRange(_repository.GetStorageObjects(signatureFilePaths).Select(x => x.DataObject));
                if (!signatureFileObjects.Any())
                {
                    return;
                }
            }

            var viewModel = new SignatureVerificationViewModel(signedFileObject, signatureFileObjects, _fileProvider, _signer);
            viewModel.VerifySignaturesAsync();
        }

        /// <summary>
        /// Only the first file of each snapshot is compared. A new object (no Old) or a file
        /// appearing where there was none is not a change. A file that vanished counts as a change,
        /// and otherwise the MD5 hashes decide.
        /// </summary>
        private static bool IsFileChanged(DataObjectChange change)
        {
            if (change.Old == null)
            {
                return false;
            }

            var newFile = change.New.ActualFileSnapshot.Files.FirstOrDefault();
            var oldFile = change.Old.ActualFileSnapshot.Files.FirstOrDefault();
            if (newFile == null && oldFile == null)
            {
                return false;
            }

            if (newFile != null && oldFile == null)
            {
                return false;
            }

            if (newFile == null && oldFile != null)
            {
                return true;
            }

            return newFile.Md5 != oldFile.Md5;
        }

        private string GetSigFileName(IDataObject obj)
        {
            var name = string.Empty;
            if (obj.Attributes.TryGetValue("$Title", out var title))
                name = (string)title;
            // The suffix comes from the current person at signing time, not from the file's owner.
            var postFix = GetSignatureFilePostfix(_repository.GetCurrentPerson());
            return name + postFix + SIG_EXTENSION;
        }

        /// <summary>
        /// Keeps only letters and whitespace after a leading underscore, for example "Ab c1" gives
        /// "_Ab c". If no character survives, the builder holds only the underscore and an empty
        /// string is returned.
        /// </summary>
        private static string GetSignatureFilePostfix(IPerson person)
        {
            if (person == null)
                return string.Empty;

            var actualName = person.ActualName;
            var builder = new StringBuilder(actualName.Length + 1);
            builder.Append('_');
            foreach (var c in actualName)
                if (char.IsLetter(c) || char.IsWhiteSpace(c))
                    builder.Append(c);
            return builder.Length == 1 ? string.Empty : builder.ToString();
        }

        private static string FindSignedFile(string signatureFilePath)
        {
            if (string.IsNullOrEmpty(signatureFilePath) || !IsSignatureFile(signatureFilePath))
            {
                return null;
            }

            var directory = Path.GetDirectoryName(signatureFilePath);
            var signatureFileName = Path.GetFileName(signatureFilePath);
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(signatureFileName))
            {
                return null;
            }

            // For "plan.pdf1234.sig" this gives "plan.pdf1234". The last dot splits it into the
            // base name "plan" and ".pdf1234", the original extension with the appended stamp.
            var filenameWithoutLastExtension = Path.GetFileNameWithoutExtension(signatureFilePath);
            var lastDotIndex = filenameWithoutLastExtension.LastIndexOf('.');
            // Without a dot after the first character, no original extension can be recovered, so
            // nothing is returned.
            if (lastDotIndex <= 0)
            {
                return null;
            }

            var fileNameWithoutExtensions = filenameWithoutLastExtension.Substring(0, lastDotIndex);
            var extensionWithArbitraryCharacters = filenameWithoutLastExtension.Substring(lastDotIndex);

            var searchPattern = string.Format(SIGNED_FILE_SEARCH_PATTERN, fileNameWithoutExtensions);
            try
            {
                // A candidate matches when its extension is a case-insensitive prefix of the
                // stamped part, so ".pdf" matches ".pdf1234". The ".sig" file itself does not
                // match, because ".sig" is not a prefix there.
                return Directory.GetFiles(directory, searchPattern).FirstOrDefault(path => extensionWithArbitraryCharacters.StartsWith(Path.GetExtension(path), StringComparison.InvariantCultureIgnoreCase));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static IEnumerable<string> FindSignatureFiles(string directory, string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(directory))
            {
                return Array.Empty<string>();
            }

            var filter = string.Format(SIGNATURE_SEARCH_PATTERN, fileName);
            try
            {
                // The wildcard match is checked again with IsSignatureFile, so only names that
                // really end in ".sig" are returned.
                return Directory.GetFiles(directory, filter).Where(IsSignatureFile);
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        private static bool IsSignatureFile(string fileName)
        {
            return fileName.EndsWith(SIG_EXTENSION, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Loops until the user cancels, which returns null, or picks only paths that map to
        /// storage objects. Any pick outside the storage shows a message and reopens the dialog.
        /// </summary>
        public IReadOnlyCollection<IStorageDataObject> GetSelectedFiles(string dialogTitle, bool multiselect)
        {
            while (true)
            {
                var initialDirectory = _repository.GetStoragePath();

                if (!(ShowOpenFileDialog(dialogTitle, initialDirectory, multiselect, out var paths) ?? false))
                {
                    return null;
                }

                var files = _repository.GetStorageObjects(paths).ToList();
                // A default StorageState marks a path that is not a storage object.
                if (files.All(x => x.State != default(StorageState)))
                {
                    return files;
                }

                System.Windows.Forms.MessageBox.Show(Resources.OnlyPilotStorageFilesAllowed);
            }
        }

        private static bool? ShowOpenFileDialog(string title, string initialDirectory, bool multiselect, out string[] filePaths)
        {
            var dlg = new OpenFileDialog { Title = title, Multiselect = multiselect };
            if (initialDirectory != null)
            {
                // Normalizes the storage root into an absolute path before it is set as the
                // dialog's starting folder.
                var fullPath = Path.GetFullPath(initialDirectory);
                dlg.InitialDirectory = fullPath;
            }
            try
            {
                return dlg.ShowDialog(LayoutHelper.GetOwnerWindow());
            }
            finally
            {
                // Assigned in finally so the out parameter is set on every path out of the method.
                // After a cancel it holds whatever the dialog reports.
                filePaths = dlg.FileNames;
            }
        }
    }
}
