using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Common;

using Melmedex.Rsm.Client.Native.Data.Runtime;

using Melmedex.Rsm.Client.Storage;
using Melmedex.Rsm.Client.Storage.Data;
using Melmedex.Rsm.Client.gRPC.Data.Runtime;


namespace Melmedex.Rsm.TestingClients
{
    /// <summary>
    /// Testing Async Result for using testing with the client.
    /// We want to submit a job from the testing client.
    /// In order to submit a job, we need to upload our inputs, submit the job, finalize it,
    /// download the job outputs and release our storage.
    /// 
    /// This code can be used for creating a test client that supports testing a mock solver.
    /// Doing so is just a matter of uploading the appropriate inputs and setting the correct information in
    /// the job submission. Refer to "UseAutomaticUpload" and "UseAutomaticDownload" in the job submission. See
    /// that class for documentation.
    /// </summary>
    internal sealed class StorageTestingClientAsyncResult : 
        TaskBasedClientAsyncResult<bool, bool>, ITestingClientAsyncResult

    {
        /// <summary>
        /// Writes a message about the given result.
        /// </summary>
        public delegate void MessageWriter(ITestingClientAsyncResult result, bool error, int indentLevel, bool addPrefix, string messageFormat, params object[] parameters);

        /// <summary>
        /// User context we are creating the job for
        /// </summary>
        private readonly IUserContext _context;

        private readonly FullJobDefinition _fullJobDefinition;
        private readonly ICommandsXmlBasedSubmissionClient _submissionClient;
        /// <summary>
        /// Filled by the submission wait. It stays null when submission fails or is cancelled,
        /// which PersistableId reports as null.
        /// </summary>
        private IInteractionClient _interactionClient;

        /// <summary>
        /// Working directory for the job.
        /// </summary>
        private readonly string _clientDirectory;

        /// <summary>
        /// Deleted alongside the client directory during cleanup.
        /// </summary>
        private readonly List<string> _alternateClientDirectories;

        /// <summary>
        /// The job controller.
        /// Read Only! MODIFYING this instance of the ITestJobController will not change the knowledge that the running
        /// job action has! And modifying this instance of the ITestJobController may result in unintended consequences as it is not copied.
        /// </summary>
        private readonly TestJobController _jobController;

        /// <summary>
        /// Intermediate call when/if the intermediate action parameter is set.
        /// </summary>
        private readonly PreFinalizeCleanup _postIntermediateAction;

        /// <summary>
        /// Intermediate action method.
        /// </summary>
        private readonly PerformActionAndValidate _performAndValidateIntermediateAction;

        /// <summary>
        /// Delegate that performs validation of the finalization and results returned by the solver.
        /// </summary>
        private readonly ValidateFinalResults _validateJobResult;

        private readonly MessageWriter _messageWriter;

        /// <summary>
        /// Manual-reset so the signal stays set for every later PersistableId read.
        /// </summary>
        private readonly ManualResetEvent _submissionCompleteEvent;
        /// <summary>
        /// Null until StartTask.
        /// </summary>
        private Task<bool> _asyncOperationTask;
        /// <summary>
        /// Prevents disposing the event twice.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Whether to delete the data after Release
        /// </summary>
        private bool ManagingStorage { get; set; }

        /// <summary>
        /// Constructor for the client async result.
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="context"></param>
        /// <param name="fullJobDefinition"></param>
        /// <param name="jobController"></param>
        /// <param name="performAndValidateIntermediateAction"></param>
        /// <param name="postIntermediateAction"></param>
        /// <param name="validateJobResult"></param>
        /// <param name="messageWriter"></param>
        internal StorageTestingClientAsyncResult(string taskId, IUserContext context, FullJobDefinition fullJobDefinition, 
            TestJobController jobController, PerformActionAndValidate performAndValidateIntermediateAction,
            PreFinalizeCleanup postIntermediateAction, ValidateFinalResults validateJobResult,
            MessageWriter messageWriter)
        {
            TaskId = taskId;
            _context = context;

            _fullJobDefinition = fullJobDefinition;
            // Each instance gets its own submission client built from the user context.
            _submissionClient = SubmissionFactory.Create(_context).CreateSubmissionClient();

            _clientDirectory = _fullJobDefinition.Data.ClientDirectory;
            _alternateClientDirectories = new List<string>();
            // A null controller or null alternates leave the list empty. The entries are copied,
            // so later changes to the controller's list do not change what gets deleted.
            if (jobController != null
                && jobController.AlternateClientSideTestDirectories != null
                && jobController.AlternateClientSideTestDirectories.Any())
            {
                _alternateClientDirectories.AddRange(jobController.AlternateClientSideTestDirectories);
            }

            _jobController = jobController;

            _performAndValidateIntermediateAction = performAndValidateIntermediateAction;
            _postIntermediateAction = postIntermediateAction;

            _validateJobResult = validateJobResult;

            _messageWriter = messageWriter;

            _submissionCompleteEvent = new ManualResetEvent(false);

            Messages = new List<string>();
        }

        public void StartTask()
        {
            // Only one task per instance. A second call throws instead of starting a second run.
            if (_asyncOperationTask != null)
            {
                throw new InvalidOperationException("Task is already started");
            }
            // OperationTask returns null until this has run.
            _asyncOperationTask = this.BeginTask();
        }

        /// <summary>
        /// Identifier for the job managed by the TestingClientAsyncResult.
        /// </summary>
        public IPersistableId PersistableId
        {
            get
            {
                // Blocks until the submission phase of DoTaskOperation has finished. The event is
                // manual-reset, so once it is set every later read returns at once. After Dispose
                // the wait throws ObjectDisposedException.
                _submissionCompleteEvent.WaitOne();
                if (_interactionClient == null)
                {
                    //When the Submission bails out we will get no IC. No PersistableId.
                    //This might occur when an error is injected.
                    return null;
                }
                return _interactionClient.PersistableId;
            }
        }

        public IJobStatus CurrentJobStatus { get; private set; }

        /// <summary>
        /// Compute the running state of the job.
        /// </summary>
        public bool IsActive
        {
            get
            {
                // No status has been recorded yet, so the job counts as active.
                if (CurrentJobStatus == null)
                {
                    //Before the job status is set (we don't hear from the event in ClientMain and add JobStatus to this result)
                    //the job is considered to be active.
                    return true;
                }
                return !CurrentJobStatus.IsTerminal;
            }
        }

        public List<string> Messages { get; private set; }

        /// <summary>
        /// Allows us to pause the Client after an action is performed. This allows us to test
        /// RSM's ability to handle multiple API calls at or around the time when the client might be malfunctioning.
        /// </summary>
        public int ClientSleepTimeAfterAction { get; set; }

        public string TaskId { get; private set; }

        public List<ITestingClientAsyncResult> AsyncResults { get; } = new List<ITestingClientAsyncResult>();

        public void WriteMessage(ITestingClientAsyncResult result, bool error, int indentLevel, bool addPrefix, string messageFormat, params object[] parameters)
        {
            _messageWriter(result, error, indentLevel, addPrefix, messageFormat, parameters);
        }

        protected override Task<bool> OperationTask
        {
            get
            {
                return _asyncOperationTask;
            }
        }

        /// <summary>
        /// Submit and test the results of the job produced by the solver.
        /// </summary>
        /// <returns>True if the job completed successfully and the actions were as expected.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031", Justification = "Only status is catching/logging all Exceptions as designed")]
        protected override bool DoTaskOperation()
        {
            // Output order below follows the phases: upload, submit, monitor, intermediate
            // cleanup, finalize, download and validate, release.
            _messageWriter(this, false, 0, true, "Job is being submitted....");
            bool exceptionOccurred = false;
            bool validationSuccess = true;
            // Abort during submit is the only case where the submission itself is cancelled. It
            // takes a separate path below that returns before monitoring, finalization and
            // release.
            bool expectedInterruption = _jobController.RuntimeOption == TestJobAction.Abort
                && _jobController.TimingOption == TestJobActionTiming.DuringSubmit;
            try
            {
                //If Managing the storage then we assume we are managing the files as well
                ManagingStorage = string.IsNullOrEmpty(_fullJobDefinition.PersistedStorageId);
                if (ManagingStorage)
                {
                    _fullJobDefinition.PersistedStorageId = UploadInputs();
                }
            }
            catch (Exception e)
            {
                // The error propagates before submission starts, so no job exists to release.
                _messageWriter(this, true, 0, true, "Exception uploading inputs: {0}", e.Message);
                validationSuccess = false;
                Logging.LogException(e);
                throw;
            }

            try
            {
                using (ISubmissionAsyncResult submissionAsyncResult = _submissionClient.SubmitAsync(_fullJobDefinition))
                {
                    if (expectedInterruption)
                    {
                        _messageWriter(this, false, 1, true, "Job is being canceled during submit....");
                        //Default will abort!
                        submissionAsyncResult.CancelAndWait();
                    }
                    else
                    {
                        // Returns true on completion and false when the cancellation handle is
                        // signalled. The two checks below fail the task if that result disagrees
                        // with the token state.
                        bool waitSuccessful = submissionAsyncResult.WaitForCompletion(
                            CancellationTokenSource.Token.WaitHandle,
                            out _interactionClient);
                        if (waitSuccessful && CancellationTokenSource.IsCancellationRequested)
                        {
                            throw new InvalidOperationException(
                                "WaitForCompletion returned as completed even though the cancellation token was set. Something is broken, this should never be hit.");
                        }
                        if (!waitSuccessful && !CancellationTokenSource.IsCancellationRequested)
                        {
                            throw new InvalidOperationException(
                                "WaitForCompletion should not have returned unless our cancellation token was canceled.  Something is broken, this should never be hit.");
                        }
                        if (_interactionClient == null)
                        {
                            throw new InvalidOperationException("InteractionClient returned from Submission is null");
                        }
                        // Only Native and gRPC ids are recognised. Any other id type leaves
                        // RsmJobId unchanged.
                        NativeJobId nativeJobId = _interactionClient.PersistableId as NativeJobId;
                        GrpcJobId grpcJobId = _interactionClient.PersistableId as GrpcJobId;
                        if (nativeJobId != null)
                        {
                            _jobController.RsmJobId = nativeJobId.JobManagementJobId.InternalId;
                        }
                        if (grpcJobId != null)
                        {
                            _jobController.RsmJobId = grpcJobId.JobManagementJobId.InternalId;
                        }
                        _messageWriter(this, false, 1, true, "Job submission was completed.");
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                exceptionOccurred = true;
                validationSuccess = false;
                throw;
            }
            finally
            {
                // Set in finally so PersistableId readers are released whether submission
                // completed, was cancelled or threw. When the submission threw, the block below
                // releases and cleans up, and then the exception propagates.
                _submissionCompleteEvent.Set();

                if (exceptionOccurred)
                {
                    Action releaseDelegate = null;
                    if (_interactionClient != null)
                    {
                        releaseDelegate = () => _interactionClient.ReleaseAndWait();
                    }
                    bool doCleanup = DetermineCleanup(validationSuccess);
                    ReleaseAndCleanup(releaseDelegate, exceptionOccurred, doCleanup);
                }
            }

            // With cancel-during-submit no interaction client is expected. When the storage is
            // externally owned there is nothing to check, so the result counts as a pass.
            // Otherwise validation is given no download result and no final status.
            if (expectedInterruption)
            {
                if (_interactionClient == null)
                {
                    _messageWriter(this, false, 0, true, "Cancel during submit was completed.");
                    //The submission will delete the InteractionClient if it is canceled.
                    //If it is not deleted it means that we probably ran on SubmitToLocal. In that case,
                    //we want to test and we want to clean stuff up.
                    //SubmitToLocal is the only case the IC *could* be left over.

                    if (!ManagingStorage)
                    {
                        return true;
                    }

                    return _validateJobResult(_clientDirectory, null, null, _jobController);
                }

                //If the user has told us to cancel During Submit, and we have an interaction client we went down the
                //wrong path.
                _messageWriter(this, true, 0, true, "Cancel during submit was set, but an interaction client was found");
                return false;
            }

            try
            {
                //An operation is only applicable if it isn'ts Never
                bool inquire = false;
                bool specialOperationPerformed = false;
                bool interrupt = false;
                bool cancel = false;
                _jobController.GetOperationOptionsAsBooleans(out inquire, out interrupt,
                    out cancel);
                bool specialOperationRequested =
                    //if either the abort or kill action don't occur (are Never), then action is false.
                    inquire || interrupt || cancel;
                // AfterSubmit operations run before the job is polled or waited on. This also
                // marks them done, so the loop below does not repeat them.
                if (specialOperationRequested && !specialOperationPerformed
                    &&
                    (_jobController.TimingOption == TestJobActionTiming.AfterSubmit))
                {
                    //Assuming we do this before we have any chance of the job starting. Evidence is towards this.
                    validationSuccess = PerformSpecialOperationAndValidate(_clientDirectory, _interactionClient,
                        _jobController);
                    specialOperationPerformed = true;
                }

                CurrentJobStatus = _interactionClient.QueryStatusAndWait();

                ClientPollingDefaults defaults = ClientPollingDefaults.CreateDefault();
                int sleepIntervalMillSeconds = defaults.InteractionClientWaitForCompletionMillisecondsPollFrequency;

                _messageWriter(this, false, 0, true, "Waiting for running state.");
                // Throws InvalidCastException if the client lacks IInteractionClientAdvanced. That
                // is caught as a monitoring failure.
                CurrentJobStatus = ((IInteractionClientAdvanced) _interactionClient).WaitForRunning();

                DateTime runningStartTime = DateTime.Now;
                TimeSpan timeToSleep = TimeSpan.FromMilliseconds(sleepIntervalMillSeconds);
                _messageWriter(this, false, 1, true, "Job is running.");

                while (!CurrentJobStatus.IsTerminal)
                {
                    // The short-circuit means AfterRunningTimeCheck is only evaluated while an
                    // operation is still pending, so it never runs for AfterSubmit timing. It
                    // throws for None and DuringSubmit timings, and the monitoring catch below
                    // logs that throw. When the operation is not yet due, timeToSleep becomes the
                    // time remaining. For example, with ClientAfterRunningTime of 10 and 4 seconds
                    // elapsed, the loop sleeps 6 seconds instead of the poll interval.
                    if (specialOperationRequested
                        && !specialOperationPerformed
                        &&
                        AfterRunningTimeCheck(runningStartTime, _jobController, out timeToSleep))
                    {
                        // Overwrites rather than ANDs. At this point validationSuccess can only
                        // have been set by this same operation.
                        validationSuccess = PerformSpecialOperationAndValidate(_clientDirectory, _interactionClient,
                            _jobController);
                        specialOperationPerformed = true;
                        // Back to the normal poll interval. Otherwise the loop would keep the
                        // remaining time computed above, which is zero once the check passes.
                        timeToSleep = TimeSpan.FromMilliseconds(sleepIntervalMillSeconds);
                    }

                    //Don't sleep until the intermediate action is performed
                    if (!specialOperationRequested || specialOperationPerformed)
                    {
                        if (ClientSleepTimeAfterAction > 0)
                        {
                            _messageWriter(this, false, 0, true, "Client is sleeping for {0}ms.",
                                ClientSleepTimeAfterAction);
                            Thread.Sleep(ClientSleepTimeAfterAction);
                            _messageWriter(this, false, 1, true, "Client is waking up.");
                        }
                    }

                    Thread.Sleep(timeToSleep);
                    CurrentJobStatus = _interactionClient.QueryStatusAndWait();
                }
            }
            catch (Exception e)
            {
                exceptionOccurred = true;
                validationSuccess = false;
                _messageWriter(this, true, 0, true, "Exception monitoring job. {0}", e.Message);
                Logging.LogException(e);
            }

            try
            {
                //Make sure no intermediate cleanup is left. This is done in unlock.
                _messageWriter(this, false, 0, true, "Performing Intermediate cleanup.");
                // Runs even when monitoring failed, so intermediate state is undone before
                // finalization.
                _postIntermediateAction(_clientDirectory, _jobController);
            }
            catch (Exception e)
            {
                exceptionOccurred = true;
                validationSuccess = false;
                _messageWriter(this, true, 0, true, "Exception running post Intermediate action. {0}", e.Message);
                Logging.LogException(e);
            }

            IFinalizationClient finalizationClient = null;
            try
            {
                //Finalize before releasing.  This can be used to test results that you can obtain after finalization has completed.
                _messageWriter(this, false, 0, true, "Job is finalizing.");

                // Finalization runs even after earlier failures. If the cancellation handle fires
                // first, finalizationClient stays null and the check below throws.
                using (IFinalizeAsyncResult finalizeAsyncResult = _interactionClient.FinalizeAsync())
                {
                    finalizeAsyncResult.WaitForCompletion(CancellationTokenSource.Token.WaitHandle,
                        out finalizationClient);
                }

                _messageWriter(this, false, 1, true, "Finalization complete.");

                if (finalizationClient == null)
                {
                    throw new InvalidOperationException("Finalize was cancelled or did not return a FinalizationClient.");
                }
            }
            catch (Exception e)
            {
                exceptionOccurred = true;
                validationSuccess = false;
                _messageWriter(this, true, 0, true, "Exception finalizing job. {0}", e.Message);
                Logging.LogException(e);
            }

            //Finalization failed so no outputs. Also, no FinalizationClient.
            //Validation will fail for those reasons as well.
            try
            {
                //Only download if below succeed
                if (!exceptionOccurred && finalizationClient != null && ManagingStorage)
                {
                    this.DownloadOutputs(_fullJobDefinition.PersistedStorageId, finalizationClient.FinalStatus);

                    _messageWriter(this, false, 1, true, "Validating finalization results.");
                    //We force Downloads above, and finalize ensures that we will not have erroneous results.
                    validationSuccess = validationSuccess &&
                                        _validateJobResult(_clientDirectory,
                                            new NativeDownloadResult(true, true, true, new List<string>().AsReadOnly()),
                                            finalizationClient.FinalStatus, _jobController);
                    // The directory may be cleaned again by ReleaseAndCleanup below. The
                    // Directory.Exists checks make the repeat harmless.
                    if (DetermineCleanup(validationSuccess))
                    {
                        //We aren't releasing so the job isn't cleaned up yet.
                        CleanupDirectory(false);
                    }
                }
                else
                {
                    //We outsource managing the files so we do not care to do this here.
                    //Evidence is if we are testing the correctness of file upload and download.
                    _messageWriter(this, false, 0, true, "Skipping Download.");
                }
            }
            catch (Exception e)
            {
                _messageWriter(this, true, 0, true, "Exception downloading outputs: {0}", e.Message);
                validationSuccess = false;
                Logging.LogException(e);
            }

            try
            {
                if (ManagingStorage)
                {
                    Action releaseDelegate;
                    // Finalization failed or was cancelled, so the job is released through the
                    // interaction client and the run is marked as failed.
                    if (finalizationClient == null)
                    {
                        releaseDelegate = () => _interactionClient.ReleaseAndWait();
                        //We need to release the job if finalization failed.
                        validationSuccess = false;
                        _messageWriter(this, true, 0, true, "Finalization client doesn't exist. Using interaction client to release.");
                    }
                    else
                    {
                        releaseDelegate = () => finalizationClient.Release();
                    }

                    //Even though we release, we don't want to cause a serious error in release causing cleanup to occur.
                    bool doCleanup = DetermineCleanup(validationSuccess);
                    _messageWriter(this, false, 0, true, "Releasing job.");
                    // When no exception occurred earlier, a release failure is rethrown and
                    // reaches the catch below.
                    ReleaseAndCleanup(releaseDelegate, exceptionOccurred, doCleanup);
                    _messageWriter(this, false, 1, true, doCleanup ? "Job cleaned." : "Job not cleaned.");
                }
                else
                {
                    //We outsource managing the files. Ergo, we do not release them either.
                    _messageWriter(this, false, 0, true, "Skipping Job Release.");
                }
            }
            catch (Exception e)
            {
                exceptionOccurred = true;
                validationSuccess = false;
                _messageWriter(this, true, 0, true,  "Exception finalizing or validating job. {0}", e.Message);
                Logging.LogException(e);
                // The task faults instead of returning false, so callers see release and cleanup
                // errors as exceptions.
                throw;
            }

            return validationSuccess;
        }

        /// <summary>
        /// Release given storage at the given directory with the given file contents.
        /// </summary>
        /// <param name="storageId"></param>
        private void ReleaseStorage(string storageId)
        {
            //Can't use ReleaseAndWait, moving overload out. Forcing this call.
            IStorageClient storageClient = StorageClientFactory.Create(_context).CreateStorageClient();
            // Failure to release surfaces as an exception, which ReleaseAndCleanup rethrows from
            // its finally block.
            IReleaseStorageResult result = storageClient.ReleaseAsync(storageId, true).WaitForCompletion();
            if (!result.Successful)
            {
                throw new InvalidOperationException("Failed to Release the storage");
            }
            _messageWriter(this, false, 1, true, "Storage released.");
        }

        /// <summary>
        /// Download the outputs from the solver.
        /// </summary>
        /// <param name="storageId"></param>
        /// <param name="finalStatus"></param>
        private void DownloadOutputs(string storageId, IJobStatus finalStatus)
        {
            IStorageClient storageClient = StorageClientFactory.Create(_context).CreateStorageClient();
            List<string> outputFilesList = MockSolverTestingClient.GetFilesList(
                _fullJobDefinition.FileHandling.OutputFiles,
                _fullJobDefinition.FileHandling.AutomaticOutputs,
                finalStatus.Failed ? "failure" : "normal",
                false).ToList();
            ReadOnlyCollection<string> outputUploadFilesList = MockSolverTestingClient.GetFilesList(
                _fullJobDefinition.FileHandling.OutputFiles,
                false,
                "normal",
                true);

            StorageTransferDefinition outputs = new StorageTransferDefinition(
                _clientDirectory,
                //Pass string.empty as the dest directory otherwise we overwrite the first N files to NULL!!!
                string.Empty,
                "MockSolverTestingClient Outputs",
                outputFilesList.Select(f => new StorageFileDefinition(f)).ToList(),
                outputUploadFilesList.Select(f => new StorageFileDefinition(f)).ToList(),
                true,
                //Download on a failure
                true
            );
            using (ITransferStorageAsyncResult downloadResult = storageClient.DownloadAsync(storageId, new List<StorageTransferDefinition> {outputs}))
            {
                ITransferStorageResult result = downloadResult.WaitForCompletion();
                if (!result.Successful)
                {
                    throw new InvalidOperationException("Failed to download outputs");
                }
                _messageWriter(this, false, 1, true, "Download completed: {0}.",
                    ListToStringFormat(result.FilesTransferred));
            }
        }

        private string UploadInputs()
        {
            //Get the correct create storage arguments for the client.
            string queueName = _fullJobDefinition.Queue;

            ReadOnlyCollection<IConfiguredQueue> queues = ConfigurationServicesFactory.Create(_context).GetConfiguredQueues(true);
            string configurationName = null;
            foreach (IConfiguredQueue q in queues)
            {
                // Exact, case-sensitive match on the queue name. The first match wins.
                if (q.Name == queueName)
                {
                    configurationName = q.ClusterConfigurationName;
                    break;
                }
            }
            // Covers both an unknown queue and a queue whose cluster configuration name is empty.
            if (string.IsNullOrEmpty(configurationName))
            {
                throw new InvalidOperationException("Configuration not found for queue " + queueName);
            }
            IStorageClient storageClient = StorageClientFactory.Create(_context).CreateStorageClient();
            string storageId;
            // Storage is created before any upload, and the id is returned only after every input
            // has transferred.
            using (ICreateStorageAsyncResult createStorageAsyncResult = storageClient.CreateStorageAsync(_fullJobDefinition.Data.DisplayName, _clientDirectory, configurationName))
            {
                ICreateStorageResult createStorageResult = createStorageAsyncResult.WaitForCompletion();
                if (!createStorageResult.Successful)
                {
                    throw new InvalidOperationException("Failed to create storage");
                }
                storageId = createStorageResult.PersistableId;
            }

           List<string> inputFilesList = MockSolverTestingClient.GetFilesList(
                    _fullJobDefinition.FileHandling.InputFiles,
                    _fullJobDefinition.FileHandling.AutomaticInputs,
                    "normal",
                    false).ToList();
           ReadOnlyCollection<string> inputUploadFilesList = MockSolverTestingClient.GetFilesList(
                _fullJobDefinition.FileHandling.InputFiles,
                false,
                "normal",
                 true);
            StorageTransferDefinition inputs = new StorageTransferDefinition(
                    _clientDirectory,
                    //Pass string.empty as the dest directory otherwise we overwrite the first N files to NULL!!!
                    string.Empty,
                    "MockSolverTestingClient Inputs",
                    inputFilesList.Select(f => new StorageFileDefinition(f)).ToList(),
                    inputUploadFilesList.Select(f => new StorageFileDefinition(f)).ToList(),
                    true,
                    //Download on a failure
                    true);
            using (ITransferStorageAsyncResult uploadResult = storageClient.UploadAsync(storageId, new List<StorageTransferDefinition> {inputs}))
            {
                ITransferStorageResult result = uploadResult.WaitForCompletion();
                if (!result.Successful)
                {
                    throw new InvalidOperationException("Failed to upload inputs");
                }
                _messageWriter(this, false, 1, true, "Upload completed: {0}.", ListToStringFormat(result.FilesTransferred));
            }

            return storageId;
        }

        /// <summary>
        /// Determine whether to clean up after completion.
        /// </summary>
        /// <param name="validationSuccess"></param>
        /// <returns>Whether to clean up</returns>
        private bool DetermineCleanup(bool validationSuccess)
        {
            //Default is to always cleanup
            //15.0.SP3: Always => True
            //Never => False
            //Success => Result of validation

            switch (_jobController.CleanupOption)
            {
                case TestJobCleanupOption.Never:
                    return false;
                case TestJobCleanupOption.AfterSuccess:
                    return validationSuccess;
                case TestJobCleanupOption.Always:
                // Any unrecognised option falls through to cleaning up.
                default:
                    return true;
            }
        }

        private static bool AfterRunningTimeCheck(DateTime runningStartTime, TestJobController controller, out TimeSpan timeRemaining)
        {
            // Zero is returned when the action is already due.
            timeRemaining = TimeSpan.Zero;
            DateTime now = DateTime.Now;
            TestJobActionTiming timing = controller.TimingOption;

            if (timing == TestJobActionTiming.None || timing == TestJobActionTiming.DuringSubmit || timing == TestJobActionTiming.AfterSubmit)
            {
                throw new InvalidOperationException(
                    "Runtime option is being incorrectly handled, it has the incorrect value used here.");
            }

            TimeSpan timePassed = now - runningStartTime;
            // ClientAfterRunningTime is in seconds.
            TimeSpan afterRunningTillAction = TimeSpan.FromSeconds(controller.ClientAfterRunningTime);

            // Due once the elapsed time since reaching running state equals or exceeds the
            // configured delay.
            if (timePassed >= afterRunningTillAction)
            {
                return true;
            }
            timeRemaining = (afterRunningTillAction - timePassed);
            return false;
        }

        /// <summary>
        /// Context is commands to the client. The context is an ActionInfo object.
        /// </summary>
        /// <param name="clientDirectory"></param>
        /// <param name="client"></param>
        /// <param name="actionInfo"></param>
        /// <returns></returns>
        private bool PerformSpecialOperationAndValidate(string clientDirectory, IInteractionClient client, TestJobController actionInfo)
        {
            _messageWriter(this, false, 0, true, "Intermediate call starting now.");
            bool specialOperationsSuccess =
                _performAndValidateIntermediateAction(clientDirectory, _fullJobDefinition, client, actionInfo);
            if (!specialOperationsSuccess)
            {
                _messageWriter(this, true, 1, true, "Intermediate operation testing failed.");
            }

            return specialOperationsSuccess;
        }

        /// <summary>
        /// Handles the Releasing job and cleaning up the environment based upon if we are managing the job or not.
        /// Any exceptions during release will be handled and logged.
        /// </summary>
        /// <param name="releaseAction"></param>
        /// <param name="exceptionAlreadyOccurred"></param>
        /// <param name="cleanup"></param>
        private void ReleaseAndCleanup(Action releaseAction, bool exceptionAlreadyOccurred, bool cleanup)
        {
            try
            {
                if (releaseAction != null)
                {
                    // A null action skips the release but still allows directory cleanup and
                    // storage release.
                    releaseAction();
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Exception Releasing job after previous exception.");
                if (!exceptionAlreadyOccurred)
                {
                    // Set before rethrowing so the cleanup in the finally block swallows its own
                    // errors instead of hiding the release exception. Storage is still released on
                    // this path.
                    exceptionAlreadyOccurred = true;
                    throw;
                }
            }
            finally
            {
                // Storage release always follows in finally, even when a release exception is
                // being rethrown.
                if (cleanup)
                {
                    //We aren't releasing so the job isn't cleaned up yet.
                    this.CleanupDirectory(exceptionAlreadyOccurred);
                }
                //We could release this a bunch of times, but is a No-op, because even though we can Release again, we can't create new storages with the same name.
                //We need to completely clean up the storages when we are done with them, in order to avoid the error!
                ReleaseStorage(_fullJobDefinition.PersistedStorageId);
            }
        }

        /// <summary>
        /// Dangerous - assumes that the job has released and cleaned up
        /// </summary>
        private void CleanupDirectory(bool exceptionAlreadyOccurred)
        {
            try
            {
                if (Directory.Exists(_clientDirectory))
                {
                    Directory.Delete(_clientDirectory, true);
                }
                foreach (string alt in _alternateClientDirectories)
                {
                    if (Directory.Exists(alt))
                    {
                        Directory.Delete(alt, true);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Exception cleaning up client directory");
                if (!exceptionAlreadyOccurred)
                {
                    // Cleanup errors surface only when nothing failed before. Otherwise they are
                    // logged so the first error is kept.
                    throw;
                }
            }
        }

        /// <summary>
        /// The task result is the final result unchanged.
        /// </summary>
        protected override bool CreateFinalResultFromTaskResult(bool taskResult)
        {
            return taskResult;
        }

        private static string ListToStringFormat(IEnumerable<string> fileNames)
        {
            if (fileNames == null)
            {
                return string.Empty;
            }
            // For example, "a" and "b" give "a;b". An empty sequence gives "". TrimEnd also strips
            // semicolons that end the last name itself.
            return fileNames.Aggregate(string.Empty,
                (current, name) => current + name + ";").TrimEnd(';');
        }

        #region Dispose

        /// <summary>
        /// Disposes the asynchronous operation
        /// </summary>
        /// <param name="disposing">
        /// Specifies whether this method was called by the System.IDisposable.Dispose()
        /// method
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The event is disposed only on the first disposing call. The base class is still
            // called every time.
            if (disposing && !_disposed)
            {
                _submissionCompleteEvent.Dispose();
            }
            _disposed = true;
            base.Dispose(disposing);
        }

        #endregion
    }
}
