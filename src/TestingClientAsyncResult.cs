/*
 * Runs one test job from start to end on a worker task. StartTask creates the task through the
 * base class's BeginTask, and the base class then calls DoTaskOperation. That method submits the
 * job, waits for it to run and polls its status until it is terminal, performing a requested
 * intermediate operation at the configured time. It then calls the caller's cleanup delegate,
 * finalizes and validates the results, releases the job and may delete the client directories. A
 * ManualResetEvent, set when submission ends, lets PersistableId on another thread wait until the
 * interaction client is known.
 */
#define CODE_ANALYSIS
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.gRPC.Data.Runtime;
using Melmedex.Rsm.Client.Native.Data.Runtime;

namespace Melmedex.Rsm.TestingClients
{
    /// <summary>
    /// Both the task result and the final result are bool; CreateFinalResultFromTaskResult passes
    /// the task's value through unchanged, so callers see the combined validation outcome.
    /// </summary>
    internal sealed class TestingClientAsyncResult : TaskBasedClientAsyncResult<bool, bool>, ITestingClientAsyncResult
    {
        #region Constructors
        /// <summary>
        /// Testing Client AsyncResult that will hold all information we come up with regarding the test request and set it
        /// when we are all complete so we can read the result and get the message/errors
        /// </summary>
        /// <param name="context"></param>
        /// <param name="fullJobDefinition"></param>
        /// <param name="clientDirectory"></param>
        /// <param name="jobController"></param>
        /// <param name="performAndValidateIntermediateAction"></param>
        /// <param name="postIntermediateAction"></param>
        /// <param name="validateJobResult"></param>
        internal TestingClientAsyncResult(IUserContext context, FullJobDefinition fullJobDefinition,
            string clientDirectory, TestJobController jobController,
            PerformActionAndValidate performAndValidateIntermediateAction,
            PreFinalizeCleanup postIntermediateAction, ValidateFinalResults validateJobResult)
        {
            _fullJobDefinition = fullJobDefinition;
            // The submission client is created once per instance and used only for the single
            // SubmitAsync call in DoTaskOperation; the second constructor passes a null context
            // here.
            _submissionClient = SubmissionFactory.Create(context).CreateSubmissionClient();
            _clientDirectory = clientDirectory;
            // Alternate directories are copied into this instance's own list so CleanupDirectory
            // deletes them along with the main client directory; a null controller or a null or
            // empty list leaves it empty.
            _alternateClientDirectories = new List<string>();
            if (jobController != null && jobController.AlternateClientSideTestDirectories != null && jobController.AlternateClientSideTestDirectories.Any())
            {
                _alternateClientDirectories.AddRange(jobController.AlternateClientSideTestDirectories);
            }

            _jobController = jobController;
            _performAndValidateIntermediateAction = performAndValidateIntermediateAction;
            _postIntermediateAction = postIntermediateAction;
            _validateJobResult = validateJobResult;
            // Starts unsignaled and is set only in the submission step's finally block, whether
            // submission succeeded or threw.
            _submissionCompleteEvent = new ManualResetEvent(false);
            Messages = new List<string>();
            // Each instance gets a fresh GUID string as its id, but the setter lets callers
            // replace it.
            TaskId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Testing Client AsyncResult that will hold all information we come up with regarding the test request and set it
        /// when we are all complete so we can read the result and get the message/errors
        /// </summary>
        /// <param name="fullJobDefinition"></param>
        /// <param name="clientDirectory"></param>
        /// <param name="jobController"></param>
        /// <param name="performAndValidateIntermediateAction"></param>
        /// <param name="postIntermediateAction"></param>
        /// <param name="validateJobResult"></param>
        internal TestingClientAsyncResult(FullJobDefinition fullJobDefinition,
            string clientDirectory, TestJobController jobController,
            PerformActionAndValidate performAndValidateIntermediateAction,
            PreFinalizeCleanup postIntermediateAction, ValidateFinalResults validateJobResult)
            : this(null, fullJobDefinition, clientDirectory, jobController, performAndValidateIntermediateAction,
                postIntermediateAction, validateJobResult)
        {
        }

        #endregion

        #region Private Fields

        private readonly FullJobDefinition _fullJobDefinition;
        private readonly ICommandsXmlBasedSubmissionClient _submissionClient;
        /// <summary>
        /// Filled by the submission's WaitForCompletion out parameter; it stays null when the job
        /// is canceled during submit.
        /// </summary>
        private IInteractionClient _interactionClient;
        private readonly string _clientDirectory;
        private readonly List<string> _alternateClientDirectories;
        private readonly TestJobController _jobController;
        private readonly PreFinalizeCleanup _postIntermediateAction;
        private readonly PerformActionAndValidate _performAndValidateIntermediateAction;
        private readonly ValidateFinalResults _validateJobResult;
        private readonly ManualResetEvent _submissionCompleteEvent;
        /// <summary>
        /// Null until StartTask runs; OperationTask hands it to the base class.
        /// </summary>
        private Task<bool> _asyncOperationTask;
        /// <summary>
        /// Kept in a field so Dispose can dispose it after the task ends.
        /// </summary>
        private ISubmissionAsyncResult _submissionAsyncResult;
        private bool _disposed;

        #endregion

        #region Public Interface implementation

        public void StartTask()
        {
            // Guarding on the stored task means one instance runs at most one job; a second call
            // throws.
            if (_asyncOperationTask != null) throw new InvalidOperationException("Task is already started");
            _asyncOperationTask = BeginTask();
        }

        public IPersistableId PersistableId
        {
            get
            {
                // Waits with no timeout for the submission step to finish, so a caller that reads
                // this before the task has run blocks until submission ends.
                _submissionCompleteEvent.WaitOne();
                return _interactionClient != null ? _interactionClient.PersistableId : null;
            }
        }

        public IJobStatus CurrentJobStatus { get; private set; }

        public bool IsActive
        {
            get
            {
                // A null status means no query has returned yet, so the job counts as active until
                // the first status arrives.
                if (CurrentJobStatus == null)
                    return true;
                return !CurrentJobStatus.IsTerminal;
            }
        }

        public List<string> Messages { get; private set; }

        public string TaskId { get; set; }

        public int ClientSleepTimeAfterAction { get; set; }

        public List<ITestingClientAsyncResult> AsyncResults { get; } = new List<ITestingClientAsyncResult>();

        public void WriteMessage(ITestingClientAsyncResult result, bool error, int indentLevel, bool addPrefix, string messageFormat, params object[] parameters)
        {
            // Forwards to the static writer and passes the given result through rather than this
            // instance.
            MockSolverTestingClient.WriteMessage(result, error, indentLevel, addPrefix, messageFormat, parameters);
        }

        #endregion

        #region Base class override and event handling

        /// <summary>
        /// The base class reads the running task from here; it is null before StartTask.
        /// </summary>
        protected override Task<bool> OperationTask => _asyncOperationTask;

        [SuppressMessage("Microsoft.Design", "CA1031", Justification =
            "Only status is catching/logging all Exceptions as designed")]
        protected override bool DoTaskOperation()
        {
            #region Submission

            // Indent level 0 marks a main step and level 1 a detail under it, which keeps the log
            // readable as nested output.
            MockSolverTestingClient.WriteMessage(this, false, 0, usingNestingLevelMessages: true, messageFormat: "Job is being submitted....");

            var exceptionOccurred = false;
            var validationSuccess = true;
            // Computed once because it chooses between two paths, both during submission and right
            // after it.
            var cancelDuringSubmit = _jobController.RuntimeOption == TestJobAction.Abort && _jobController.TimingOption == TestJobActionTiming.DuringSubmit;
            try
            {
                _submissionAsyncResult = _submissionClient.SubmitAsync(_fullJobDefinition);
                // determine if we need to cancel this job
                if (cancelDuringSubmit)
                {
                    MockSolverTestingClient.WriteMessage(this, false, 1, usingNestingLevelMessages: true, messageFormat: "Job is being canceled during submit....");
                    // Canceling here skips the wait entirely, so _interactionClient stays null,
                    // which is what the later cancel check expects.
                    _submissionAsyncResult.CancelAndWait();
                }
                else
                {
                    // WaitForCompletion is given the cancellation token's wait handle, so it
                    // should return true when submission finishes and false only when the token
                    // fires; the two checks below throw if the result and the token disagree.
                    var completed = _submissionAsyncResult.WaitForCompletion(CancellationTokenSource.Token.WaitHandle,
                    out _interactionClient);
                    if (completed && CancellationTokenSource.IsCancellationRequested)
                        throw new InvalidOperationException(
                            "WaitForCompletion returned as completed even though the cancellation token was set. Something is broken, this should never be hit.");
                    if (!completed && !CancellationTokenSource.IsCancellationRequested)
                        throw new InvalidOperationException(
                            "WaitForCompletion should not have returned unless our cancellation token was canceled.  Something is broken, this should never be hit.");
                    if (_interactionClient == null)
                        throw new InvalidOperationException("InteractionClient returned from Submission is null");

                    // Only native and gRPC job ids set RsmJobId; any other id type leaves the
                    // controller's value unchanged.
                    var nativeId = _interactionClient.PersistableId as NativeJobId;
                    var grpcId = _interactionClient.PersistableId as GrpcJobId;
                    if (nativeId != null)
                    {
                        _jobController.RsmJobId = nativeId.JobManagementJobId.InternalId;
                    }
                    if (grpcId != null)
                    {
                        _jobController.RsmJobId = grpcId.JobManagementJobId.InternalId;
                    }
 
                    MockSolverTestingClient.WriteMessage(this, false, 1, usingNestingLevelMessages: true, messageFormat: "Job submission was completed." );
                }
            }
            catch (Exception e)
            {
                // The failure is logged and flagged and then rethrown; the finally block still
                // runs cleanup before the exception leaves DoTaskOperation.
                Logging.LogException(e);
                exceptionOccurred = true;
                validationSuccess = false;
                throw;
            }
            finally
            {
                // Set before cleanup so threads blocked in PersistableId wake even when submission
                // threw.
                _submissionCompleteEvent.Set();
                if (exceptionOccurred)
                {
                    // When submission failed, the job is released only if an interaction client
                    // was obtained; passing exceptionOccurred as true makes release and cleanup
                    // errors only logged, so they cannot hide the original exception.
                    Action releaseActionDuringInterruption = null;
                    if (_interactionClient != null)
                        releaseActionDuringInterruption = () => _interactionClient.ReleaseAndWait();
                    var cleanUp = DetermineCleanup(validationSuccess);
                    ReleaseAndCleanup(releaseActionDuringInterruption, exceptionOccurred, cleanUp);
                }
            }

            #endregion

            #region Special Operation and Query loop (fail early because we don't need to keep going)

            // if we wanted to cancel during submit, we still need to check to be sure the job launched and was canceled appropriately
            if (cancelDuringSubmit)
            {
                // With no interaction client, the job never existed in RSM, so the validator,
                // given null download and status, alone decides success.
                if (_interactionClient == null)
                {
                    MockSolverTestingClient.WriteMessage(this, false, 0, usingNestingLevelMessages: true, messageFormat: "Cancel during submit was completed.");
                    return _validateJobResult(_clientDirectory, null, null, _jobController); // job doesn't exist within RSM, nothing else to do
                }
                // The validator still runs to check cancel codes and files, but its result is
                // discarded, because an interaction client here means the cancel did not stop the
                // job.
                _validateJobResult(_clientDirectory, null, null, _jobController); // check for any cancel response codes and files
                MockSolverTestingClient.WriteMessage(this, true, 0, usingNestingLevelMessages: true, messageFormat: "Cancel during submit was set, but an interaction client was found");
                return false;
            }

            try
            {
                bool interrupt;
                bool cancel;
                bool inquire;
                // Turns the controller's options into three flags; any one of them means an
                // intermediate operation must run.
                _jobController.GetOperationOptionsAsBooleans(out inquire, out interrupt, out cancel);
                var specialOperationPerformed = false;
                var specialOperationRequested = inquire || cancel || interrupt;
                // specialOperationPerformed is always false at this point, so this runs the
                // operation straight after submission when the timing is AfterSubmit, before any
                // status query.
                if (specialOperationRequested && specialOperationPerformed == false &&
                    _jobController.TimingOption == TestJobActionTiming.AfterSubmit)
                {
                    // if the operation doesn't occur because we don't have time, we still call the validate method to make sure nothing was actually done
                    validationSuccess = PerformSpecialOperationAndValidate(_clientDirectory, _interactionClient, _jobController);
                    specialOperationPerformed = true;
                }

                // One query before waiting for running gives IsActive a status right away.
                CurrentJobStatus = _interactionClient.QueryStatusAndWait();
                var clientPollingDefaults = ClientPollingDefaults.CreateDefault();

                MockSolverTestingClient.WriteMessage(this, false, 0, usingNestingLevelMessages: true, messageFormat: "Waiting for running state.");

                // The cast throws InvalidCastException if the client lacks the advanced interface;
                // the catch below logs that as a monitoring failure.
                CurrentJobStatus = ((IInteractionClientAdvanced)_interactionClient).WaitForRunning();
                // Reference point for AfterRunningTimeCheck; the delay counts from when the job
                // reached running, not from submission.
                var runningStartTime = DateTime.Now;
                var statusWaitTime = TimeSpan.FromMilliseconds(
                    clientPollingDefaults.InteractionClientWaitForCompletionMillisecondsPollFrequency);
                MockSolverTestingClient.WriteMessage(this, false, 1, usingNestingLevelMessages: true, messageFormat: "Job is running.");

                while (!CurrentJobStatus.IsTerminal)
                {
                    // if we are performing an during solve operation, wait until we are in the proper amount of time, or going past the end of the job
                    if (specialOperationRequested && specialOperationPerformed == false &&
                        AfterRunningTimeCheck(runningStartTime, _jobController, out statusWaitTime))
                    {
                        validationSuccess = PerformSpecialOperationAndValidate(_clientDirectory, _interactionClient,
                            _jobController);
                        specialOperationPerformed = true;
                        statusWaitTime =
                            TimeSpan.FromMilliseconds(
                                clientPollingDefaults.InteractionClientWaitForCompletionMillisecondsPollFrequency);
                    }

                    // if we are dealing with sleep operations, this is done after the operation if we are performing one, or before it is performed and the status is checked
                    if (!(specialOperationRequested) || specialOperationPerformed)
                    {
                        if (_jobController.ClientSleepTimeAfterAction > 0)
                        {
                            MockSolverTestingClient.WriteMessage(this, false, 0, usingNestingLevelMessages: true, messageFormat: "Client is sleeping for {0}ms.", args: _jobController.ClientSleepTimeAfterAction);
                            Thread.Sleep(_jobController.ClientSleepTimeAfterAction);
                            MockSolverTestingClient.WriteMessage(this, false, 1, usingNestingLevelMessages: true, messageFormat: "Client is waking up.");
                        }
                    }

                    // Sleeps and then queries again; the loop ends only when the job reports a
                    // terminal status.
                    Thread.Sleep(statusWaitTime);
                    CurrentJobStatus = _interactionClient.QueryStatusAndWait();
                }
            }
            catch (Exception e)
            {
                exceptionOccurred = true;
                validationSuccess = false;
                MockSolverTestingClient.WriteMessage(this, true, 0, usingNestingLevelMessages: true, messageFormat: "Exception monitoring job. {0}", args: e.Message);
                Logging.LogException(e);
            }

            #endregion

            #region Intermediate Cleanup

            try
            {
                MockSolverTestingClient.WriteMessage(this, false, 0, usingNestingLevelMessages: true, messageFormat: "Performing Intermediate cleanup.");
                // Runs whether or not monitoring succeeded, before finalization, with the client
                // directory and controller.
                _postIntermediateAction(_clientDirectory, _jobController);
            }
            catch (Exception e)
            {
                exceptionOccurred = true;
                validationSuccess = false;
                MockSolverTestingClient.WriteMessage(this, true, 0, usingNestingLevelMessages: true, messageFormat: "Exception running post Intermediate action. {0}", args: e.Message);

                Logging.LogException(e);
            }

            #endregion

            // Declared outside the try so the finally block can see whether finalization produced
            // a client and pick the release path.
            IFinalizationClient finalizationClient = null;
            try
            {
                #region Finalization and checking of results/status

                MockSolverTestingClient.WriteMessage(this, false, 0, usingNestingLevelMessages: true, messageFormat: "Job is finalizing.");

                // The finalize async result is disposed once the wait ends. If the token fires
                // first, WaitForCompletion returns false without throwing, and finalizationClient
                // can stay null.
                using (var result = _interactionClient.FinalizeAsync())
                {
                    if (!result.WaitForCompletion(CancellationTokenSource.Token.WaitHandle,
                        out finalizationClient) && !CancellationTokenSource.IsCancellationRequested)
                        throw new InvalidOperationException(
                            "WaitForCompletion should not have returned unless our cancellation token was cancelled.  Something is broken, this should never be hit.");
                }

                MockSolverTestingClient.WriteMessage(this, false, 1, usingNestingLevelMessages: true, messageFormat: "Finalization complete.");

                // Returning here still runs the finally block, which releases through the
                // interaction client and marks validation failed.
                if (finalizationClient == null)
                    return false;

                MockSolverTestingClient.WriteMessage(this, false, 1, usingNestingLevelMessages: true, messageFormat: "Validating finalization results.");
                // The non-short-circuit & always runs the validator, even after an earlier
                // failure; for example, an earlier false and a validator true still give false.
                validationSuccess = _validateJobResult(_clientDirectory, finalizationClient.DownloadResult,
                    finalizationClient.FinalStatus, _jobController) & validationSuccess;

                #endregion
            }
            catch (Exception e)
            {
                exceptionOccurred = true;
                validationSuccess = false;
                MockSolverTestingClient.WriteMessage(this, true, 0, usingNestingLevelMessages: true, messageFormat: "Exception finalizing or validating job. {0}", args: e.Message);
                Logging.LogException(e);
            }
            finally
            {
                // The release goes through the finalization client when there is one, and
                // otherwise through the interaction client so the job is not left held in RSM.
                Action releaseDuringCleanup;
                // if our finalizationClient isn't here due to some failure, we have to use the interaction client for RSM cleanup
                if (finalizationClient == null)
                {
                    releaseDuringCleanup = () => _interactionClient.ReleaseAndWait();
                    validationSuccess = false;
                    MockSolverTestingClient.WriteMessage(this, true, 0, usingNestingLevelMessages: true, messageFormat: "Finalization client doesn't exist. Using interaction client to release.");
                }
                else
                {
                    releaseDuringCleanup = () => finalizationClient.Release();
                }
                // Uses the final combined validation result, so with the AfterSuccess option any
                // earlier failure keeps the directories on disk.
                var cleanUp = DetermineCleanup(validationSuccess);
                MockSolverTestingClient.WriteMessage(this, false, 0, usingNestingLevelMessages: true, messageFormat: "Releasing job.");

                // If nothing failed earlier, a release or cleanup exception is thrown out of this
                // finally block; otherwise it is only logged.
                ReleaseAndCleanup(releaseDuringCleanup, exceptionOccurred, cleanUp);
                MockSolverTestingClient.WriteMessage(this, false, 1, usingNestingLevelMessages: true, messageFormat: cleanUp ? "Job cleaned." : "Job not cleaned.");
            }

            // Returned only after the release, because the release also waits for the job's
            // cleanup to finish.
            return
                validationSuccess; // we only return the status after the finalization and release, because we also wait during the release for any cleanup
        }

        /// <summary>
        /// Maps the controller's cleanup option to a yes or no: AfterSuccess follows validation,
        /// Never gives false, and Always or any other value gives true.
        /// </summary>
        private bool DetermineCleanup(bool validationSuccess)
        {
            bool cleanupJob;
            switch (_jobController.CleanupOption)
            {
                case TestJobCleanupOption.AfterSuccess:
                    cleanupJob = validationSuccess;
                    break;
                case TestJobCleanupOption.Never:
                    cleanupJob = false;
                    break;
                case TestJobCleanupOption.Always:
                default:
                    cleanupJob = true;
                    break;
            }
            return cleanupJob;
        }

        /// <summary>
        /// Accepts only the AfterRunning timing and throws for any other. It returns true once
        /// ClientAfterRunningTime seconds have passed since running began; otherwise it returns
        /// false and sets timeRemaining to the time left.
        /// </summary>
        private static bool AfterRunningTimeCheck(DateTime runningStartTime, TestJobController controller, out TimeSpan timeRemaining)
        {
            timeRemaining = TimeSpan.Zero;
            var now = DateTime.Now;
            switch (controller.TimingOption)
            {
                // our other options should be higher than the one main testing point
                case TestJobActionTiming.AfterRunning:
                    break;
                default:
                    throw new InvalidOperationException("Runtime option is being incorrectly handled, it has the incorrect value used here.");
            }
            // Example: with ClientAfterRunningTime 5 and 3 seconds elapsed, it returns false with
            // 2 seconds remaining; at 5 seconds or more it returns true and timeRemaining stays
            // zero.
            var elapsedTime = now - runningStartTime;
            var operationsRunTime = TimeSpan.FromSeconds(controller.ClientAfterRunningTime);
            if (elapsedTime >= operationsRunTime)
                return true;
            timeRemaining = operationsRunTime - elapsedTime;
            return false;
        }

        private bool PerformSpecialOperationAndValidate(string clientDirectory, IInteractionClient client, TestJobController actionInfo)
        {
            MockSolverTestingClient.WriteMessage(this, false, 0, usingNestingLevelMessages: true, messageFormat: "Intermediate call starting now.");

            // The caller's delegate performs the operation and its validation; its result is
            // returned unchanged, and a failure is also written as an error message.
            var success = _performAndValidateIntermediateAction(clientDirectory, _fullJobDefinition, client, actionInfo);

            if (!success)
            {
                MockSolverTestingClient.WriteMessage(this, true, 1, usingNestingLevelMessages: true, messageFormat: "Intermediate operation testing failed.");
            }

            return success;
        }

        /// <summary>
        /// Release errors are rethrown only when no exception came before. The finally block still
        /// runs cleanup, and setting the flag before the rethrow makes CleanupDirectory only log
        /// its own errors, so they cannot replace the release exception.
        /// </summary>
        private void ReleaseAndCleanup(Action releaseAction, bool exceptionAlreadyOccurred, bool cleanup)
        {
            try
            {
                // A null action means there is nothing to release, as when submission failed
                // before a client existed.
                releaseAction?.Invoke();
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Exception Releasing job after previous exception.");
                if (!exceptionAlreadyOccurred)
                {
                    exceptionAlreadyOccurred = true;
                    throw;
                }
            }
            finally
            {
                if (cleanup)
                {
                    CleanupDirectory(exceptionAlreadyOccurred);
                }
            }
        }

        /// <summary>
        /// Deletes the main directory and then each alternate one, recursively. The first failure
        /// stops the rest and is rethrown only when no earlier exception is in flight.
        /// </summary>
        private void CleanupDirectory(bool exceptionAlreadyOccurred)
        {
            try
            {
                if (Directory.Exists(_clientDirectory))
                {
                    // Recursive delete removes all files and subdirectories the test created under
                    // the client directory.
                    Directory.Delete(_clientDirectory, true);
                }
                foreach (var dir in _alternateClientDirectories)
                {
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Exception cleaning up client directory");
                if (!exceptionAlreadyOccurred)
                    throw;
            }
        }

        protected override bool CreateFinalResultFromTaskResult(bool taskResult)
        {
            return taskResult;
        }

        /// <summary>
        /// The _disposed flag keeps the submission result and event from being disposed twice, and
        /// the base Dispose runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _submissionAsyncResult?.Dispose();
                _submissionCompleteEvent.Dispose();
            }
            _disposed = true;
            base.Dispose(disposing);
        }

        #endregion

    }
}
