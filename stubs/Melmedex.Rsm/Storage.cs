// Stand-in for RSM storage: a storage is a folder under the staging root (or, where the cluster configuration
// shares the client folder, the client folder itself), with files going up and coming down by pattern.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Storage.Data;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.Client.Storage.Data
{
    public class StorageFileDefinition
    {
        public StorageFileDefinition(string pattern)
        {
            Pattern = pattern;
        }

        public string Pattern { get; }
    }

    /// <summary>
    /// Files to move between a local folder and a location (folder) in a storage: patterns as for job files,
    /// exclusions, whether an upload is tracked (and a download skips tracked files), and whether subfolders count.
    /// </summary>
    public class StorageTransferDefinition
    {
        public StorageTransferDefinition(string localDirectory, string storageLocation, string tag)
            : this(localDirectory, storageLocation, tag, null, null, true, true)
        {
        }

        public StorageTransferDefinition(string localDirectory, string storageLocation, string tag, List<StorageFileDefinition> files,
            List<StorageFileDefinition> exclusions, bool uploadTracking, bool recursive)
        {
            LocalDirectory = localDirectory;
            StorageLocation = storageLocation;
            Tag = tag;
            Files = files ?? new List<StorageFileDefinition>();
            Exclusions = exclusions ?? new List<StorageFileDefinition>();
            UploadTracking = uploadTracking;
            Recursive = recursive;
        }

        public string LocalDirectory { get; }

        public string StorageLocation { get; }

        public string Tag { get; }

        public List<StorageFileDefinition> Files { get; }

        public List<StorageFileDefinition> Exclusions { get; }

        public bool UploadTracking { get; }

        public bool Recursive { get; }

        public void AddFile(StorageFileDefinition file)
        {
            Files.Add(file);
        }

        public void AddFiles(IEnumerable<StorageFileDefinition> files)
        {
            Files.AddRange(files);
        }

        public void AddExclusion(StorageFileDefinition file)
        {
            Exclusions.Add(file);
        }
    }
}

namespace Melmedex.Rsm.Client.Storage
{
    public interface ICreateStorageResult
    {
        bool Successful { get; }

        string PersistableId { get; }
    }

    public interface IStorageFilesResult
    {
        bool Successful { get; }

        ReadOnlyCollection<string> Files { get; }
    }

    public interface ITransferStorageResult
    {
        bool Successful { get; }

        ReadOnlyCollection<string> FilesTransferred { get; }
    }

    public interface IReleaseStorageResult
    {
        bool Successful { get; }
    }

    public interface ICreateStorageAsyncResult : IClientAsyncResult<ICreateStorageResult>
    {
    }

    public interface IListStorageAsyncResult : IClientAsyncResult<IStorageFilesResult>
    {
    }

    public interface IDeleteFilesStorageAsyncResult : IClientAsyncResult<IStorageFilesResult>
    {
    }

    public interface ITransferStorageAsyncResult : IClientAsyncResult<ITransferStorageResult>
    {
    }

    public class StorageId
    {
        private readonly string _id;

        internal StorageId(string id)
        {
            _id = id;
        }

        public string ToPersistableFormat()
        {
            return _id;
        }
    }

    public interface IStorageInformation
    {
        StorageId Id { get; }

        /// <summary>
        /// True where the storage is the client folder itself.
        /// </summary>
        bool IsClientDirectory { get; }
    }

    public interface IStorageClient
    {
        ICreateStorageAsyncResult CreateStorageAsync(string name, string clientDirectory, string clusterConfigurationName);

        IStorageInformation GetStorageInformation(string storageId);

        IListStorageAsyncResult ListStorageAsync(string storageId, IEnumerable<string> patterns, bool recursive);

        IDeleteFilesStorageAsyncResult DeleteFilesAsync(string storageId, IEnumerable<string> patterns, IEnumerable<string> exclusions, bool recursive);

        ITransferStorageAsyncResult UploadAsync(string storageId, List<StorageTransferDefinition> definitions);

