using System;
using System.Collections.Generic;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;

namespace Melmedex.Rsm.TestingClients
{
    /// <summary>
    /// Interface for TestingClient methods that need to be public.
    /// </summary>
    public interface ITestingClient
    {
        /// <summary>
        /// Runs an async basic test
        /// </summary>
        /// <param name="queue">Which queue to use</param>
        /// <param name="rootTemporaryClientDirectory">Where to copy files</param>
        /// <param name="cleanUpClientDirectory">Whether to clean up the remote directory</param>
        /// <returns>results</returns>
        ITestingClientAsyncResult BasicTestAsync(string queue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory);

        /// <summary>
        /// Runs a basic test and waits for completion
        /// </summary>
        /// <param name="queue">Which queue to use</param>
        /// <param name="rootTemporaryClientDirectory">Where to copy files</param>
        /// <param name="cleanUpClientDirectory">Whether to clean up the remote directory</param>
        /// <returns>true if results were all ok</returns>
        bool BasicTestAndWait(string queue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory);
        
        /// <summary>
        /// Runs an async check of large files
        /// </summary>
        /// <param name="queue">Which queue to use</param>
        /// <param name="rootTemporaryClientDirectory">Where to copy files</param>
        /// <param name="cleanUpClientDirectory">Whether to clean up the remote directory</param>
        /// <param name="bigFileSizeInMegabytes">How big to make the big file</param>
        /// <returns>results</returns>
        ITestingClientAsyncResult BigFileTestAsync(string queue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, long bigFileSizeInMegabytes);
        
        /// <summary>
        /// Runs a large file test and waits for completion
        /// </summary>
        /// <param name="queue">Which queue to use</param>
        /// <param name="rootTemporaryClientDirectory">Where to copy files</param>
        /// <param name="cleanUpClientDirectory">Whether to clean up the remote directory</param>
        /// <param name="bigFileSizeInMegabytes">How big to make the big file</param>
        /// <returns>true if results were all ok</returns>
        bool BigFileTestAndWait(string queue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, long bigFileSizeInMegabytes);
    }

    /// <summary>
    /// wrapper for async invoke results to expose a few methods
    /// </summary>
    public interface ITestingClientAsyncResult : IClientAsyncResult<bool>, IDisposable
    {
        /// <summary>
        /// Starts the underlying test task
        /// </summary>
        void StartTask();

        /// <summary>
        /// Gets the id of the underlying test task
        /// </summary>
        string TaskId { get; }

        /// <summary>
        /// Gets the persistable id of the job
        /// </summary>
        IPersistableId PersistableId { get; }

        /// <summary>
        /// Gets the current status of the job
        /// </summary>
        IJobStatus CurrentJobStatus { get; }

        /// <summary>
        /// Gets whether the test is still active
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// Gets any messages captured by comparing the results to what is expected
        /// </summary>
        List<string> Messages { get; }

        /// <summary>
        /// Gets or sets how long the client sleeps after an action
        /// </summary>
        int ClientSleepTimeAfterAction { get; set; }

        /// <summary>
        /// Gets the results of the jobs this test runs
        /// </summary>
        List<ITestingClientAsyncResult> AsyncResults { get; }

        /// <summary>
        /// Writes a message about the given result
        /// </summary>
        void WriteMessage(ITestingClientAsyncResult result, bool error, int indentLevel, bool addPrefix, string messageFormat, params object[] parameters);
    }




    #region action server enum

    /// <summary>
    /// what to do when we call back to the server
    /// </summary>
    public enum TestJobAction
    {
        /// <summary>
        /// none
        /// </summary>
        None,
        /// <summary>
        /// inquire the job
        /// </summary>
        Inquire,
        /// <summary>
        /// soft kill
        /// </summary>
        Interrupt,
        /// <summary>
        /// hard kill
        /// </summary>
        Abort
    }

