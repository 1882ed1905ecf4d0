// Stand-in for the RSM client API's submission and interaction, and for the RSM service behind it: jobs run on
// this machine, in process, one at a time in submission order, each by /bin/sh in its working folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Melmedex.Rsm.Client.CommandsXml;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Native.Data.Runtime;
using Melmedex.Rsm.Client.Storage;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.Client.Core
{
    public interface IJobBoundClient
    {
        IPersistableId PersistableId { get; }
    }

    public interface IInteractionClient : IJobBoundClient
    {
        IJobStatus QueryStatusAndWait();

        /// <summary>
        /// Downloads the job's outputs of that tag to the client folder now.
        /// </summary>
        IDownloadResult InquireByTagAndWait(string tag);

        /// <summary>
        /// Downloads the job's outputs matching the pattern to the client folder now.
        /// </summary>
        IDownloadResult InquireByNameAndWait(string pattern);

        /// <summary>
        /// Uploads the input files tagged cancel, which tell the application to stop.
        /// </summary>
        bool TryInterruptAndWait();

        /// <summary>
        /// Aborts the job (kills its processes) and waits for its end.
        /// </summary>
        bool TryAbortAndWaitForCompletion(out IJobStatus finalStatus);

        /// <summary>
        /// Waits for the end of the job, then downloads its outputs (a storage job's caller downloads them).
        /// </summary>
        IFinalizeAsyncResult FinalizeAsync();

        void ReleaseAndWait();
    }

    public interface IFinalizationClient
    {
        IDownloadResult DownloadResult { get; }

        IJobStatus FinalStatus { get; }

        void Release();
    }

    public interface ISubmissionAsyncResult : IClientAsyncResult<IInteractionClient>
    {
        /// <summary>
        /// Cancels the submission and waits: no job and no interaction client are left.
        /// </summary>
        void CancelAndWait();
    }

    public interface IFinalizeAsyncResult : IClientAsyncResult<IFinalizationClient>
    {
    }

    public interface ICommandsXmlBasedSubmissionClient
    {
        ISubmissionAsyncResult SubmitAsync(FullJobDefinition definition);
    }

    public class SubmissionFactory
    {
        private SubmissionFactory()
        {
        }

        /// <summary>
        /// The factory for the user; jobs run on this machine whatever the context.
        /// </summary>
        public static SubmissionFactory Create(IUserContext context)
        {
            return new SubmissionFactory();
        }

        public ICommandsXmlBasedSubmissionClient CreateSubmissionClient()
        {
            return new SubmissionClient();
        }
    }

    public class ClientPollingDefaults
    {
        public int InteractionClientWaitForCompletionMillisecondsPollFrequency { get; private set; }

        public static ClientPollingDefaults CreateDefault()
        {
            return new ClientPollingDefaults { InteractionClientWaitForCompletionMillisecondsPollFrequency = 250 };
        }
    }

    internal sealed class SubmissionClient : ICommandsXmlBasedSubmissionClient
    {
        public ISubmissionAsyncResult SubmitAsync(FullJobDefinition definition)
        {
            return new SubmissionAsyncResult(token => new InteractionClient(JobService.Submit(definition, token)));
        }
    }

    internal sealed class SubmissionAsyncResult : DelegateAsyncResult<IInteractionClient>, ISubmissionAsyncResult
    {
        internal SubmissionAsyncResult(Func<CancellationToken, IInteractionClient> operation)
            : base(operation)
        {
        }

        public void CancelAndWait()
        {
            CancellationTokenSource.Cancel();
            IInteractionClient client = null;
            try
            {
                client = WaitForCompletion();
            }
            catch (OperationCanceledException)
            {
            }
            client?.ReleaseAndWait();
        }
    }

    internal sealed class FinalizeAsyncResult : DelegateAsyncResult<IFinalizationClient>, IFinalizeAsyncResult
    {
        internal FinalizeAsyncResult(Func<CancellationToken, IFinalizationClient> operation)
            : base(operation)
        {
        }
    }

    internal sealed class InteractionClient : IInteractionClient, IInteractionClientAdvanced
    {
        private readonly RsmJob _job;

        internal InteractionClient(RsmJob job)
        {
            _job = job;
        }

        public IPersistableId PersistableId => new NativeJobId(_job.Id);

        public IJobStatus QueryStatusAndWait()
        {
            return _job.Status;
        }

        public IJobStatus WaitForRunning()
        {
            _job.Started.Wait();
            return _job.Status;
        }

        public IDownloadResult InquireByTagAndWait(string tag)
        {
            return _job.DownloadOutputs(tag, false);
        }

        public IDownloadResult InquireByNameAndWait(string pattern)
        {
            return _job.Download(new[] { pattern });
        }

        public bool TryInterruptAndWait()
        {
            FileHandlingDefinitionFiles files = _job.Files;
            FileTransfer.Copy(_job.ClientDirectory, _job.WorkingDirectory, files.Patterns(files.Inputs, false, "cancel"), files.Exclusions(files.Inputs), true, true);
            return true;
        }

        public bool TryAbortAndWaitForCompletion(out IJobStatus finalStatus)
        {
            _job.Abort();
            finalStatus = _job.Status;
            return finalStatus.Aborted;
        }

        public IFinalizeAsyncResult FinalizeAsync()
        {
            return new FinalizeAsyncResult(token =>
            {
                _job.Ended.Wait(token);
                IDownloadResult download = _job.StorageJob ? null : _job.DownloadOutputs(null, true);
                return new FinalizationClient(_job, download);
            });
        }

        public void ReleaseAndWait()
        {
            _job.Release();
        }
    }

    internal sealed class FinalizationClient : IFinalizationClient
    {
        private readonly RsmJob _job;

        internal FinalizationClient(RsmJob job, IDownloadResult downloadResult)
        {
            _job = job;
            DownloadResult = downloadResult;
            FinalStatus = job.Status;
        }

        public IDownloadResult DownloadResult { get; }

        public IJobStatus FinalStatus { get; }

        public void Release()
        {
            _job.Release();
        }
    }

    /// <summary>
    /// The job file patterns of a definition, read as RSM does: automatic means every file (*), and only for the
    /// normal tag; the tag exclude marks exclusions.
    /// </summary>
    internal sealed class FileHandlingDefinitionFiles
    {
        internal FileHandlingDefinitionFiles(JobFileHandlingDefinition definition)
        {
            Definition = definition;
        }

        internal JobFileHandlingDefinition Definition { get; }

        internal IEnumerable<JobFileDefinition> Inputs => Definition.InputFiles;

        internal IEnumerable<JobFileDefinition> Outputs => Definition.OutputFiles;

        internal IEnumerable<string> Patterns(IEnumerable<JobFileDefinition> files, bool automatic, string tag)
        {
            IEnumerable<string> all = automatic && tag == "normal" ? new[] { "*" } : new string[0];
            return all.Concat(files.Where(f => f.Tag == tag).Select(f => f.SearchPattern));
        }

        internal IEnumerable<string> Exclusions(IEnumerable<JobFileDefinition> files)
        {
            return files.Where(f => f.IsExclusion).Select(f => f.SearchPattern);
        }
    }

    internal sealed class RsmJob
    {
        private static readonly TimeSpan QueueWait = TimeSpan.FromSeconds(1);

        private readonly object _lock = new object();
        private readonly DateTime _submitted = DateTime.UtcNow;
        private Process _process;

        internal RsmJob(FullJobDefinition definition, ClusterConfiguration queue, string workingDirectory)
        {
            Definition = definition;
            Queue = queue;
            WorkingDirectory = workingDirectory;
            Files = new FileHandlingDefinitionFiles(definition.FileHandling);
            Status = new ActiveSubmitStatus(false, false, false);
        }

        internal string Id { get; } = Guid.NewGuid().ToString();

        internal FullJobDefinition Definition { get; }

        internal ClusterConfiguration Queue { get; }

        internal string WorkingDirectory { get; }

        internal string ClientDirectory => Definition.Data.ClientDirectory;

        internal bool StorageJob => !string.IsNullOrEmpty(Definition.PersistedStorageId);

        internal FileHandlingDefinitionFiles Files { get; }

        internal ActiveSubmitStatus Status { get; private set; }

        /// <summary>
        /// Set when the job has started running, or has ended without running.
        /// </summary>
        internal ManualResetEventSlim Started { get; } = new ManualResetEventSlim(false);

        internal ManualResetEventSlim Ended { get; } = new ManualResetEventSlim(false);

        /// <summary>
        /// The console output of the job, kept out of its working folder.
        /// </summary>
        internal StringBuilder Output { get; } = new StringBuilder();

        internal void Run()
        {
            TimeSpan wait = _submitted + QueueWait - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                Ended.Wait(wait);
            }
            lock (_lock)
            {
                if (Status.IsTerminal)
                {
                    return;
                }
                try
                {
                    _process = Process.Start(CreateStartInfo());
                    _process.OutputDataReceived += (s, e) => AppendOutput(e.Data);
                    _process.ErrorDataReceived += (s, e) => AppendOutput(e.Data);
                    _process.BeginOutputReadLine();
                    _process.BeginErrorReadLine();
                }
                catch (Exception e)
                {
                    AppendOutput(e.Message);
                    End(new ActiveSubmitStatus(false, true, false));
                    return;
                }
                Started.Set();
            }
            _process.WaitForExit();
            lock (_lock)
            {
                End(new ActiveSubmitStatus(_process.ExitCode == 0, _process.ExitCode != 0, false));
            }
        }

        internal void Abort()
        {
            lock (_lock)
            {
                if (Status.IsTerminal)
                {
                    return;
                }
                Status = new ActiveSubmitStatus(false, false, true);
                if (_process == null)
                {
                    End(Status);
                    return;
                }
                _process.Kill(true);
            }
            Ended.Wait();
        }

        internal void Release()
        {
            Abort();
            JobService.Remove(this);
            if (!StorageJob && Directory.Exists(WorkingDirectory))
            {
                Directory.Delete(WorkingDirectory, true);
            }
        }

        /// <summary>
        /// Downloads the outputs of the tag (by default the one of the final status) to the client folder.
        /// </summary>
        internal IDownloadResult DownloadOutputs(string tag, bool automatic)
        {
            tag = tag ?? (Status.Successful ? "normal" : Status.Failed ? "failure" : "cancel");
            return Download(Files.Patterns(Files.Outputs, automatic && Files.Definition.AutomaticOutputs, tag));
        }

        internal IDownloadResult Download(IEnumerable<string> patterns)
        {
            ReadOnlyCollection<string> files = FileTransfer.Copy(WorkingDirectory, ClientDirectory, patterns, Files.Exclusions(Files.Outputs), true, false);
            return new NativeDownloadResult(true, true, files.Count > 0, files);
        }

        private void End(ActiveSubmitStatus status)
        {
            if (!Status.IsTerminal || status.Aborted)
            {
                Status = status;
            }
            Started.Set();
            Ended.Set();
        }

        private void AppendOutput(string line)
        {
            lock (Output)
            {
                Output.AppendLine(line);
            }
        }

        private ProcessStartInfo CreateStartInfo()
        {
            ApplicationCollectionDefinition commands = Definition.Commands;
            Dictionary<string, string> variables = Definition.Environment?.Variables;
            if (commands == null)
            {
                var commandsXml = CommandsXmlUtilities.ReadCommandsXmlFile(Path.Combine(WorkingDirectory, "commands.xml"));
                commands = commandsXml.Item1;
                variables = commandsXml.Item3;
            }
            var startInfo = new ProcessStartInfo("/bin/sh")
            {
                WorkingDirectory = WorkingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(string.Join(" && ", commands.ApplicationDefinitions.Select(a => a.LinuxApplication + " " + a.LinuxArguments)));
            foreach (KeyValuePair<string, string> variable in variables ?? new Dictionary<string, string>())
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }
            startInfo.Environment[ApplicationConfiguration.AwpRootEnvironmentVariableName] = ApplicationConfiguration.InstallRoot;
            startInfo.Environment["RSM_SHARE_STAGING_DIRECTORY"] = WorkingDirectory;
            startInfo.Environment["RSM_MACHINES"] = "localhost:" + Definition.Resources.Cores;
            startInfo.Environment["RSM_LOCAL_SCRATCH_DIRECTORY"] = Queue.LocalScratchDirectory ?? string.Empty;
            return startInfo;
        }
    }

    /// <summary>
    /// The RSM service: the jobs it knows, and the queue that runs them.
    /// </summary>
    internal static class JobService
    {
        private static readonly ConcurrentDictionary<string, RsmJob> Jobs = new ConcurrentDictionary<string, RsmJob>();
        private static readonly BlockingCollection<RsmJob> Pending = new BlockingCollection<RsmJob>();

        static JobService()
        {
            new Thread(() =>
            {
                foreach (RsmJob job in Pending.GetConsumingEnumerable())
                {
                    job.Run();
                }
            }) { IsBackground = true, Name = "RSM queue" }.Start();
        }

        /// <summary>
        /// Creates the job's working folder (in its storage, or its own with the inputs uploaded) and queues it.
        /// </summary>
        internal static RsmJob Submit(FullJobDefinition definition, CancellationToken token)
        {
            ClusterConfiguration queue = ClusterConfigurationManager.FindQueue(definition.Queue);
            string workingDirectory = string.IsNullOrEmpty(definition.PersistedStorageId)
                ? Path.Combine(ApplicationConfiguration.StagingRoot, "jobs", Guid.NewGuid().ToString())
                : Path.Combine(StorageClient.FindStorage(definition.PersistedStorageId).Directory, definition.FileHandling.WorkingDirectory ?? string.Empty);
            var job = new RsmJob(definition, queue, workingDirectory);
            Directory.CreateDirectory(workingDirectory);
            if (!job.StorageJob)
            {
                FileHandlingDefinitionFiles files = job.Files;
                FileTransfer.Copy(job.ClientDirectory, workingDirectory, files.Patterns(files.Inputs, files.Definition.AutomaticInputs, "normal"),
                    files.Exclusions(files.Inputs), true, true);
            }
            if (token.IsCancellationRequested)
            {
                job.Release();
                token.ThrowIfCancellationRequested();
            }
            Jobs[job.Id] = job;
            Pending.Add(job);
            return job;
        }

        internal static RsmJob Find(string id)
        {
            if (!Jobs.TryGetValue(id, out RsmJob job))
            {
                throw new InvalidOperationException("No job " + id);
            }
            return job;
        }

        internal static void Remove(RsmJob job)
        {
            Jobs.TryRemove(job.Id, out _);
        }
    }

    /// <summary>
    /// Copies files between a client folder and a working or storage folder, and keeps track of what was uploaded.
    /// </summary>
    internal static class FileTransfer
    {
        private static readonly ConcurrentDictionary<string, (long, DateTime)> Uploaded = new ConcurrentDictionary<string, (long, DateTime)>();

        /// <summary>
        /// Copies the files below <paramref name="from"/> matching the patterns and none of the exclusions to the
        /// same relative paths below <paramref name="to"/>; gives those relative paths. A pattern is '*' and '?'
        /// globs on a file name, after an optional folder part: with recursion, files at any depth below that folder
        /// match. A rooted pattern names files outside <paramref name="from"/>, which go to the top. An upload that
        /// tracks records what it wrote; a download that tracks skips a file uploaded so and unchanged since.
        /// </summary>
        internal static ReadOnlyCollection<string> Copy(string from, string to, IEnumerable<string> patterns, IEnumerable<string> exclusions,
            bool recursive, bool upload, bool tracking = true)
        {
            HashSet<string> excluded = FindAll(from, exclusions, recursive);
            var copied = new List<string>();
            foreach (string pattern in patterns)
            {
                foreach (string file in Find(from, pattern, recursive).Where(f => !excluded.Contains(f)))
                {
                    string relative = Path.IsPathRooted(pattern) ? Path.GetFileName(file) : Path.GetRelativePath(from, file).Replace('\\', '/');
                    if (copied.Contains(relative) || (!upload && tracking && Uploaded.TryGetValue(Path.GetFullPath(file), out var stamp) && stamp.Equals(Stamp(file))))
                    {
                        continue;
                    }
                    string target = Path.GetFullPath(Path.Combine(to, relative));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                    if (upload && tracking)
                    {
                        Uploaded[target] = Stamp(target);
                    }
                    copied.Add(relative);
                }
            }
            return copied.AsReadOnly();
        }

        /// <summary>
        /// The files below the root that match the pattern (see <see cref="Copy"/>).
        /// </summary>
        internal static IEnumerable<string> Find(string root, string pattern, bool recursive)
        {
            string path = Path.Combine(root, pattern.Replace('\\', '/'));
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                return new string[0];
            }
            var name = new System.Text.RegularExpressions.Regex(
                "^" + System.Text.RegularExpressions.Regex.Escape(Path.GetFileName(path)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
            SearchOption depth = recursive && !Path.IsPathRooted(pattern) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return Directory.EnumerateFiles(directory, "*", depth).Where(f => name.IsMatch(Path.GetFileName(f))).ToList();
        }

        /// <summary>
        /// The files below the root that match any of the patterns (none when there are none).
        /// </summary>
        internal static HashSet<string> FindAll(string root, IEnumerable<string> patterns, bool recursive)
        {
            return new HashSet<string>((patterns ?? new string[0]).SelectMany(p => Find(root, p, recursive)));
        }

        private static (long, DateTime) Stamp(string file)
        {
            var info = new FileInfo(file);
            return (info.Length, info.LastWriteTimeUtc);
        }
    }
}

namespace Melmedex.Rsm.Client.Core.Advanced
{
    public interface IInteractionClientAdvanced
    {
        /// <summary>
        /// Waits until the job runs, or has ended without running.
        /// </summary>
        IJobStatus WaitForRunning();
    }
}

namespace Melmedex.Rsm.Client.Common
{
    public static class Logging
    {
        public static void LogException(Exception exception, string message = null)
        {
            Trace.TraceError("{0}{1}", message == null ? string.Empty : message + ": ", exception);
        }
    }
}