        ITransferStorageAsyncResult UploadAsync(string storageId, string localDirectory, IEnumerable<string> files, IEnumerable<string> exclusions,
            string tag, bool uploadTracking);

        ITransferStorageAsyncResult DownloadAsync(string storageId, List<StorageTransferDefinition> definitions);

        ITransferStorageAsyncResult DownloadAsync(string storageId, string localDirectory, IEnumerable<string> files, IEnumerable<string> exclusions,
            string tag, bool uploadTracking);

        IClientAsyncResult<IReleaseStorageResult> ReleaseAsync(string storageId, bool deleteFiles);
    }

    public class StorageClientFactory
    {
        private StorageClientFactory()
        {
        }

        public static StorageClientFactory Create(IUserContext context)
        {
            return new StorageClientFactory();
        }

        public IStorageClient CreateStorageClient()
        {
            return new StorageClient();
        }
    }

    internal sealed class StorageResult : ICreateStorageResult, IStorageFilesResult, ITransferStorageResult, IReleaseStorageResult
    {
        public bool Successful { get; set; } = true;

        public string PersistableId { get; set; }

        public ReadOnlyCollection<string> Files { get; set; }

        public ReadOnlyCollection<string> FilesTransferred => Files;
    }

    internal sealed class CreateStorageAsyncResult : DelegateAsyncResult<ICreateStorageResult>, ICreateStorageAsyncResult
    {
        internal CreateStorageAsyncResult(Func<ICreateStorageResult> operation)
            : base(token => operation())
        {
        }
    }

    internal sealed class FilesStorageAsyncResult : DelegateAsyncResult<IStorageFilesResult>, IListStorageAsyncResult, IDeleteFilesStorageAsyncResult
    {
        internal FilesStorageAsyncResult(Func<IStorageFilesResult> operation)
            : base(token => operation())
        {
        }
    }

    internal sealed class TransferStorageAsyncResult : DelegateAsyncResult<ITransferStorageResult>, ITransferStorageAsyncResult
    {
        internal TransferStorageAsyncResult(Func<ITransferStorageResult> operation)
            : base(token => operation())
        {
        }
    }

    internal sealed class StorageInformation : IStorageInformation
    {
        public StorageId Id { get; set; }

        public bool IsClientDirectory { get; set; }

        internal string Directory { get; set; }
    }

    internal sealed class StorageClient : IStorageClient
    {
        private static readonly ConcurrentDictionary<string, StorageInformation> Storages = new ConcurrentDictionary<string, StorageInformation>();

        internal static StorageInformation FindStorage(string storageId)
        {
            if (!Storages.TryGetValue(storageId, out StorageInformation storage))
            {
                throw new InvalidOperationException("No storage " + storageId);
            }
            return storage;
        }

        public ICreateStorageAsyncResult CreateStorageAsync(string name, string clientDirectory, string clusterConfigurationName)
        {
            return new CreateStorageAsyncResult(() =>
            {
                ClusterConfiguration configuration = ClusterConfigurationManager.Queues.FirstOrDefault(q => q.ClusterConfigurationName == clusterConfigurationName);
                if (configuration == null)
                {
                    return new StorageResult { Successful = false };
                }
                string id = Guid.NewGuid().ToString();
                bool shared = configuration.FileTransferOption == FileTransferOption.No;
                var storage = new StorageInformation
                {
                    Id = new StorageId(id),
                    IsClientDirectory = shared,
                    Directory = shared ? clientDirectory : Path.Combine(ApplicationConfiguration.StagingRoot, "storage", id)
                };
                System.IO.Directory.CreateDirectory(storage.Directory);
                Storages[id] = storage;
                return new StorageResult { PersistableId = id };
            });
        }

        public IStorageInformation GetStorageInformation(string storageId)
        {
            return FindStorage(storageId);
        }

        public IListStorageAsyncResult ListStorageAsync(string storageId, IEnumerable<string> patterns, bool recursive)
        {
            return new FilesStorageAsyncResult(() => new StorageResult { Files = Find(storageId, patterns, null, recursive) });
        }

