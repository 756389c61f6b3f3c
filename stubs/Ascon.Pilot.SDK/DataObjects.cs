// Stand-in for the host SDK's data-object model: the objects of the document storage, their
// files, signature requests, people and access rights, as the extension reads them. The host
// (stubs/PilotHost here) implements the interfaces.
using System;
using System.Collections.Generic;

namespace Ascon.Pilot.SDK
{
    public enum ObjectState
    {
        Alive,
        InRecycleBin,
        DeletedPermanently
    }

    [Flags]
    public enum AccessLevel
    {
        None = 0,
        Create = 1,
        Delete = 2,
        Agreement = 4
    }

    public interface IType
    {
        string Name { get; }
    }

    public interface IObjectStateInfo
    {
        ObjectState State { get; }
    }

    public interface IDataObject
    {
        Guid Id { get; }

        Guid ParentId { get; }

        IType Type { get; }

        string DisplayName { get; }

        IReadOnlyDictionary<string, object> Attributes { get; }

        IObjectStateInfo ObjectStateInfo { get; }

        IFilesSnapshot ActualFileSnapshot { get; }
    }

    public interface IFilesSnapshot
    {
        IReadOnlyList<IFile> Files { get; }
    }

    public interface IFile
    {
        Guid Id { get; }

        string Name { get; }

        string Md5 { get; }

        IReadOnlyList<ISignatureRequest> SignatureRequests { get; }
    }

    /// <summary>
    /// A request for a signature on a file. Each sign is the id of the file that holds the
    /// signature.
    /// </summary>
    public interface ISignatureRequest
    {
        Guid Id { get; }

        int PositionId { get; }

        IReadOnlyList<string> Signs { get; }
    }

    public interface IPosition
    {
        int Position { get; }
    }

    public interface IPerson
    {
        int Id { get; }

        string ActualName { get; }

        IPosition MainPosition { get; }
    }

    public class DataObjectChange
    {
        public DataObjectChange(IDataObject old, IDataObject @new)
        {
            Old = old;
            New = @new;
        }

        /// <summary>
        /// Null when the object is new.
        /// </summary>
        public IDataObject Old { get; }

        public IDataObject New { get; }
    }
}
