// Stand-in for the host SDK's service interfaces that the host hands to extensions through MEF:
// the object repository, the modifier with its builders, the file provider, the dialog service,
// the storage context and the extension points (menus, change processors). The host
// (stubs/PilotHost here) implements them.
using System;
using System.Collections.Generic;
using System.IO;

namespace Ascon.Pilot.SDK
{
    public enum StorageState
    {
        /// <summary>
        /// The path is not in the storage folder.
        /// </summary>
        None,
        Actual
    }

    public enum PilotBalloonIcon
    {
        Info
    }

    public interface IStorageDataObject
    {
        IDataObject DataObject { get; }

        StorageState State { get; }
    }

    public class StorageContext
    {
        public StorageContext(IEnumerable<IStorageDataObject> selectedObjects)
        {
            SelectedObjects = selectedObjects;
        }

        public IEnumerable<IStorageDataObject> SelectedObjects { get; }
    }

    public interface IObjectsRepository
    {
        /// <summary>
        /// The root of the storage folder.
        /// </summary>
        string GetStoragePath();

        string GetStoragePath(Guid objectId);

        /// <summary>
        /// One entry per path; a path outside the storage gets a default StorageState.
        /// </summary>
        IEnumerable<IStorageDataObject> GetStorageObjects(IEnumerable<string> paths);

        IPerson GetCurrentPerson();

        AccessLevel GetCurrentAccess(Guid objectId, int personId);

        /// <summary>
        /// The object as the host has it now, or null.
        /// </summary>
        IDataObject GetCachedObject(Guid id);
    }

    public interface IFileProvider
    {
        Stream OpenRead(IFile file);
    }

    public interface IPilotDialogService
    {
        void ShowBalloon(string title, string text, PilotBalloonIcon icon);
    }

    public interface IObjectModifier
    {
        IObjectBuilder Create(Guid parentId, IType type);

        IObjectBuilder Edit(IDataObject obj);

        IObjectBuilder EditById(Guid objectId);

        void Delete(IDataObject obj);

        /// <summary>
        /// Commits every change made since the last Apply.
        /// </summary>
        void Apply();
    }

    public interface IObjectBuilder
    {
        IObjectBuilder SetAttribute(string name, string value);

        IObjectBuilder AddFile(string name, Stream content, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, out Guid fileId);

        /// <summary>
        /// Changes the signature requests of the object's files that match the predicate.
        /// </summary>
        ISignatureModifier SetSignatures(Func<IFile, bool> filesPredicate);
    }

    public interface ISignatureModifier
    {
        ISignatureBuilder Add(Guid id);

        /// <summary>
        /// An existing request, by its id.
        /// </summary>
        ISignatureBuilder Edit(Guid id);
    }

    public interface ISignatureBuilder
    {
        ISignatureBuilder WithSign(string sign);

        ISignatureBuilder WithPublicKeyOid(string publicKeyOid);

        ISignatureBuilder WithLastSignCadesType(CadesType cadesType);

        ISignatureBuilder WithIsAdditional(bool isAdditional);

        ISignatureBuilder WithPositionId(int positionId);

        ISignatureBuilder WithRequestSigner(string requestSigner);
    }

    /// <summary>
    /// Exported by extensions; the host calls it for every batch of object changes.
    /// </summary>
    public interface IObjectChangeProcessor
    {
        bool ProcessChanges(IEnumerable<DataObjectChange> changes, IObjectModifier modifier);
    }
}