        public IDeleteFilesStorageAsyncResult DeleteFilesAsync(string storageId, IEnumerable<string> patterns, IEnumerable<string> exclusions, bool recursive)
        {
            return new FilesStorageAsyncResult(() =>
            {
                ReadOnlyCollection<string> files = Find(storageId, patterns, exclusions, recursive);
                foreach (string file in files)
                {
                    File.Delete(Path.Combine(FindStorage(storageId).Directory, file));
                }
                return new StorageResult { Files = files };
            });
        }

        public ITransferStorageAsyncResult UploadAsync(string storageId, List<StorageTransferDefinition> definitions)
        {
            return Transfer(storageId, definitions, true);
        }

        public ITransferStorageAsyncResult UploadAsync(string storageId, string localDirectory, IEnumerable<string> files, IEnumerable<string> exclusions,
            string tag, bool uploadTracking)
        {
            return Transfer(storageId, new List<StorageTransferDefinition> { Definition(localDirectory, files, exclusions, tag, uploadTracking) }, true);
        }

        public ITransferStorageAsyncResult DownloadAsync(string storageId, List<StorageTransferDefinition> definitions)
        {
            return Transfer(storageId, definitions, false);
        }

        public ITransferStorageAsyncResult DownloadAsync(string storageId, string localDirectory, IEnumerable<string> files, IEnumerable<string> exclusions,
            string tag, bool uploadTracking)
        {
            return Transfer(storageId, new List<StorageTransferDefinition> { Definition(localDirectory, files, exclusions, tag, uploadTracking) }, false);
        }

        /// <summary>
        /// Forgets the storage; deletes its folder when asked, unless it is the client folder. Releasing twice does nothing.
        /// </summary>
        public IClientAsyncResult<IReleaseStorageResult> ReleaseAsync(string storageId, bool deleteFiles)
        {
            return new DelegateAsyncResult<IReleaseStorageResult>(token =>
            {
                if (Storages.TryRemove(storageId, out StorageInformation storage) && deleteFiles && !storage.IsClientDirectory
                    && System.IO.Directory.Exists(storage.Directory))
                {
                    System.IO.Directory.Delete(storage.Directory, true);
                }
                return new StorageResult();
            });
        }

        private static StorageTransferDefinition Definition(string localDirectory, IEnumerable<string> files, IEnumerable<string> exclusions,
            string tag, bool uploadTracking)
        {
            return new StorageTransferDefinition(localDirectory, string.Empty, tag, files.Select(f => new StorageFileDefinition(f)).ToList(),
                exclusions?.Select(f => new StorageFileDefinition(f)).ToList(), uploadTracking, true);
        }

        /// <summary>
        /// The files of the storage matching the patterns and none of the exclusions, relative to the storage.
        /// </summary>
        private static ReadOnlyCollection<string> Find(string storageId, IEnumerable<string> patterns, IEnumerable<string> exclusions, bool recursive)
        {
            string root = FindStorage(storageId).Directory;
            HashSet<string> excluded = FileTransfer.FindAll(root, exclusions, recursive);
            return patterns.SelectMany(p => FileTransfer.Find(root, p, recursive)).Where(f => !excluded.Contains(f))
                .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).Distinct().ToList().AsReadOnly();
        }

        private static ITransferStorageAsyncResult Transfer(string storageId, List<StorageTransferDefinition> definitions, bool upload)
        {
            return new TransferStorageAsyncResult(() =>
            {
                var files = new List<string>();
                foreach (StorageTransferDefinition definition in definitions)
                {
                    string location = Path.Combine(FindStorage(storageId).Directory, definition.StorageLocation ?? string.Empty);
                    files.AddRange(FileTransfer.Copy(upload ? definition.LocalDirectory : location, upload ? location : definition.LocalDirectory,
                        definition.Files.Select(f => f.Pattern), definition.Exclusions.Select(f => f.Pattern), definition.Recursive, upload,
                        definition.UploadTracking));
                }
                return new StorageResult { Files = files.AsReadOnly() };
            });
        }
    }
}
