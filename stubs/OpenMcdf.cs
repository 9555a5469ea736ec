// Stand-in for the older OpenMcdf classes that src/Program.cs is written against (CompoundFile,
// CFStorage, CFStream, CFItem), with only the members it calls. The served OpenMcdf 3.3.0 does all
// compound-file work (RootStorage, Storage, CfbStream); nothing here reads or writes the format.
using System;
using System.IO;

namespace OpenMcdf
{
    public enum CFSUpdateMode { Update }

    public enum CFSConfiguration { Default }

    public class CFItem
    {
        internal CFItem(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsStorage => this is CFStorage;

        public bool IsStream => this is CFStream;
    }

    public class CFStorage : CFItem
    {
        private readonly Storage storage;

        internal CFStorage(Storage storage) : base(storage.EntryInfo.Name)
        {
            this.storage = storage;
        }

        public void VisitEntries(Action<CFItem> action, bool recursive)
        {
            foreach (EntryInfo entry in storage.EnumerateEntries())
            {
                if (entry.Type == EntryType.Storage)
                {
                    var child = new CFStorage(storage.OpenStorage(entry.Name));
                    action(child);
                    if (recursive)
                        child.VisitEntries(action, true);
                }
                else
                {
                    action(new CFStream(storage, entry.Name));
                }
            }
        }

        public CFStorage AddStorage(string name)
        {
            return new CFStorage(storage.CreateStorage(name));
        }

        public CFStream AddStream(string name)
        {
            storage.CreateStream(name).Dispose();
            return new CFStream(storage, name);
        }

        public bool TryGetStorage(string name, out CFStorage cfStorage)
        {
            cfStorage = storage.TryOpenStorage(name, out Storage found) ? new CFStorage(found) : null;
            return cfStorage != null;
        }

        public bool TryGetStream(string name, out CFStream cfStream)
        {
            cfStream = null;
            if (!storage.TryOpenStream(name, out CfbStream found))
                return false;
            found.Dispose();
            cfStream = new CFStream(storage, name);
            return true;
        }
    }

    public class CFStream : CFItem
    {
        private readonly Storage parent;

        internal CFStream(Storage parent, string name) : base(name)
        {
            this.parent = parent;
        }

        public byte[] GetData()
        {
            using CfbStream stream = parent.OpenStream(Name);
            var data = new byte[stream.Length];
            stream.ReadExactly(data);
            return data;
        }

        public void SetData(byte[] data)
        {
            using (CfbStream stream = parent.OpenStream(Name))
                stream.SetLength(0);
            Append(data);
        }

        public void Append(byte[] data)
        {
            using CfbStream stream = parent.OpenStream(Name);
            stream.Seek(0, SeekOrigin.End);
            stream.Write(data);
        }
    }

    public class CompoundFile
    {
        private readonly RootStorage root;

        /// <summary>A new empty document, held in memory until SaveAs.</summary>
        public CompoundFile() : this(OpenMcdf.RootStorage.CreateInMemory())
        {
        }

        /// <summary>Opens a file to read.</summary>
        public CompoundFile(string fileName) : this(OpenMcdf.RootStorage.OpenRead(fileName))
        {
        }

        /// <summary>Opens a file for update; Commit writes the changes back into it.</summary>
        public CompoundFile(string fileName, CFSUpdateMode updateMode, CFSConfiguration configParameters)
            : this(OpenMcdf.RootStorage.Open(fileName, FileMode.Open, StorageModeFlags.Transacted))
        {
        }

        private CompoundFile(RootStorage root)
        {
            this.root = root;
            RootStorage = new CFStorage(root);
        }

        public CFStorage RootStorage { get; }

        public void SaveAs(string fileName)
        {
            root.SwitchTo(fileName);
        }

        public void Commit()
        {
            root.Commit();
        }

        public void Close()
        {
            root.Dispose();
        }
    }
}
