// Stand-in for the client's object storage: a folder on disk mirrored in memory as folder and
// "File" objects, with the repository, file provider, modifier and builders that the client
// hands to extensions.
using Ascon.Pilot.SDK;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using IOFile = System.IO.File;

namespace PilotHost
{
    public class ObjectType : IType
    {
        public static readonly ObjectType Folder = new ObjectType("Folder");
        public static readonly ObjectType File = new ObjectType("File");

        public ObjectType(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// The current person in this stub is fixed: id 1, main position 1, named after the
    /// operating-system user, unlike the client, which gives the person who is logged in to it.
    /// </summary>
    public class Person : IPerson, IPosition
    {
        public int Id => 1;

        public string ActualName => Environment.UserName;

        public IPosition MainPosition => this;

        public int Position => 1;
    }

    public class SignatureRequest : ISignatureRequest, ISignatureBuilder
    {
        public Guid Id { get; set; }

        public int PositionId { get; set; }

        public List<string> Signs { get; } = new List<string>();

        IReadOnlyList<string> ISignatureRequest.Signs => Signs;

        public string PublicKeyOid { get; set; }

        public CadesType CadesType { get; set; }

        public bool IsAdditional { get; set; }

        public string RequestSigner { get; set; }

        public ISignatureBuilder WithSign(string sign) { Signs.Add(sign); return this; }

        public ISignatureBuilder WithPublicKeyOid(string publicKeyOid) { PublicKeyOid = publicKeyOid; return this; }

        public ISignatureBuilder WithLastSignCadesType(CadesType cadesType) { CadesType = cadesType; return this; }

        public ISignatureBuilder WithIsAdditional(bool isAdditional) { IsAdditional = isAdditional; return this; }

        public ISignatureBuilder WithPositionId(int positionId) { PositionId = positionId; return this; }

        public ISignatureBuilder WithRequestSigner(string requestSigner) { RequestSigner = requestSigner; return this; }
    }

    public class StoredFile : IFile
    {
        public StoredFile(string name, byte[] content)
        {
            Id = Guid.NewGuid();
            Name = name;
            Content = content;
            Md5 = Convert.ToHexString(MD5.HashData(content));
        }

        public Guid Id { get; }

        public string Name { get; }

        public string Md5 { get; }

        public byte[] Content { get; }

        public List<SignatureRequest> Requests { get; } = new List<SignatureRequest>();

        public IReadOnlyList<ISignatureRequest> SignatureRequests => Requests;
    }

    public class DataObject : IDataObject, IObjectStateInfo, IFilesSnapshot
    {
        public DataObject(Guid parentId, IType type, string title)
        {
            Id = Guid.NewGuid();
            ParentId = parentId;
            Type = type;
            Attributes["$Title"] = title;
        }

        public Guid Id { get; }

        public Guid ParentId { get; }

        public IType Type { get; }

        public string DisplayName => Attributes.TryGetValue("$Title", out var title) ? (string)title : string.Empty;

        public Dictionary<string, object> Attributes { get; private set; } = new Dictionary<string, object>();

        IReadOnlyDictionary<string, object> IDataObject.Attributes => Attributes;

        public ObjectState State { get; set; }

        public IObjectStateInfo ObjectStateInfo => this;

        public List<StoredFile> Files { get; private set; } = new List<StoredFile>();

        IReadOnlyList<IFile> IFilesSnapshot.Files => Files;

        public IFilesSnapshot ActualFileSnapshot => this;

        /// <summary>
        /// A copy to change without touching what others hold; files are shared.
        /// </summary>
        public DataObject Clone()
        {
            var copy = (DataObject)MemberwiseClone();
            copy.Attributes = new Dictionary<string, object>(Attributes);
            copy.Files = new List<StoredFile>(Files);
            return copy;
        }
    }

    public class Storage : IObjectsRepository, IFileProvider
    {
        private readonly Dictionary<Guid, DataObject> _objects = new Dictionary<Guid, DataObject>();
        private readonly DataObject _root;
        private readonly string _rootPath;

        public Storage(string folder)
        {
            _rootPath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            _root = new DataObject(Guid.Empty, ObjectType.Folder, Path.GetFileName(_rootPath));
            _objects[_root.Id] = _root;
            Mirror(_root, _rootPath);
        }

        /// <summary>
        /// What GetCurrentAccess gives on every object; full access unless a test takes some away.
        /// </summary>
        public AccessLevel Access { get; set; } = AccessLevel.Create | AccessLevel.Delete | AccessLevel.Agreement;

        public IReadOnlyCollection<DataObject> Objects
        {
            get { lock (_objects) return _objects.Values.ToList(); }
        }

        public string GetStoragePath()
        {
            return _rootPath;
        }

        public string GetStoragePath(Guid objectId)
        {
            var obj = GetObject(objectId);
            return obj == _root ? _rootPath : Path.Combine(GetStoragePath(obj.ParentId), obj.DisplayName);
        }

        public IEnumerable<IStorageDataObject> GetStorageObjects(IEnumerable<string> paths)
        {
            var objects = Objects.ToDictionary(x => GetStoragePath(x.Id));
            return paths.Select(x => objects.TryGetValue(Path.GetFullPath(x), out var obj)
                ? new StorageDataObject(obj, StorageState.Actual)
                : new StorageDataObject(null, default(StorageState))).ToList();
        }

        public IPerson GetCurrentPerson()
        {
            return new Person();
        }

        /// <summary>
        /// Both arguments are ignored in this stub, so every person gets the same access on every
        /// object, unlike the client, which works out the access of the given person on the given
        /// object.
        /// </summary>
        public AccessLevel GetCurrentAccess(Guid objectId, int personId)
        {
            return Access;
        }

        public IDataObject GetCachedObject(Guid id)
        {
            return GetObject(id);
        }

        public DataObject GetObject(Guid id)
        {
            lock (_objects) return _objects.TryGetValue(id, out var obj) ? obj : null;
        }

        public Stream OpenRead(IFile file)
        {
            return new MemoryStream(((StoredFile)file).Content, false);
        }

        /// <summary>
        /// Puts a new or changed object in place; a new object's file is written into the folder
        /// under its title.
        /// </summary>
        public void Put(DataObject obj)
        {
            bool isNew;
            lock (_objects)
            {
                isNew = !_objects.ContainsKey(obj.Id);
                _objects[obj.Id] = obj;
            }
            if (isNew && obj.Files.Any())
            {
                IOFile.WriteAllBytes(GetStoragePath(obj.Id), obj.Files[0].Content);
            }
        }

        public void Remove(Guid id)
        {
            var path = GetStoragePath(id);
            lock (_objects) _objects.Remove(id);
            if (IOFile.Exists(path))
            {
                IOFile.Delete(path);
            }
        }

        private void Mirror(DataObject folder, string path)
        {
            foreach (var directory in Directory.GetDirectories(path))
            {
                var child = new DataObject(folder.Id, ObjectType.Folder, Path.GetFileName(directory));
                _objects[child.Id] = child;
                Mirror(child, directory);
            }
            foreach (var file in Directory.GetFiles(path))
            {
                var name = Path.GetFileName(file);
                var child = new DataObject(folder.Id, ObjectType.File, name);
                child.Files.Add(new StoredFile(name, IOFile.ReadAllBytes(file)));
                _objects[child.Id] = child;
            }
        }

        private record StorageDataObject(IDataObject DataObject, StorageState State) : IStorageDataObject;
    }

    /// <summary>
    /// Collects changes and puts them in the storage on Apply.
    /// </summary>
    public class Modifier : IObjectModifier
    {
        private readonly Storage _storage;
        private readonly Dictionary<Guid, ObjectBuilder> _changed = new Dictionary<Guid, ObjectBuilder>();
        private readonly List<Guid> _deleted = new List<Guid>();
        private int _applyCount;

        public Modifier(Storage storage)
        {
            _storage = storage;
        }

        public int ApplyCount => Volatile.Read(ref _applyCount);

        public IObjectBuilder Create(Guid parentId, IType type)
        {
            var builder = new ObjectBuilder(new DataObject(parentId, type, string.Empty));
            _changed[builder.Object.Id] = builder;
            return builder;
        }

        public IObjectBuilder Edit(IDataObject obj)
        {
            return EditById(obj.Id);
        }

        public IObjectBuilder EditById(Guid objectId)
        {
            if (!_changed.TryGetValue(objectId, out var builder))
            {
                builder = new ObjectBuilder(_storage.GetObject(objectId).Clone());
                _changed[objectId] = builder;
            }
            return builder;
        }

        public void Delete(IDataObject obj)
        {
            _deleted.Add(obj.Id);
        }

        public void Apply()
        {
            foreach (var builder in _changed.Values)
            {
                _storage.Put(builder.Object);
            }
            foreach (var id in _deleted)
            {
                _storage.Remove(id);
            }
            _changed.Clear();
            _deleted.Clear();
            Interlocked.Increment(ref _applyCount);
        }
    }

    public class ObjectBuilder : IObjectBuilder, ISignatureModifier
    {
        private IEnumerable<StoredFile> _signedFiles = Enumerable.Empty<StoredFile>();

        public ObjectBuilder(DataObject obj)
        {
            Object = obj;
        }

        public DataObject Object { get; }

        public IObjectBuilder SetAttribute(string name, string value)
        {
            Object.Attributes[name] = value;
            return this;
        }

        public IObjectBuilder AddFile(string name, Stream content, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, out Guid fileId)
        {
            using var copy = new MemoryStream();
            content.CopyTo(copy);
            var file = new StoredFile(name, copy.ToArray());
            Object.Files.Add(file);
            fileId = file.Id;
            return this;
        }

        public ISignatureModifier SetSignatures(Func<IFile, bool> filesPredicate)
        {
            _signedFiles = Object.Files.Where(x => filesPredicate(x)).ToList();
            return this;
        }

        public ISignatureBuilder Add(Guid id)
        {
            var request = new SignatureRequest { Id = id };
            foreach (var file in _signedFiles)
            {
                file.Requests.Add(request);
            }
            return request;
        }

        public ISignatureBuilder Edit(Guid id)
        {
            return _signedFiles.SelectMany(x => x.Requests).First(x => x.Id == id);
        }
    }
}