    /// <summary>
    /// when to call back to the server
    /// </summary>
    public enum TestJobActionTiming
    {
        /// <summary>
        /// no timing
        /// </summary>
        None,
        /// <summary>
        /// during job submission
        /// </summary>
        DuringSubmit,
        /// <summary>
        /// after job submission.
        /// </summary>
        /// <remarks>
        /// Seems to be a bad idea if we're trying to inquire because the client might want actual progress info...
        /// but if we are aborting then it's important to wait until we are sure the job is in the cluster manager
        /// </remarks>
        AfterSubmit,

        /// <summary>
        /// when the job says it is running
        /// </summary>
        AfterRunning
    }

    /// <summary>
    /// Determines when to clean up the client job directory
    /// </summary>
    public enum TestJobCleanupOption
    {
        /// <summary>
        /// Always
        /// </summary>
        Always,

        /// <summary>
        /// After success
        /// </summary>
        AfterSuccess,

        /// <summary>
        /// Never
        /// </summary>
        Never,

    }
    #endregion

    /// <summary>
    /// option flags to use when creating a file
    /// </summary>
    [Flags]
    public enum TestJobFileCreationFlags
    {
        /// <summary>
        /// no options
        /// </summary>
        None = 0,
        /// <summary>
        /// use a job subdirectory name
        /// </summary>
        UseSubdirectory = 1,
        /// <summary>
        /// add some random capital letters
        /// </summary>
        HasCapitalization = 2,
        /// <summary>
        /// put random spaces in the filename
        /// </summary>
        HasSpaces = 4,
        /// <summary>
        /// bad file name!
        /// </summary>
        HasSpecialCharacters = 8,
        /// <summary>
        /// random binary gak in each file
        /// </summary>
        IsBinary = 16
    }

    /// <summary>
    /// how to generate wildcard mapping for file filtering
    /// </summary>
    public enum TestJobFileFiltering
    {
        /// <summary>
        /// use the framework to create a wildcard mapping from the expected generated output files
        /// </summary>
        Automatic,
        /// <summary>
        /// add an extra wildcard mapping to use the glob match filtering and wipe out the one Automatic generated
        /// </summary>
        GlobMatch,
        /// <summary>
        /// add an extra wildcard mapping to use a list of absolute paths and wipe out the one Automatic generated
        /// </summary>
        Explicit
    }

    /// <summary>
    /// used to control the default size of files
    /// </summary>
    public enum TestJobFileSize
    {
        /// <summary>
        /// ~5k
        /// </summary>
        Small,
        /// <summary>
        /// ~100k
        /// </summary>
        Medium,
        /// <summary>
        /// ~2m
        /// </summary>
        Large
    }

    /// <summary>
    /// what type of tets job to run
    /// </summary>
    public enum TestJobType
    {
        /// <summary>
        /// generate one command for running the mock solver
        /// </summary>
        Normal,
        /// <summary>
        /// generate a command for each core
        /// </summary>
        Serial,
        /// <summary>
        /// generate one command that will use mpi
        /// </summary>
        Parallel,
        /// <summary>
        /// generate two commands - one with subdirectories and one without
        /// </summary>
        Transfer,
    }

    /// <summary>
    /// Custom validation for client results
    /// </summary>
    /// <param name="clientDirectory">The client directory</param>
    /// <param name="downloadResult">The download result</param>
    /// <param name="finalStatus">The final status</param>
    /// <param name="jobController">The job controller</param>
    /// <returns>bool</returns>
    public delegate bool ValidateFinalResults(string clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus, TestJobController jobController);

    /// <summary>
    /// Custom action and validation during a job
    /// </summary>
    /// <param name="clientDirectory">The client directory</param>
    /// <param name="fullJobDefinition">The job definition</param>
    /// <param name="client">The interaction client</param>
    /// <param name="jobController">The job controller</param>
    /// <returns>bool</returns>
    public delegate bool PerformActionAndValidate(string clientDirectory, FullJobDefinition fullJobDefinition,
        IInteractionClient client, TestJobController jobController);

    /// <summary>
    /// Custom cleanup before the job is finalized
    /// </summary>
    /// <param name="clientDirectory">The client directory</param>
    /// <param name="jobController">The job controller</param>
    public delegate void PreFinalizeCleanup(string clientDirectory, TestJobController jobController);
}
