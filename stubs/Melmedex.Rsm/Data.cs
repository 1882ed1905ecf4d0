// Stand-in for the RSM client API's data types (job definitions, statuses, ids, download results): the members
// the testing clients use, written from how they use them.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core.Data
{
    /// <summary>
    /// The user a client acts for, on a remote gateway.
    /// </summary>
    public interface IUserContext
    {
        string UserIdentifier { get; }

        string ServiceHost { get; }
    }
}

namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    public class JobDataDefinition
    {
        public JobDataDefinition(string displayName, string jobType, string name, string template, string clientDirectory)
        {
            DisplayName = displayName;
            ClientDirectory = clientDirectory;
        }

        public string DisplayName { get; }

        public string ClientDirectory { get; }
    }

    public class JobDestinationDefinition
    {
        public JobDestinationDefinition(string configuredQueue)
        {
            ConfiguredQueue = configuredQueue;
        }

        public string ConfiguredQueue { get; }
    }

    public class JobResourceDefinition
    {
        public JobResourceDefinition(int cores, bool distributed, bool exclusive, int memory)
        {
            Cores = cores;
        }

        public int Cores { get; }
    }

    public class EnvironmentDefinition
    {
        public EnvironmentDefinition(Dictionary<string, string> variables)
        {
            Variables = variables ?? new Dictionary<string, string>();
        }

        public Dictionary<string, string> Variables { get; }
    }

    /// <summary>
    /// One command: the application and its arguments for each platform.
    /// </summary>
    public class ApplicationDefinition
    {
        public string Name { get; set; }

        public string WindowsApplication { get; set; }

        public string WindowsArguments { get; set; }

        public string LinuxApplication { get; set; }

        public string LinuxArguments { get; set; }
    }

    public class ApplicationCollectionDefinition
    {
        public ApplicationCollectionDefinition(List<ApplicationDefinition> applicationDefinitions)
        {
            ApplicationDefinitions = applicationDefinitions;
        }

        public List<ApplicationDefinition> ApplicationDefinitions { get; }
    }

    /// <summary>
    /// A file pattern with its tag: normal, failure, cancel, progress, or exclude.
    /// </summary>
    public class JobFileDefinition
    {
        public JobFileDefinition(string searchPattern, string tag = "normal")
        {
            SearchPattern = searchPattern;
            Tag = tag;
        }

        public string SearchPattern { get; }

        public string Tag { get; }

        public bool IsExclusion => Tag == "exclude";
    }

    public class JobFileHandlingDefinition
    {
        public JobFileHandlingDefinition(bool automaticInputs, bool automaticOutputs)
            : this(automaticInputs, automaticOutputs, new JobFileDefinition[0], new JobFileDefinition[0])
        {
        }

        public JobFileHandlingDefinition(List<string> inputFiles, List<string> outputFiles)
            : this(false, false, inputFiles.Select(f => new JobFileDefinition(f)), outputFiles.Select(f => new JobFileDefinition(f)))
        {
        }

        public JobFileHandlingDefinition(string workingDirectory, IEnumerable<JobFileDefinition> inputFiles, IEnumerable<JobFileDefinition> outputFiles)
            : this(false, false, inputFiles, outputFiles)
        {
            WorkingDirectory = workingDirectory;
        }

        public JobFileHandlingDefinition(bool automaticInputs, bool automaticOutputs, IEnumerable<JobFileDefinition> inputFiles,
            IEnumerable<JobFileDefinition> outputFiles)
        {
            AutomaticInputs = automaticInputs;
            AutomaticOutputs = automaticOutputs;
            InputFiles = inputFiles.ToList().AsReadOnly();
            OutputFiles = outputFiles.ToList().AsReadOnly();
        }

        public bool AutomaticInputs { get; }

        public bool AutomaticOutputs { get; }

        public ReadOnlyCollection<JobFileDefinition> InputFiles { get; }

        public ReadOnlyCollection<JobFileDefinition> OutputFiles { get; }

        /// <summary>
        /// Folder of a storage job below its storage, or null.
        /// </summary>
        public string WorkingDirectory { get; }
    }

    public class FullJobDefinition
    {
        public FullJobDefinition(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling)
            : this(null, destination, data, fileHandling)
        {
        }

        public FullJobDefinition(string persistedStorageId, JobDestinationDefinition destination, JobDataDefinition data,
            JobFileHandlingDefinition fileHandling)
            : this(persistedStorageId, destination, data, new JobResourceDefinition(1, false, false, 0), fileHandling, null, null)
        {
        }

        public FullJobDefinition(string persistedStorageId, string queue, JobDataDefinition data, JobResourceDefinition resources,
            JobFileHandlingDefinition fileHandling, EnvironmentDefinition environment, ApplicationCollectionDefinition commands)
            : this(persistedStorageId, new JobDestinationDefinition(queue), data, resources, fileHandling, environment, commands)
        {
        }

        public FullJobDefinition(string persistedStorageId, JobDestinationDefinition destination, JobDataDefinition data,
            JobResourceDefinition resources, JobFileHandlingDefinition fileHandling, EnvironmentDefinition environment,
            ApplicationCollectionDefinition commands)
        {
            PersistedStorageId = persistedStorageId;
            Destination = destination;
            Data = data;
            Resources = resources;
            FileHandling = fileHandling;
            Environment = environment;
            Commands = commands;
        }

        /// <summary>
        /// The storage the job runs in; null or empty for a job with its own working folder.
        /// </summary>
        public string PersistedStorageId { get; set; }

        public JobDestinationDefinition Destination { get; }

        public string Queue => Destination.ConfiguredQueue;

        public JobDataDefinition Data { get; }

        public JobResourceDefinition Resources { get; }

        public JobFileHandlingDefinition FileHandling { get; }

        public EnvironmentDefinition Environment { get; }

        /// <summary>
        /// The commands to run; when null the job's commands.xml says them.
        /// </summary>
        public ApplicationCollectionDefinition Commands { get; }
    }
}

namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    public interface IJobStatus
    {
        bool IsTerminal { get; }

        bool Successful { get; }

        bool Failed { get; }

        bool Aborted { get; }
    }

    /// <summary>
    /// A job's status: queued or running while none of the three is set.
    /// </summary>
    public class ActiveSubmitStatus : IJobStatus
    {
        public ActiveSubmitStatus(bool successful, bool failed, bool aborted)
        {
            Successful = successful;
            Failed = failed;
            Aborted = aborted;
        }

        public bool IsTerminal => Successful || Failed || Aborted;

        public bool Successful { get; }

        public bool Failed { get; }

        public bool Aborted { get; }
    }

    /// <summary>
    /// An id that lets a client take up the interaction with its job later.
    /// </summary>
    public interface IPersistableId
    {
        IInteractionClient ResumeInteraction(IUserContext context);
    }

    public class JobManagementJobId
    {
        public JobManagementJobId(string internalId)
        {
            InternalId = internalId;
        }

        public string InternalId { get; }
    }

    public interface IDownloadResult
    {
        bool Successful { get; }
    }
}

namespace Melmedex.Rsm.Client.Native.Data.Runtime
{
    public class NativeJobId : IPersistableId
    {
        public NativeJobId(string internalId)
        {
            JobManagementJobId = new JobManagementJobId(internalId);
        }

        public JobManagementJobId JobManagementJobId { get; }

        public IInteractionClient ResumeInteraction(IUserContext context)
        {
            return new InteractionClient(JobService.Find(JobManagementJobId.InternalId));
        }
    }

    public class NativeDownloadResult : IDownloadResult
    {
        public NativeDownloadResult(bool successful, bool inputsKept, bool outputsFound, ReadOnlyCollection<string> filesTransferred)
        {
            Successful = successful;
            FilesTransferred = filesTransferred;
        }

        public bool Successful { get; }

        public ReadOnlyCollection<string> FilesTransferred { get; }
    }
}

namespace Melmedex.Rsm.Client.gRPC.Data.Runtime
{
    /// <summary>
    /// Id of a job run through the remote gateway, which the stand-in does not rebuild: it never hands one out.
    /// </summary>
    public class GrpcJobId
    {
        public JobManagementJobId JobManagementJobId { get; }
    }
}
