/*
 * Builds, runs and checks end-to-end test jobs against a named queue through a storage area, then
 * validates what lands back in a client directory. A public test entry point builds a
 * TestJobController, creates the client directories and stores queue, directory, controller and
 * three validation delegates in fields; StartTask then runs DoTaskOperation through the base task
 * class. DoTaskOperation creates a storage and runs either the transfer test or the
 * normal/parallel job test, releasing the storage in a finally. The job path writes input files
 * and a commands.xml, turns them into a FullJobDefinition, uploads, runs one or two
 * StorageTestingClientAsyncResult jobs, downloads outputs by tag and checks the client directory
 * file by file and by count. Progress and failures build up as prefixed lines in Messages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Melmedex.Rsm.Client.CommandsXml;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.gRPC.Utilities;
using Melmedex.Rsm.Client.Native.Data.Runtime;
using Melmedex.Rsm.Client.Storage;
using Melmedex.Rsm.Client.Storage.Data;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.TestingClients
{
    /// <summary>
    /// Serves as its own async result: every public BasicTestAsync overload that starts a run
    /// returns this same instance, so one AdvancedTestingClient can drive only one run. The private
    /// BasicTestAsync must fill _queue, _clientDirectory, _jobController and the three delegates
    /// before StartTask, because DoTaskOperation reads them on the task it starts.
    /// </summary>
    public class AdvancedTestingClient : TaskBasedClientAsyncResult<bool, bool>, ITestingClientAsyncResult, ITestingClient
    {
        /// <summary>
        /// File name WriteCommandsXmlFileMockSolver saves into the client directory;
        /// GenerateApplicationCollection reads it back and deletes it before any upload.
        /// </summary>
        private const string CommandsXmlFileName = "commands.xml";

        /// <summary>
        /// Progress file the solver writes during an Inquire run; its mangled name goes into the
        /// -progressFileName argument and is later fetched and checked in the client directory.
        /// </summary>
        private const string InquireOutputFileName = "progress.prog";
        /// <summary>
        /// Main solver output; its mangled name is passed as -outputFileName and is checked by
        /// CheckForOutputFile for every run that is not aborted.
        /// </summary>
        private const string BaseOutputFileName = "outputfile.out";
        /// <summary>
        /// Interrupt trigger file: CreateInterruptFile writes it under the first input subdirectory
        /// and CreateInterruptFileAndUpload sends it to storage, where the solver watches for it
        /// through -interruptFileName.
        /// </summary>
        private const string InterruptInputFileName = "cancelfile.stop";
        /// <summary>
        /// Listing file the first job's solver writes; ValidateFinalResult reads it as the remote
        /// directory listing.
        /// </summary>
        private const string DirectoryListingFileName = "directorylistingfile";
        /// <summary>
        /// Listing file name handed to the second job of a parallel test so its listing does not
        /// overwrite the first one; ValidateFinalResult counts it only if it exists.
        /// </summary>
        private const string DirectoryListingFileName2 = "directorylistingfile2";

        // unchanging input files
        private const string BaseInputFileName1 = "testing.in";
        /// <summary>
        /// Input names written into the subdirectories only when the input handler has
        /// UseSubdirectory; testing.in, by contrast, always sits at the top level.
        /// </summary>
        private const string BaseInputFileName2 = "testsub1.db";
        /// <summary>
        /// Placed in the second subdirectory; the odd middle letters stay as written because the
        /// file handler may build globs from these names.
        /// </summary>
        private const string BaseInputFileName3 = "testbbbbbsub2.txt";
        /// <summary>
        /// Placed in the nested third subdirectory together with BaseInputFileName5.
        /// </summary>
        private const string BaseInputFileName4 = "testaaaasub3.inp";
        /// <summary>
        /// Extensionless input in the nested subdirectory, next to BaseInputFileName4.
        /// </summary>
        private const string BaseInputFileName5 = "testsub3";
        /// <summary>
        /// Base name of the extra size-class input files; the numbers 1, 2, … are appended
        /// directly, giving names such as inputfiletransfertest1.
        /// </summary>
        private const string BaseInputFileTransferTestingName = "inputfiletransfertest";
        /// <summary>
        /// Format taking the alternate directory index, so directory 0 gets
        /// alternateDirectoryFileUpload0.alt; these files are uploaded flattened into the job
        /// subdirectory root.
        /// </summary>
        private const string BaseInputFilePatternForAlternateUploadDirectory = "alternateDirectoryFileUpload{0}.alt";

        // special directories
        private const string BaseInputSubdirName1 = "testinputsubdir";
        /// <summary>
        /// Second top-level input subdirectory; it also holds the nested BaseInputSubdirName3
        /// directory.
        /// </summary>
        private const string BaseInputSubdirName2 = "testinginputsubdir";
        /// <summary>
        /// Nested directory created inside BaseInputSubdirName2, so its files sit two levels below
        /// the client directory.
        /// </summary>
        private const string BaseInputSubdirName3 = "testinginputsubsubdir";
        /// <summary>
        /// Output subdirectory name, mangled by the output handler when UseSubdirectory is set and
        /// passed to the solver as part of the output and progress paths.
        /// </summary>
        private const string BaseOutputSubdirectory = "outputsubdir";

        // larger files
        private const string BaseOutputLargeFileName = "largefileoutput";
        /// <summary>
        /// Suffix taking a zero-based index; with the base name it gives
        /// largefileoutput_0_output.dat, largefileoutput_1_output.dat and so on.
        /// </summary>
        private const string OutputLargeFileAppendedFormat = "_{0}_output.dat";

        // Files mocksolver produces that contain MPI data in order to validate
        // the test is using the cores it requested
        private const string MockSolverOutputFileFormat = "dataFromRank_{0}_to_{1}_of_{2}.dat";
        /// <summary>
        /// The solver writes each rank-pair file twice, actual and expected;
        /// CheckForDistributedMpiFiles compares the two by content.
        /// </summary>
        private const string MockSolverOutputFileFormatExpected = "dataFromRank_{0}_to_{1}_of_{2}_expected.dat";

        /// <summary>
        /// Marker file the solver leaves after it obeys the interrupt file; its presence is
        /// required for Inquire and Interrupt runs.
        /// </summary>
        private const string MockSolverInterruptCompleteFileExpected = "interrupted.solve";
        /// <summary>
        /// Marker file expected when the run was asked to exit with a non-zero code, and in
        /// automatic or no-copy layouts.
        /// </summary>
        private const string MockSolverExitCodeFileExpected = "exitcodeout.mockslv";

        // File sizes
        private const int SmallFileSizeKb = 100;
        /// <summary>
        /// Medium size class in megabytes: used for -largeFile and for the extra medium input files
        /// (5 × 1024 × 1024 bytes each).
        /// </summary>
        private const int MediumFileSizeMb = 5;
        /// <summary>
        /// Large size class in megabytes; extra large input files are 100 × 1024 × 1024 bytes,
        /// which still fits in int before widening to long.
        /// </summary>
        private const int LargeFileSizeMb = 100;

        // strings for validation messages
        private static readonly string ValidationFileNotFoundFormat = SystemMessage.Format("File not found {0}", "{0}");
        /// <summary>
        /// These formats keep "{0}" as a literal placeholder so WriteMessage can fill in the file
        /// name later.
        /// </summary>
        private static readonly string SuccessfullyValidatedOutputFileFormat = SystemMessage.Format("Successfully validated output file {0}", "{0}");
        private static readonly string SuccessfullyValidatedInputFileFormat = SystemMessage.Format("Successfully validated input file on client {0}", "{0}");
        private static readonly string SuccessfullyValidatedRemoteFileFormat = SystemMessage.Format("Successfully validated remote input file {0}", "{0}");

        // run testing client as testbench ---------------------------
        private static readonly bool TestbenchRunSet = !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("TESTBENCH_RUN"));

        /// <summary>
        /// Null until StartTask; a non-null value is what stops a second start. Exposed to the base
        /// class through OperationTask.
        /// </summary>
        private Task<bool> _asyncOperationTask;
        /// <summary>
        /// Service context for every factory call; replaced by the controller's UserContext when
        /// one is set.
        /// </summary>
        private IUserContext _context;

        /// <summary>
        /// Queue name the storage configuration and job definitions are built for.
        /// </summary>
        private string _queue;
        /// <summary>
        /// Root client directory for this run; inputs are created here and outputs are downloaded
        /// back here for validation.
        /// </summary>
        private string _clientDirectory;
        /// <summary>
        /// Carries the test type, runtime action, timing, core count, file handlers and flags that
        /// every step below reads and some steps set.
        /// </summary>
        private TestJobController _jobController;

        /// <summary>
        /// Callback each job result runs while the job is active (inquire, interrupt or abort), set
        /// by BasicTestAsync.
        /// </summary>
        private PerformActionAndValidate _performAndValidateIntermediateAction;
        /// <summary>
        /// Callback the job results use to remove intermediate input files from the client
        /// directory before final validation.
        /// </summary>
        private PreFinalizeCleanup _preFinalizeCleanup;
        /// <summary>
        /// Final validator; RunNormalOrParallelTest calls it directly for each job, and the job
        /// results also receive it.
        /// </summary>
        private ValidateFinalResults _validateFinalResults;

        /// <summary>
        /// Uses a null context, so the other constructor falls back to
        /// GrpcUtilities.CreateDefaultContext.
        /// </summary>
        public AdvancedTestingClient()
            : this(null, false)
        {
        }

        /// <summary>
        /// Sets up an idle client: messages, child results and preview mode are ready, but nothing
        /// runs until one of the BasicTestAsync overloads is called.
        /// </summary>
        public AdvancedTestingClient(IUserContext context, bool preview)
        {
            // A null argument is replaced by the default context; the null check after this covers
            // the case where that default is also null.
            _context = context ?? GrpcUtilities.CreateDefaultContext();
            Messages = new List<string>();
            if (_context != null)
            {
                // Logs user and host at the top of Messages so each log names the service it ran
                // against.
                WriteMessage("DCG", false, 0, false, "***** DCG MODE: {0}@{1} *****", _context.UserIdentifier, _context.ServiceHost);
            }

            // In preview mode the job test prints the definitions and returns true without
            // creating input files, uploading or submitting.
            Preview = preview;
            // Child job results added here are disposed with this instance.
            AsyncResults = new List<ITestingClientAsyncResult>();
            // Zero means no pause after actions; callers can set it through the interface
            // property.
            ClientSleepTimeAfterAction = 0;
        }

        /// <summary>
        /// Starts the background run exactly once; a second call throws rather than start a
        /// parallel run over the same fields.
        /// </summary>
        public void StartTask()
        {
            if (_asyncOperationTask != null)
            {
                throw new InvalidOperationException("Task is already started");
            }

            _asyncOperationTask = BeginTask();
        }

        // Invoked through ITestingClientAsyncResult interface
        public List<ITestingClientAsyncResult> AsyncResults { get; private set; }

        // Invoked through ITestingClientAsyncResult interface
        public int ClientSleepTimeAfterAction { get; set; }

        public bool Preview { get; set; }

        // Invoked through ITestingClientAsyncResult interface
        public IPersistableId PersistableId { get; private set; }

        // Invoked through ITestingClientAsyncResult interface
        public IJobStatus CurrentJobStatus { get; private set; }

        // Invoked through ITestingClientAsyncResult interface
        public bool IsActive
        {
            get
            {
                // Active while no status has been seen yet or the last status is not terminal, so
                // a client that never started counts as active.
                return CurrentJobStatus == null || !CurrentJobStatus.IsTerminal;
            }
        }

        public List<string> Messages { get; private set; }

        // Invoked through ITestingClientAsyncResult interface
        public string TaskId { get; set; }

        public bool UsingJobSubdirectory { get; set; }

        /// <summary>
        /// Hands the base class the task StartTask created; it is null before StartTask.
        /// </summary>
        protected override Task<bool> OperationTask => _asyncOperationTask;

        /// <summary>
        /// Runs the whole test on the base class task: creates the storage, checks that the test
        /// type suits it, runs the matching test and returns whether it passed. Any exception is
        /// logged into Messages rather than rethrown, and the directories are cleaned in the outer
        /// finally.
        /// </summary>
        protected override bool DoTaskOperation()
        {
            var testJobSucceeded = false;

            try
            {
                // The storage is created for the client directory and the configuration of _queue;
                // CreateStorage throws if the queue has no configuration.
                IStorageInformation storage = CreateStorage(_clientDirectory, _queue, "TestingClient Storage");
                // The persistable form of the id is what every later upload, list, delete and
                // release call takes.
                string storageId = storage.Id.ToPersistableFormat();
                try
                {
                    // A storage backed by the client directory itself rules out Parallel, Transfer
                    // and Serial, so those throw here before any file is created.
                    if (storage.IsClientDirectory && _jobController.TestType == TestJobType.Parallel)
                    {
                        throw new InvalidOperationException("Parallel job test not possible when storage is client directory");
                    }
                    else if (storage.IsClientDirectory && _jobController.TestType == TestJobType.Transfer)
                    {
                        throw new InvalidOperationException("Transfer test doesn't make sense when storage is client directory");
                    }
                    else if (storage.IsClientDirectory && _jobController.TestType == TestJobType.Serial)
                    {
                        throw new NotSupportedException("Serial job test not supported when storage is client directory");
                    }

                    // Normal runs never use a job subdirectory. Every other type does unless
                    // storage is the client directory; Serial reaches neither branch below and so
                    // reports false.
                    UsingJobSubdirectory = !storage.IsClientDirectory && _jobController.TestType != TestJobType.Normal;

                    // Parallel shares the Normal path; RunNormalOrParallelTest starts a second job
                    // only when the type is Parallel.
                    if (_jobController.TestType == TestJobType.Normal || _jobController.TestType == TestJobType.Parallel)
                    {
                        testJobSucceeded = RunNormalOrParallelTest(storageId, UsingJobSubdirectory);
                    }
                    else if (_jobController.TestType == TestJobType.Transfer)
                    {
                        testJobSucceeded = RunTransferTest(storageId, UsingJobSubdirectory);
                    }
                }
                finally
                {
                    // Always release the storage so it is not cached with the session after this is done
                    ReleaseStorage(storageId);
                }
            }
            catch (Exception e)
            {
                // The first line holds the chained messages, the second the full trace, both
                // marked as errors in Messages.
                WriteMessage("ERROR", true, 1, true, "Exception: {0}.", e.GetAllExceptionMessages().ToStringForDisplay());
                WriteMessage("ERROR", true, 1, true, "Exception: {0}.", e.FullExceptionTrace());

                // Replaces the status after a failure so CurrentJobStatus is no longer whatever
                // the failed run left behind.
                CurrentJobStatus = new ActiveSubmitStatus(false, true, false);
            }
            finally
            {
                // Runs on success, failure and exceptions alike, so the alternate directories are
                // always removed.
                CleanupTestDirectories(testJobSucceeded);
            }

            return testJobSucceeded;
        }

        /// <summary>
        /// Deletes the whole client directory only when the controller's cleanup option allows it
        /// for this result, but always deletes every alternate client directory that still exists.
        /// </summary>
        private void CleanupTestDirectories(bool finalResult)
        {
            if (_jobController.ShouldCleanupClientDirectory(finalResult))
            {
                Directory.Delete(_clientDirectory, true);
            }

            foreach (string dir in _jobController.AlternateClientSideTestDirectories)
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        // unlike the cleanup above, this is expected after all tests that include inquire or interrupt runs
        // because the files are left in the client directory when succeeding
        private void CleanupClientDirectories()
        {
            // Empties the client directory and every alternate directory without deleting the
            // directories themselves; the transfer test uses this between downloads so each
            // download starts empty.
            CleanupDirectory(_clientDirectory);
            foreach (string dir in _jobController.AlternateClientSideTestDirectories)
            {
                CleanupDirectory(dir);
            }
        }

        /// <summary>
        /// Removes subdirectories recursively, then top-level files, leaving the directory itself
        /// in place; throws if the directory does not exist.
        /// </summary>
        private static void CleanupDirectory(string directory)
        {
            foreach (string dir in Directory.GetDirectories(directory))
            {
                Directory.Delete(dir, true);
            }
            foreach (string file in Directory.GetFiles(directory))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Exercises upload, list, delete and download by patterns, recursive and not, against one
        /// storage and checks file counts after each step. Only reached when storage is not the
        /// client directory, so usingJobSubdirectory is always true here and files go under
        /// jobSubDir. Any mismatch throws, which DoTaskOperation turns into a failed run.
        /// </summary>
        private bool RunTransferTest(string storageId, bool usingJobSubdirectory)
        {
            // Remote target for the uploads; the final recursive download reads from the storage
            // root instead.
            string inputFinalSubdirectory = usingJobSubdirectory ? "jobSubDir" : string.Empty;
            // One subdirectory is enough to tell recursive from non-recursive transfers.
            string subSubDirectory = MockSolverTestingClient.CreateDirectoryInDirectory(_clientDirectory, "subdir", _jobController.InputFileHandler, Preview);

            // Each level gets a .dat file that the patterns include and a .me file that the
            // exclusions drop: file.dat and exclude.me at top level and again in subdir.
            CreateInputTestFileInDirectory(_clientDirectory, string.Empty, "file.dat", "input file content", _jobController.InputFileHandler, "normal", true, Preview);
            CreateInputTestFileInDirectory(_clientDirectory, string.Empty, "exclude.me", "input file content", _jobController.InputFileHandler, "normal", true, Preview);
            CreateInputTestFileInDirectory(_clientDirectory, subSubDirectory, "file.dat", "input file content", _jobController.InputFileHandler, "normal", true, Preview);
            CreateInputTestFileInDirectory(_clientDirectory, subSubDirectory, "exclude.me", "input file content", _jobController.InputFileHandler, "normal", true, Preview);

            // Snapshot of every client file, all levels, taken before anything is uploaded.
            var originalClientContent = Directory.GetFiles(_clientDirectory, "*", SearchOption.AllDirectories).ToList();

            // first upload test
            List<StorageTransferDefinition> inputDefinitions =
                new List<StorageTransferDefinition>()
                {
                    new StorageTransferDefinition(_clientDirectory, inputFinalSubdirectory, "upload", new List<StorageFileDefinition>() { new StorageFileDefinition("*.dat") },
                                                    new List<StorageFileDefinition>() { new StorageFileDefinition("*.me") }, false, false)
                };
            // Non-recursive upload of *.dat minus *.me, so only the top-level file.dat should
            // reach storage.
            UploadInputs(storageId, inputDefinitions);

            // A recursive listing with "*" must show exactly one entry after the non-recursive
            // upload.
            var contents = GetStorageContents(storageId, new List<string>() { "*" }, true);
            if (contents.Count != 1)
            {
                throw new InvalidOperationException("Incorrect storage contents");
            }

            DeleteStorageFiles(storageId, new List<string>() { "jobSubDir/*" }, null, false);
            if (GetStorageContents(storageId, new List<string>() { "*" }, true).Count != 0)
            {
                throw new InvalidOperationException("Incorrect storage contents after delete files");
            }

            // subdirectory upload test
            inputDefinitions.Clear();
            // Same patterns with the recursive flag set, so file.dat and subdir/file.dat are both
            // expected.
            inputDefinitions.Add(new StorageTransferDefinition(_clientDirectory, inputFinalSubdirectory, "upload", new List<StorageFileDefinition>() { new StorageFileDefinition("*.dat") },
                                                                new List<StorageFileDefinition>() { new StorageFileDefinition("*.me") }, false, true));
            UploadInputs(storageId, inputDefinitions);

            contents = GetStorageContents(storageId, new List<string>() { "*" }, true);
            // Two entries: one .dat per level.
            if (contents.Count != 2)
            {
                throw new InvalidOperationException("Incorrect storage contents");
            }

            var subContents = GetStorageContents(storageId, new List<string>() { "jobSubDir/*" }, false);
            if (subContents.Count != 1)
            {
                // For SSH, we know this is failing, but we don't thing we need to fix it/change it at this particular time.
                // The error message appears to thrown when the initial subDir construction is thrown for the non-recursive path.
                WriteMessage("StorageContents", false, 1, true, "FAIL: expected for SSH which doesn't support non-recursive contents listing");
            }

            // subdirectory upload test
            DeleteStorageFiles(storageId, new List<string>() { "jobSubDir/*" }, null, false);
            // The non-recursive delete removes only the top-level file, so the nested
            // subdir/file.dat must remain as the single recursive match.
            if (GetStorageContents(storageId, new List<string>() { "jobSubDir/*" }, true).Count != 1)
            {
                throw new InvalidOperationException("Incorrect storage contents after delete files");
            }

            // subdirectory upload walk test
            inputDefinitions.Clear();
            // Uploads everything, exclusions dropped (null) and recursive, so storage now also
            // holds both .me files for the download checks.
            inputDefinitions.Add(new StorageTransferDefinition(_clientDirectory, inputFinalSubdirectory, "upload", new List<StorageFileDefinition>() { new StorageFileDefinition("*") },
                                                                null, false, true));
            UploadInputs(storageId, inputDefinitions);

            // Empties the client side so the downloads below can be counted from what arrives.
            CleanupClientDirectories();

            // download subdirectory nonrecursively
            inputDefinitions.Clear();
            // Non-recursive download of *.dat minus *.me from jobSubDir must bring back only the
            // top-level file.dat.
            inputDefinitions.Add(new StorageTransferDefinition(_clientDirectory, inputFinalSubdirectory, "download", new List<StorageFileDefinition>() { new StorageFileDefinition("*.dat") },
                                                                new List<StorageFileDefinition>() { new StorageFileDefinition("*.me") }, false, false));
            // This overload returns the transfer result and throws if it was not successful, so
            // only counts and names are checked here.
            var result = DownloadOutputs(storageId, inputDefinitions);

            // Check they match
            if (result.FilesTransferred.Count != 1)
            {
                throw new InvalidOperationException("Incorrect file count for download (nonrecursive)");
            }

            // The single transferred entry must be the bare name "file.dat", showing the
            // subdirectory copy was not taken.
            if (result.FilesTransferred[0] != "file.dat")
            {
                throw new InvalidOperationException("Wrong file downloaded for nonrecursive test");
            }

            CleanupClientDirectories();

            // download recursively
            inputDefinitions.Clear();
            // Recursive download of *.dat from the storage root; .me files are not matched, so
            // exactly two .dat files are expected.
            inputDefinitions.Add(new StorageTransferDefinition(_clientDirectory, string.Empty, "download", new List<StorageFileDefinition>() { new StorageFileDefinition("*.dat") },
                                                                null, false, true));
            result = DownloadOutputs(storageId, inputDefinitions);

            // Check they match
            if (result.FilesTransferred.Count != 2)
            {
                throw new InvalidOperationException("Incorrect file count for download (recursive)");
            }

            // Reaching the end means every check passed; any failure threw earlier.
            return true;
        }

        /// <summary>
        /// Builds one job (two for Parallel), uploads their inputs, starts and waits for them,
        /// downloads outputs by final state, releases each job and runs the final validator on the
        /// shared client directory. Returns true at once in preview mode, and handles a job
        /// cancelled before it got an id.
        /// </summary>
        private bool RunNormalOrParallelTest(string storageId, bool usingJobSubdirectory)
        {
            var finishedContents = false;

            // Both jobs use the same storage location "job1" when a subdirectory is in use; only
            // their listing file names differ.
            string inputFinalSubdirectory = usingJobSubdirectory ? "job1" : string.Empty;

            // This is just compared against the clieint contents later, so it is okay to not have a separate final directory from the inputFinalSubdirectory
            string outputFinalSubdirectory = usingJobSubdirectory ? "job1" : string.Empty;

            // Double the files
            var jobFileDefsAndUploadDefs = SetupClientDirectoryAndJobDefinition(_queue, _clientDirectory, storageId, inputFinalSubdirectory, DirectoryListingFileName, _jobController, Preview);

            // Each job result gets the same controller, delegates and message sink as this client,
            // so its log lines land in this Messages list.
            StorageTestingClientAsyncResult job1 = new StorageTestingClientAsyncResult("Job1", _context, jobFileDefsAndUploadDefs.Item1, _jobController,
                                                                            _performAndValidateIntermediateAction, _preFinalizeCleanup, _validateFinalResults, WriteMessage);
            // Tracked so Dispose releases it even if the test fails part way.
            AsyncResults.Add(job1);

            // double the files
            Tuple<FullJobDefinition, List<StorageTransferDefinition>, List<StorageTransferDefinition>> job2def = null;
            // job2 and job2def stay null unless the test type is Parallel; doSecond guards every
            // later use.
            ITestingClientAsyncResult job2 = null;
            bool doSecond = false;
            if (_jobController.TestType == TestJobType.Parallel)
            {
                // Writes a second set of inputs into the same client directory and a second
                // commands.xml, which GenerateApplicationCollection reads and deletes before this
                // call returns.
                job2def = SetupClientDirectoryAndJobDefinition(_queue, _clientDirectory, storageId, outputFinalSubdirectory, DirectoryListingFileName2, _jobController, Preview);

                job2 = new StorageTestingClientAsyncResult("Job2", _context, job2def.Item1, _jobController,
                                                        _performAndValidateIntermediateAction, _preFinalizeCleanup, _validateFinalResults, WriteMessage);
                AsyncResults.Add(job2);

                doSecond = true;
            }

            // Preview stops here after printing, so nothing is uploaded or submitted and the run
            // reports success.
            if (Preview)
            {
                PrintPreview("Preview1", jobFileDefsAndUploadDefs.Item1, jobFileDefsAndUploadDefs.Item2, jobFileDefsAndUploadDefs.Item3);
                if (doSecond)
                {
                    PrintPreview("Preview2", job2def.Item1, job2def.Item2, job2def.Item3);
                }

                return true;
            }

            // Uploads must finish before StartTask, because the submitted job expects its inputs
            // already in storage.
            UploadInputs(storageId, jobFileDefsAndUploadDefs.Item2);
            if (doSecond)
            {
                UploadInputs(storageId, job2def.Item2);
            }

            // Submits job1; it comes back with either a persistable id or none when submission was
            // cancelled.
            job1.StartTask();

            // No id means the job was cancelled during submit; the validator then gets null
            // download result and status, the case CheckForCommonFailures accepts for an abort
            // during submit.
            if (job1.PersistableId == null)
            {
                // Canceled while submitting
                bool success = job1.WaitForCompletion();

                WriteMessage(job1, false, 0, true, "Cancel during submit was completed.");

                return success && _validateFinalResults(_clientDirectory, null, null, _jobController);
            }
            else
            {
                // Exposes job1's id and status through this object's interface so callers can
                // watch the main job.
                PersistableId = job1.PersistableId;
                CurrentJobStatus = job1.CurrentJobStatus;

                if (doSecond)
                {
                    // The second job starts only after the first has an id; a missing id is only
                    // logged.
                    job2.StartTask();
                    if (job2.PersistableId == null)
                    {
                        // Canceled while submitting
                        WriteMessage(job1, false, 0, true, "Cancel Job2 during submit was completed.");
                    }
                }

                // Polls job1 in one-second waits, refreshing CurrentJobStatus each time so
                // IsActive stays current while the test runs.
                while (!job1.WaitForCompletion(1000, ref finishedContents))
                {
                    CurrentJobStatus = job1.CurrentJobStatus;
                }

                // We've already retrieved the result by now, this will be instant and stops a compiler warning.
                CurrentJobStatus = job1.CurrentJobStatus;

                // Validate final state

                bool currentJobStatusIsValid = CurrentJobStatus != null;

                // waits for second
                if (doSecond)
                {
                    // Waits for job2 without a timeout after job1 is done.
                    job2.WaitForCompletion();

                    // Both jobs must have a final status before outputs can be picked by state.
                    currentJobStatusIsValid = currentJobStatusIsValid && job2.CurrentJobStatus != null;
                }

                if (!currentJobStatusIsValid)
                {
                    WriteMessage(job1, false, 0, true, "CurrentJobStatus null.");
                    return false;
                }

                WriteMessage(job1, false, 0, true, "Downloading Outputs.");
                // Downloads only the transfer definitions tagged for job1's final state: cancel,
                // normal or failure.
                DownloadOutputs(storageId, jobFileDefsAndUploadDefs.Item3, job1.CurrentJobStatus.Successful, job1.CurrentJobStatus.Aborted);
                WriteMessage(job1, false, 0, true, "Releasing Job.");
                // Releases the job on the service once its outputs are local.
                job1.PersistableId.ResumeInteraction(_context).ReleaseAndWait();

                // DownloadOutputs throws when the transfer fails, so a newly built
                // NativeDownloadResult with an empty file list is passed to the validator in place
                // of the real one.
                bool result =  _validateFinalResults(_clientDirectory, new NativeDownloadResult(true, true, true, new List<string>().AsReadOnly()), job1.CurrentJobStatus, 
                                                        _jobController);
                WriteMessage(job1, !result, 0, true, "Validated final results: {0}", result);

                // Without a second job, job1's validation is the whole result.
                if (!doSecond)
                {
                    return result;
                }

                //Job2
                WriteMessage(job2, false, 0, false, "Downloading Outputs.");
                // Uses job2's own transfer definitions and final state to choose the tag.
                DownloadOutputs(storageId, job2def.Item3, job2.CurrentJobStatus.Successful, job2.CurrentJobStatus.Aborted);
                WriteMessage(job2, false, 0, false, "Releasing Job.");
                // Release is skipped when job2 never received an id.
                if (job2.PersistableId != null)
                {
                    job2.PersistableId.ResumeInteraction(_context).ReleaseAndWait();
                }

                bool result2 = _validateFinalResults(_clientDirectory, new NativeDownloadResult(true, true, true, new List<string>().AsReadOnly()), job2.CurrentJobStatus,
                                                        _jobController);
                WriteMessage(job2, !result2, 0, true, "Validated final results: {0}", result2);

                // A parallel test passes only if both jobs validated.
                return result && result2;
            }
        }

        /// <summary>
        /// Writes the job definition and the transfer definitions into Messages under taskId, one
        /// value per line, with no effect on files or storage.
        /// </summary>
        private void PrintPreview(string taskId, FullJobDefinition jobDef, List<StorageTransferDefinition> inputDefs, List<StorageTransferDefinition> outputDefs)
        {
            WriteMessage(taskId, false, 0, true, "===================  FullJobDefinition ====================");
            WriteMessage(taskId, false, 0, true, jobDef.Data.DisplayName);
            WriteMessage(taskId, false, 0, true, jobDef.Data.ClientDirectory);
            WriteMessage(taskId, false, 0, true, jobDef.Queue);
            WriteMessage(taskId, false, 0, true, jobDef.Resources.Cores.ToString());
            WriteMessage(taskId, false, 0, true, jobDef.FileHandling.WorkingDirectory);
            WriteMessage(taskId, false, 0, true, "Commands:");
            foreach (var app in jobDef.Commands.ApplicationDefinitions)
            {
                WriteMessage(taskId, false, 0, true, app.Name);
                WriteMessage(taskId, false, 0, true, app.WindowsApplication + " " + app.WindowsArguments);
                WriteMessage(taskId, false, 0, true, app.LinuxApplication + " " + app.LinuxArguments);
                WriteMessage(taskId, false, 0, true, "------------");
            }

            WriteMessage(taskId, false, 0, true, "File Handling:");
            foreach (var filedef in jobDef.FileHandling.InputFiles)
            {
                // Exclusion entries are labelled "exclude" instead of input or output, so one loop
                // shows both kinds.
                WriteMessage(taskId, false, 0, true, "{2}: {0} {1}", filedef.SearchPattern, filedef.Tag, filedef.IsExclusion ? "exclude" : "input");
            }
            foreach (var filedef in jobDef.FileHandling.OutputFiles)
            {
                WriteMessage(taskId, false, 0, true, "{2}: {0} {1}", filedef.SearchPattern, filedef.Tag, filedef.IsExclusion ? "exclude" : "output");
            }

            WriteMessage(taskId, false, 0, true, "===================  Transfer Definitions ====================");
            foreach (var td in inputDefs)
            {
                // The format has three placeholders, so only Tag, LocalDirectory and
                // StorageLocation appear in the line.
                WriteMessage(taskId, false, 0, true, "input: {0} {1} {2}", td.Tag, td.LocalDirectory, td.StorageLocation, td.UploadTracking);
                foreach (var fd in td.Files)
                {
                    WriteMessage(taskId, false, 0, true, "    file: {0}", fd.Pattern);
                }
                foreach (var fd in td.Exclusions)
                {
                    WriteMessage(taskId, false, 0, true, "    excl: {0}", fd.Pattern);
                }
            }
            foreach (var td in outputDefs)
            {
                WriteMessage(taskId, false, 0, true, "output: {0} {1} {2}", td.Tag, td.LocalDirectory, td.StorageLocation, td.UploadTracking);
                foreach (var fd in td.Files)
                {
                    WriteMessage(taskId, false, 0, true, "    file: {0}", fd.Pattern);
                }
                foreach (var fd in td.Exclusions)
                {
                    WriteMessage(taskId, false, 0, true, "    excl: {0}", fd.Pattern);
                }
            }
        }

        /// <summary>
        /// The boolean from DoTaskOperation is the final result unchanged.
        /// </summary>
        protected override bool CreateFinalResultFromTaskResult(bool taskResult)
        {
            return taskResult;
        }

        /// <summary>
        /// Simplest test: a Normal single-core job with small files in subdirectories and automatic
        /// filtering for inputs and outputs. Cleanup after success only when the caller asks for
        /// it.
        /// </summary>
        public ITestingClientAsyncResult BasicTestAsync(string queue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory)
        {
            // One handler serves as both input and output handler here.
            var small = new TestFileHandler(TestJobFileSize.Small, TestJobFileCreationFlags.UseSubdirectory, TestJobFileFiltering.Automatic);

            TestJobController jobController = new TestJobController(TestJobType.Normal, 1, 0, small, small,
                                                TestJobAction.None, TestJobActionTiming.None, cleanUpClientDirectory ? TestJobCleanupOption.AfterSuccess : TestJobCleanupOption.Never);

            return BasicTestAsync(queue, rootTemporaryClientDirectory, jobController);
        }

        /// <summary>
        /// Starts the basic test and blocks until it finishes; leaving the using block disposes
        /// this client and its child job results.
        /// </summary>
        public bool BasicTestAndWait(string queue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory)
        {
            using (ITestingClientAsyncResult testResult = BasicTestAsync(queue, rootTemporaryClientDirectory, cleanUpClientDirectory))
            {
                return testResult.WaitForCompletion();
            }
        }

        /// <summary>
        /// Same as the basic test except the file size class; any positive size selects Large, and
        /// the number itself is not used further here.
        /// </summary>
        public ITestingClientAsyncResult BigFileTestAsync(string queue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, long bigFileSizeInMegabytes)
        {
            var mediumOrLarge = new TestFileHandler(bigFileSizeInMegabytes > 0 ? TestJobFileSize.Large : TestJobFileSize.Small, TestJobFileCreationFlags.UseSubdirectory,
                                                    TestJobFileFiltering.Automatic);

            TestJobController jobController = new TestJobController(TestJobType.Normal, 1, 0, mediumOrLarge, mediumOrLarge,
                                                TestJobAction.None, TestJobActionTiming.None, cleanUpClientDirectory ? TestJobCleanupOption.AfterSuccess : TestJobCleanupOption.Never);

            return BasicTestAsync(queue, rootTemporaryClientDirectory, jobController);
        }

        /// <summary>
        /// Blocking form of BigFileTestAsync; disposes the client once the result is in.
        /// </summary>
        public bool BigFileTestAndWait(string queue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, long bigFileSizeInMegabytes)
        {
            using (ITestingClientAsyncResult testResult = BigFileTestAsync(queue, rootTemporaryClientDirectory, cleanUpClientDirectory, bigFileSizeInMegabytes))
            {
                return testResult.WaitForCompletion();
            }
        }

        /// <summary>
        /// Runs a caller-chosen application and arguments with the given core count, using the No*
        /// delegates so no intermediate actions, cleanup or validation happen.
        /// </summary>
        public ITestingClientAsyncResult BasicTestAsync(string queue, string clientDirectory, int numberOfCores, string application, string arguments)
        {
            TestJobController jobController = new TestJobController(numberOfCores, application, arguments);

            return BasicTestAsync(queue, clientDirectory, NoIntermediateActionOrValidation, NoCleanupAction, NoValidateResult, jobController);
        }

        /// <summary>
        /// Creates a fresh client directory plus one alternate directory under the base, picks the
        /// final validator by test type and starts the run with the storage-based intermediate
        /// action and cleanup.
        /// </summary>
        public ITestingClientAsyncResult BasicTestAsync(string queue, string baseClientDirectory, TestJobController jobController)
        {
            // A new directory under the base, so repeated runs do not share files.
            string clientDirectoryToUse = BasicTestingClient.CreateNewClientDirectory(baseClientDirectory, null, Preview);

            // Okay to not be used, but still create a directory to make sure that it works
            // this is always created because even nonparallel jobs may need to eval file paths and it is helpful to have the 
            // test client directory and the final destination split at that point
            jobController.AlternateClientSideTestDirectories = new List<string> { BasicTestingClient.CreateNewClientDirectory(baseClientDirectory, null, Preview) };

            // Transfer tests get ValidateTransferResult; every other type gets the full directory
            // check in ValidateFinalResult.
            ValidateFinalResults validate = jobController.TestType == TestJobType.Transfer ? ValidateTransferResult : ValidateFinalResult;

            return BasicTestAsync(queue, clientDirectoryToUse, PerformAndValidateIntermediateResultUsingStorage, IntermediateClientDirectoryCleanup, validate, 
                                                                jobController);
        }

        /// <summary>
        /// Common start for all public overloads: reads the queue configuration into the
        /// controller, stores the run parameters in fields, starts the task and returns this
        /// instance.
        /// </summary>
        private ITestingClientAsyncResult BasicTestAsync(string queue, string clientDirectory,
                                                            PerformActionAndValidate performAndValidateIntermediateAction, PreFinalizeCleanup preFinalizeCleanup,
                                                            ValidateFinalResults validateFinalResults, TestJobController jobController)
        {
            // Must run before the fields are set and before any definition is built, because later
            // steps read the scratch, shared-directory and no-copy flags it sets.
            SetNoFileTransferOptionInJobController(queue, jobController);

            // Grab all the variables for the private runner
            _queue = queue;
            _clientDirectory = clientDirectory;
            _jobController = jobController;
            // A controller that carries its own user context overrides the one from construction
            // for all later calls.
            if (_jobController.UserContext != null)
            {
                // CDS test
                _context = _jobController.UserContext;
            }

            _performAndValidateIntermediateAction = performAndValidateIntermediateAction;
            _preFinalizeCleanup = preFinalizeCleanup;
            _validateFinalResults = validateFinalResults;

            // Throws if this instance was already started.
            StartTask();

            return this;
        }

        /// <summary>
        /// Action that does nothing and always passes.
        /// </summary>
        public static bool NoIntermediateActionOrValidation(string clientDirectory, FullJobDefinition fullJobDefinition, IInteractionClient client, object actionAndValidationInfo)
        {
            return true;
        }

        /// <summary>
        /// Cleanup that does nothing.
        /// </summary>
        public static void NoCleanupAction(string clientDirectory, object jobController)
        {
        }

        /// <summary>
        /// Validator that always passes.
        /// </summary>
        public static bool NoValidateResult(string clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus, object jobController)
        {
            return true;
        }

        /// <summary>
        /// Finds the cluster configuration for the queue, creates a storage named storageName for
        /// clientDirectory, waits for it and returns its information. Throws when the queue has no
        /// configuration or creation fails.
        /// </summary>
        private IStorageInformation CreateStorage(string clientDirectory, string queue, string storageName)
        {
            // The true argument is passed through to the configuration query unchanged; the first
            // queue with a matching name wins.
            var cd = ConfigurationServicesFactory.Create(_context).GetConfiguredQueues(true);
            string configName = null;
            foreach (var confQ in cd)
            {
                if (confQ.Name == queue)
                {
                    configName = confQ.ClusterConfigurationName;
                    break;
                }
            }

            // No matching queue, or a match with an empty configuration name, ends the test before
            // any storage is created.
            if (string.IsNullOrEmpty(configName))
            {
                throw new InvalidOperationException("Configuration not found for queue " + queue);
            }

            IStorageClient storageClient = StorageClientFactory.Create(_context).CreateStorageClient();

            string persistableId;
            // Waits for creation and disposes the async result before asking for the information.
            using (ICreateStorageAsyncResult storageResult = storageClient.CreateStorageAsync(storageName, clientDirectory, configName))
            {
                ICreateStorageResult result = storageResult.WaitForCompletion();

                if (!result.Successful)
                {
                    throw new InvalidOperationException("Failed to create storage");
                }

                persistableId = result.PersistableId;
            }

            WriteMessage("CreateStorage", false, 1, true, "success");

            // Information is fetched again by id, which gives DoTaskOperation the
            // IsClientDirectory flag and the Id it uses.
            return storageClient.GetStorageInformation(persistableId);
        }

        /// <summary>
        /// Lists storage entries matching the patterns, waiting for the result; throws when the
        /// listing fails and logs the entries otherwise.
        /// </summary>
        private ReadOnlyCollection<string> GetStorageContents(string storageId, IEnumerable<string> patterns, bool recursive)
        {
            IStorageClient storageClient = StorageClientFactory.Create(_context).CreateStorageClient();

            using (IListStorageAsyncResult result = storageClient.ListStorageAsync(storageId, patterns, recursive))
            {
                var finalResult = result.WaitForCompletion();

                if (!finalResult.Successful)
                {
                    throw new InvalidOperationException("Failed to list storage contents");
                }

                WriteMessage("Contents", false, 1, true, "{0}", finalResult.Files.ToDelimitedString());
                return finalResult.Files;
            }
        }

        /// <summary>
        /// Deletes the matching storage files, excludes and recursion applied by the service;
        /// throws on failure and logs what was removed.
        /// </summary>
        private void DeleteStorageFiles(string storageId, IEnumerable<string> patterns, IEnumerable<string> excludes, bool recursive)
        {
            IStorageClient storageClient = StorageClientFactory.Create(_context).CreateStorageClient();

            using (IDeleteFilesStorageAsyncResult result = storageClient.DeleteFilesAsync(storageId, patterns, excludes, recursive))
            {
                var finalResult = result.WaitForCompletion();

                if (!finalResult.Successful)
                {
                    throw new InvalidOperationException("Failed to delete storage files");
                }

                WriteMessage("DeleteFiles", false, 1, true, "{0}", finalResult.Files.ToDelimitedString());
            }
        }

        // Returns the storage Id of the uploaded inputs.
        private string UploadInputs(string storageId, List<StorageTransferDefinition> inputDefinitions)
        {
            // A new storage client per call; nothing is cached between calls.
            IStorageClient storageClient = StorageClientFactory.Create(_context).CreateStorageClient();

            // Uploads every definition in one request and waits for it; a failed upload throws.
            using (ITransferStorageAsyncResult result = storageClient.UploadAsync(storageId, inputDefinitions))
            {
                var finalResult = result.WaitForCompletion();

                if (!finalResult.Successful)
                {
                    throw new InvalidOperationException("Failed to upload inputs");
                }

                WriteMessage("Upload", false, 1, true, "Upload completed: {0}.", finalResult.FilesTransferred.ToDelimitedString());
            }

            // Returns the id it was given, unchanged.
            return storageId;
        }

        /// <summary>
        /// Downloads only the definitions whose tag matches the final state: an aborted job uses
        /// "cancel", a successful one "normal" and any other "failure". Aborted wins even if the
        /// job also reports success.
        /// </summary>
        private void DownloadOutputs(string storageId, List<StorageTransferDefinition> outputDefinitions, bool jobSuccess, bool aborted)
        {
            string queryTag = aborted ? "cancel" : jobSuccess ? "normal" : "failure";
            var defs = outputDefinitions.Where(d => d.Tag == queryTag).ToList();

            DownloadOutputs(storageId, defs);
        }

        // throws for a failed download result
        private ITransferStorageResult DownloadOutputs(string storageId, List<StorageTransferDefinition> outputDefinitions)
        {
            // Downloads every given definition in one request, throws on failure, and returns the
            // result so the transfer test can inspect FilesTransferred.
            IStorageClient storageClient = StorageClientFactory.Create(_context).CreateStorageClient();

            using (ITransferStorageAsyncResult result = storageClient.DownloadAsync(storageId, outputDefinitions))
            {
                var finalResult = result.WaitForCompletion();

                if (!finalResult.Successful)
                {
                    throw new InvalidOperationException("Failed to download outputs");
                }

                WriteMessage("Download", false, 1, true, "Download completed: {0}.", finalResult.FilesTransferred.ToDelimitedString());
                return finalResult;
            }
        }

        /// <summary>
        /// Releases the storage and waits; a failed release throws, which DoTaskOperation logs as
        /// an error.
        /// </summary>
        private void ReleaseStorage(string storageId)
        {
            IStorageClient storageClient = StorageClientFactory.Create(_context).CreateStorageClient();

            // The true argument is passed through to the release request as given.
            if (!storageClient.ReleaseAsync(storageId, true).WaitForCompletion().Successful)
            {
                throw new InvalidOperationException("Failed to Release the storage");
            }

            WriteMessage("ReleaseStorage", false, 1, true, "Storage released.");
        }

        /// <summary>
        /// Creates the client files and transfer lists, then builds the FullJobDefinition from them
        /// and from the commands.xml written along the way. Returns the job definition, the upload
        /// definitions and the tagged download definitions.
        /// </summary>
        private static Tuple<FullJobDefinition, List<StorageTransferDefinition>, List<StorageTransferDefinition>> SetupClientDirectoryAndJobDefinition(string queue, string clientDirectory, string storageId, string jobSubdirectory,
                                                                                                        string directoryListingFileName, TestJobController jobController, bool preview)
        {
            // Must run before GenerateApplicationCollection because it is what writes commands.xml
            // into the client directory.
            Tuple<JobFileHandlingDefinition, List<StorageTransferDefinition>, List<StorageTransferDefinition>> jobDefinition = 
                                                    GenerateJobFileHandlingDefinition(clientDirectory, jobSubdirectory, directoryListingFileName, jobController, preview);

            // Name built from queue, action, timing and filtering modes, for example "q1 Abort
            // AfterRunning input-Automatic output-Explicit Test Job".
            string jobName = queue + " " + jobController.RuntimeOption.ToString() + " " + jobController.TimingOption.ToString()
                                    + " input-" + jobController.InputFileHandler.Filtering.ToString() + " output-"
                                    + jobController.OutputFileHandler.Filtering.ToString() + " Test Job";

            JobDataDefinition jobData = new JobDataDefinition(jobName, "MockSolver", jobController.RuntimeOption.ToString() + "_Test", "NoTemplateFile.xml", clientDirectory);
            // The name is kept on the controller for the .jobid exclusion and the testbench log.
            jobController.TestJobName = jobName;

            // Core count comes from the controller; the other values are passed through as fixed
            // settings.
            JobResourceDefinition resources = new JobResourceDefinition(jobController.NumberOfCores, true, false, 0);

            // Reads commands.xml back, which also deletes it from the client directory.
            Tuple<ApplicationCollectionDefinition, Dictionary<string, string>> appcollDict = GenerateApplicationCollection(clientDirectory);

            // Full
            FullJobDefinition fullJobDefinition = new FullJobDefinition(storageId, queue, jobData, resources, jobDefinition.Item1,
                                                                        new EnvironmentDefinition(appcollDict.Item2), appcollDict.Item1);

            // Item2 holds the upload definitions, Item3 the download definitions grouped by tag.
            return new Tuple<FullJobDefinition, List<StorageTransferDefinition>, List<StorageTransferDefinition>>(fullJobDefinition, jobDefinition.Item2, jobDefinition.Item3);
        }

        /// <summary>
        /// Reads the applications and environment variables back from commands.xml in the client
        /// directory, then deletes the file.
        /// </summary>
        private static Tuple<ApplicationCollectionDefinition, Dictionary<string, string>> GenerateApplicationCollection(string clientDirectory)
        {
            // The name must match the one WriteCommandsXmlFileMockSolver saved under.
            string commandsXmlFile = Path.Combine(clientDirectory, CommandsXmlFileName);

            // Read the commands xml back in.
            var commandAndJobResources = CommandsXmlUtilities.ReadCommandsXmlFile(commandsXmlFile);

            // Cleanup this file because it is going to be put straight in the directory
            File.Delete(commandsXmlFile);

            // Of the read tuple, Item1 gives the applications and Item3 the environment variables.
            ApplicationCollectionDefinition appCollectionDef = commandAndJobResources.Item1;
            Dictionary<string, string> envVariables = commandAndJobResources.Item3;
            return new Tuple<ApplicationCollectionDefinition, Dictionary<string, string>>(appCollectionDef, envVariables);
        }

        // This function will create all the necessary files as well as the JobFileHandlingDefinition that goes with the full job
        private static Tuple<JobFileHandlingDefinition, List<StorageTransferDefinition>, List<StorageTransferDefinition>> GenerateJobFileHandlingDefinition(string clientDirectory,
                                                            string jobSubdirectory, string directoryListingFileName, TestJobController jobController, bool preview)
        {
            // Input and output handlers may differ in filtering, flags and file sizes, so each is
            // read on its own.
            TestFileHandler inputFileHandler = jobController.InputFileHandler;
            TestFileHandler outputFileHandler = jobController.OutputFileHandler;
            bool automaticInput = inputFileHandler.Filtering == TestJobFileFiltering.Automatic;
            bool automaticoutput = outputFileHandler.Filtering == TestJobFileFiltering.Automatic;

            // input file setup
            Tuple<List<JobFileDefinition>, List<StorageTransferDefinition>> inputLists =
                CreateInputTestFilesAndFolders(clientDirectory, jobSubdirectory, jobController.NumberOfCores, inputFileHandler, preview);
            // Item1 lists job file definitions; Item2 lists upload definitions grouped by local
            // directory, storage location and tag.
            var inputFiles = inputLists.Item1;
            var inputStorages = inputLists.Item2;

            // output file setup
            List<JobFileDefinition> outputFiles = new List<JobFileDefinition>();
            // Download definitions built up here are grouped by AddOutputFile on client directory,
            // storage location and tag.
            var outputStorages = new List<StorageTransferDefinition>();

            // If someone uses RSM to submit a job and doesn't set AlternateClientSideTestDirectories, this will get set to null and not be used for the test
            // setup, this isn't a bug, its an additional sanity check just for the test.
            if (jobController.AlternateClientSideTestDirectories.Any())
            {
                // Each alternate directory gets one extra input file, indexed from 0, uploaded
                // into the job subdirectory root rather than a mirrored path.
                for (int i = 0; i < jobController.AlternateClientSideTestDirectories.Count; i++)
                {
                    // An empty base directory makes the alternate directory itself the local path,
                    // which must be rooted or CreateInputTestFileInDirectory throws.
                    CreateInputTestFileInDirectory(
                            inputFiles,
                            inputStorages,
                            string.Empty,
                            jobController.AlternateClientSideTestDirectories[i],
                            SystemMessage.Format(BaseInputFilePatternForAlternateUploadDirectory, i),
                            "SomeAlternate File Content",
                            jobSubdirectory,
                            inputFileHandler,
                            "normal",
                            false,
                            preview);
                }
            }

            // Both are null unless the handler sets UseSubdirectory; the output one also goes into
            // the solver arguments.
            string outputFinalSubdirectory = DetermineFinalOutputSubdirectory(outputFileHandler);
            string inputFinalSubdirectory = DetermineFinalInputSubdirectory(inputFileHandler);

            // Note, we always want these two files; outputfile and listingfile.
            // Kind of lame, but the tests build off of eachother and it is just a requirement...
            AddOutputFile(outputFiles, outputStorages, clientDirectory, outputFinalSubdirectory, BaseOutputFileName, jobSubdirectory, outputFileHandler, "normal", true, true);
            // In automatic mode the listing file is not added by name; the "*" output added
            // further down takes it.
            if (!automaticoutput) // Never match automatic matches because .txt or anything isn't put in automatic
            {
                // The listing is never name-mangled (allowMangling false) and has no final
                // subdirectory.
                AddOutputFile(outputFiles, outputStorages, clientDirectory, null, directoryListingFileName, jobSubdirectory, outputFileHandler, "normal", true, false);
            }

            // Each runtime action adds the outputs its run produces; Abort and failing runs add
            // "cancel" and "failure" tagged copies so DownloadOutputs can pick by final state.
            switch (jobController.RuntimeOption)
            {
                case TestJobAction.Interrupt:
                    // The interrupt marker is added by name only outside automatic mode.
                    if (!automaticoutput)
                    {
                        // When output files are automatic, the additional tag is not used
                        AddOutputFile(outputFiles, outputStorages, clientDirectory, null, MockSolverInterruptCompleteFileExpected, jobSubdirectory, outputFileHandler, "normal", true, false);
                    }
                    break;
                // An aborted job gets "cancel" entries for the output file and listing, since
                // DownloadOutputs uses that tag after an abort.
                case TestJobAction.Abort:
                    // cancel is manual for the MockSolver program.  use automatic just to validate output file 
                    AddOutputFile(outputFiles, outputStorages, clientDirectory, outputFinalSubdirectory, BaseOutputFileName, jobSubdirectory, outputFileHandler, "cancel", false, true);

                    // directory listing is abstract (not files created directly or referenced in commands.xml), leave for automatic tag.
                    AddOutputFile(outputFiles, outputStorages, clientDirectory, null, directoryListingFileName, jobSubdirectory, outputFileHandler, "cancel", false, false);
                    break;
                case TestJobAction.Inquire:
                    // The progress file carries its own "progress" tag, used by the inquire
                    // download in PerformAndValidateIntermediateResultUsingStorage.
                    AddOutputFile(outputFiles, outputStorages, clientDirectory, outputFinalSubdirectory, InquireOutputFileName, jobSubdirectory, outputFileHandler, "progress", false, true);
                    if (!automaticoutput) // Never match automatic matches because .txt or anything isn't put in automatic
                    {
                        AddOutputFile(outputFiles, outputStorages, clientDirectory, null, MockSolverInterruptCompleteFileExpected, jobSubdirectory, outputFileHandler, "normal", true, false);
                    }
                    // progress file explicitly validated later to handle automatic/ manual options
                    break;
                case TestJobAction.None:
                    // Only a run given a non-zero exit code adds "failure" entries: output, exit
                    // code marker and listing.
                    if (jobController.ExitCode != 0)
                    {
                        // Add mocksolved exit code file when producing a failed run,  
                        AddOutputFile(outputFiles,  outputStorages, clientDirectory, outputFinalSubdirectory, BaseOutputFileName, jobSubdirectory, outputFileHandler, "failure", false, true);
                        // directory listing is abstract (not files created directly or referenced in commands.xml), leave for automatic tag.
                        AddOutputFile(outputFiles, outputStorages, clientDirectory, null, MockSolverExitCodeFileExpected, jobSubdirectory, outputFileHandler, "failure", false, false);
                        AddOutputFile(outputFiles, outputStorages, clientDirectory, null, directoryListingFileName, jobSubdirectory, outputFileHandler, "failure", false, false);
                    }

                    break;
                // Any other action value is rejected before commands.xml is written.
                default:
                    throw new ArgumentException("TestRuntimeOption is out of bounds.");
            }

            // more output files...
            if (jobController.NumberOfCores > 1)
            {
                // With glob matching, a single "*.dat" pattern covers every rank file for both
                // normal and cancel outcomes.
                if (outputFileHandler.Filtering == TestJobFileFiltering.GlobMatch)
                {
                    // This should match all the file names
                    outputFiles.Add(new JobFileDefinition("*.dat", "normal"));
                    outputFiles.Add(new JobFileDefinition("*.dat", "cancel"));

                    // Only a normal-tagged download is added for the glob, while the job file list
                    // holds both tags.
                    var downOut = new StorageTransferDefinition(clientDirectory, jobSubdirectory, "normal");
                    downOut.AddFile(new StorageFileDefinition("*.dat"));
                    outputStorages.Add(downOut);
                }

                // Explicit mode lists every rank file by name; automatic mode lists only the
                // cancel copies, since "*" covers normal outputs.
                if (outputFileHandler.Filtering == TestJobFileFiltering.Explicit || outputFileHandler.Filtering == TestJobFileFiltering.Automatic)
                {
                    // explicit or automatic mode relies on mocksolver putting a special expected name for automatic glob matching
                    // This is specific to mocksolver, but that is the only test that uses mpi
                    List<string> outputFileNames = GetBasicMockSolverOutputDataFileNames(jobController.NumberOfCores);
                    if (outputFileHandler.Filtering == TestJobFileFiltering.Explicit)
                    {
                        // For 3 cores this adds six names: three rank pairs, each as actual and
                        // expected file.
                        outputFiles.AddRange(outputFileNames.Select(x => new JobFileDefinition(x, "normal")));
                        var down1 = new StorageTransferDefinition(clientDirectory, jobSubdirectory, "normal");
                        down1.AddFiles(outputFileNames.Select(x => new StorageFileDefinition(x)));
                        outputStorages.Add(down1);
                    }

                    outputFiles.AddRange(outputFileNames.Select(x => new JobFileDefinition(x, "cancel")));
                    var down2 = new StorageTransferDefinition(clientDirectory, jobSubdirectory, "cancel");
                    down2.AddFiles(outputFileNames.Select(x => new StorageFileDefinition(x)));
                    outputStorages.Add(down2);
                }
            }

            // add file transfer extra files
            CreateFilesForInputFileTransferTesting(inputFiles, inputStorages, clientDirectory, BaseInputFileTransferTestingName, jobSubdirectory, jobController);

            // add extra FileTransfer output files
            if (!automaticoutput) // make sure not just glob output
            {
                // Reads how many medium and large outputs the output handler asks for; small alone
                // never adds outputs.
                GetAdditionalFileSizeNumbers(outputFileHandler, out var small, out var medium, out var large);

                // never create the small files for just small.  We check for a constant number of output files.
                if (medium > 0 || large > 0)
                {
                    int count = 0;
                    // Adds max(medium, or large when medium is 0, cores) large outputs: medium 2
                    // on 4 cores gives _0 to _3, matching the per-core check in
                    // ValidateFinalResult.
                    while (count < Math.Max(medium > 0 ? medium : large, jobController.NumberOfCores))
                    {
                        AddOutputFile(outputFiles, outputStorages, clientDirectory, null, BaseOutputLargeFileName + SystemMessage.Format(OutputLargeFileAppendedFormat, count), 
                                        jobSubdirectory, outputFileHandler, "normal", false, false);

                        count++;
                    }
                }
            }

            // Null and empty search patterns are not valid
            foreach (JobFileDefinition fileDef in inputFiles)
            {
                // Every input definition needs a real search pattern; a null entry or blank
                // pattern fails the setup here.
                if (fileDef == null || string.IsNullOrWhiteSpace(fileDef.SearchPattern))
                {
                    throw new InvalidOperationException("empty JobFileFDefinition in inputFiles");
                }
            }

            foreach (JobFileDefinition fileDef in outputFiles)
            {
                if (fileDef == null || string.IsNullOrWhiteSpace(fileDef.SearchPattern))
                {
                    throw new InvalidOperationException("empty JobFileFDefinition in outputFiles");
                }
            }

            // Automatic inputs add a catch-all "*" and upload the whole client directory to the
            // job subdirectory.
            if (automaticInput)
            {
                inputFiles.Add(new JobFileDefinition("*"));
                var upos = new StorageTransferDefinition(clientDirectory, jobSubdirectory, "normal");
                upos.AddFile(new StorageFileDefinition("*"));
                inputStorages.Add(upos);
            }

            // Automatic outputs add a catch-all "*" normal download from the job subdirectory into
            // the client directory.
            if (automaticoutput)
            {
                outputFiles.Add(new JobFileDefinition("*"));
                var downos = new StorageTransferDefinition(clientDirectory, jobSubdirectory, "normal");
                downos.AddFile(new StorageFileDefinition("*"));
                outputStorages.Add(downos);
            }

            // Note: This should always be added, it just doesn't get created locally for portions of the test that are using local scratch.
            // RSM uses these to find controller information for load balancing purposes.
            // Note: this is slightly different for LSF, where a directory is created instead of a local file.
            outputFiles.Add(new JobFileDefinition("hostfile", "exclude"));
            // Every download definition excludes hostfile, matching the "exclude" job file entry
            // above.
            foreach (StorageTransferDefinition outPut in outputStorages)
            {
                outPut.AddExclusion(new StorageFileDefinition("hostfile"));
            }

            // testBench requirements need exclusion of jobId file for no-transfer inputs
            if (TestbenchRunSet)
            {
                // Under a testbench run the job's .jobid file is excluded from inputs in both the
                // job definition and every upload.
                inputFiles.Add(new JobFileDefinition(jobController.TestJobName + ".jobid", "exclude"));
                foreach (StorageTransferDefinition inPut in inputStorages)
                {
                    inPut.AddExclusion(new StorageFileDefinition(jobController.TestJobName + ".jobid"));
                }
            }

            // ------------------
            // Job File Handling
            // ------------------
            JobFileHandlingDefinition jobFileHandling = new JobFileHandlingDefinition(jobSubdirectory, inputFiles.AsReadOnly(), outputFiles.AsReadOnly());

            // Written last, after all file names are settled; the caller reads and deletes it
            // straight after this returns.
            WriteCommandsXmlFileMockSolver(clientDirectory, jobSubdirectory, inputFinalSubdirectory, outputFinalSubdirectory, directoryListingFileName, jobController, "Test Job", inputFileHandler, outputFileHandler);
            
            // The same upload and download lists are shared with the job definition's file
            // handling.
            return new Tuple<JobFileHandlingDefinition, List<StorageTransferDefinition>, List<StorageTransferDefinition>>(jobFileHandling, inputStorages, outputStorages);
        }

        /// <summary>
        /// Adds one output file definition with its tag and attaches its pattern to the download
        /// definition for the same client directory, storage location and tag, creating that
        /// definition if none matches yet. Nothing is added when the handler yields no definition.
        /// </summary>
        private static void AddOutputFile(List<JobFileDefinition> outputFiles, List<StorageTransferDefinition> outputDefinitions, string clientDirectory, string finalOutputSubdirectory,
                                    string baseOutputFileName, string jobSubdirectory, TestFileHandler outputFileHandler, string tag, bool allowAutoNull, bool allowMangling)
        {
            // Mangled names go through MockSolverTestingClient's helper; the others use the
            // handler's glob directly and are wrapped even if that glob is blank.
            JobFileDefinition fileDef = allowMangling ? MockSolverTestingClient.MangleNameIntoFileDefinition(finalOutputSubdirectory, baseOutputFileName, outputFileHandler, tag, allowAutoNull) :
                                                            new JobFileDefinition(outputFileHandler.GetGlobFromName(finalOutputSubdirectory, baseOutputFileName, allowAutoNull), tag);

            // A null definition means the handler chose to skip this file, so no download pattern
            // is added either.
            if (fileDef != null)
            {
                outputFiles.Add(fileDef);

                StorageTransferDefinition def = null;
                // The first definition matching directory, location and tag is reused, so each tag
                // keeps a single download per location.
                foreach (var odef in outputDefinitions)
                {
                    if (odef.LocalDirectory == clientDirectory && odef.StorageLocation == jobSubdirectory && odef.Tag == tag)
                    {
                        def = odef;
                        break;
                    }
                }

                if (def == null)
                {
                    def = new StorageTransferDefinition(clientDirectory, jobSubdirectory, tag);
                    outputDefinitions.Add(def);
                }

                // The download pattern is the same search pattern as the job file definition.
                def.AddFile(new StorageFileDefinition(fileDef.SearchPattern));
            }
        }

        /// <summary>
        /// Reads the handler's size counts: small counts only above 1, medium and large above 0,
        /// otherwise each stays 0. For example {Small:1, Medium:2} yields small 0, medium 2, large
        /// 0. An unknown size throws.
        /// </summary>
        public static void GetAdditionalFileSizeNumbers(TestFileHandler fileHandler, out int small, out int medium, out int large)
        {
            small = medium = large = 0;
            foreach (KeyValuePair<TestJobFileSize, int> pair in fileHandler.FileDictionary)
            {
                switch (pair.Key)
                {
                    case TestJobFileSize.Small:
                        if (pair.Value > 1)
                        {
                            small = pair.Value;
                        }
                        break;
                    case TestJobFileSize.Medium:
                        if (pair.Value > 0)
                        {
                            medium = pair.Value;
                        }
                        break;
                    case TestJobFileSize.Large:
                        if (pair.Value > 0)
                        {
                            large = pair.Value;
                        }
                        break;
                    default:
                        throw new ArgumentException("fileHandler has an invalid TestJobFileSize defined");
                }
            }
        }

        /// <summary>
        /// Lists the rank-pair file names for every pair rank &lt; nextrank, each followed by its
        /// expected twin. For 3 cores the pairs are 0-1, 0-2 and 1-2, giving six names; one core
        /// gives none.
        /// </summary>
        private static List<string> GetBasicMockSolverOutputDataFileNames(int coreCount)
        {
            List<string> fileNames = new List<string>();
            for (int rank = 0; rank < coreCount; rank++)
            {
                for (int nextrank = rank + 1; nextrank < coreCount; nextrank++)
                {
                    string outputFileName = SystemMessage.Format(MockSolverOutputFileFormat, rank, nextrank, coreCount);
                    string expectedOutputFileName = SystemMessage.Format(MockSolverOutputFileFormatExpected, rank, nextrank, coreCount);

                    // Actual-then-expected order matters: CheckForDistributedMpiFiles steps by two
                    // and reads index i+1 as the expected file.
                    fileNames.Add(outputFileName);
                    fileNames.Add(expectedOutputFileName);
                }
            }

            return fileNames;
        }

        /// <summary>
        /// Writes testing.in at the top level and, with UseSubdirectory, four more inputs across
        /// three subdirectories, all with the same host/port text. Returns their job file
        /// definitions and upload definitions.
        /// </summary>
        private static Tuple<List<JobFileDefinition>, List<StorageTransferDefinition>> CreateInputTestFilesAndFolders(string clientDirectory, string jobSubdirectory,
                                                        int numCores, TestFileHandler inputFileHandler, bool preview)
        {
            List<JobFileDefinition> inputFiles = new List<JobFileDefinition>();
            var inputStorages = new List<StorageTransferDefinition>();

            // Create input.dat file into input directory; pass it appropriate number of cores
            string fileText = string.Empty;
            // One line per core, "i i+1": for 2 cores the text is "0 1\n1 2\n".
            for (int i = 0; i < numCores; i++)
            {
                // int? for the mocksolver the first one is hostid and second is port number.  Starting HostId at zero because that is how LSF requires it for minimal completion.
                fileText += i.ToString(CultureInfo.InvariantCulture) + " " + (i + 1).ToString(CultureInfo.InvariantCulture) + "\n";
            }

            // testing.in is given an empty job subdirectory, so it lands at the storage root even
            // when the job runs in a subdirectory; that is why the -inp argument then uses a
            // parent-relative path.
            CreateInputTestFileInDirectory(inputFiles, inputStorages, clientDirectory, string.Empty, BaseInputFileName1, fileText, string.Empty, inputFileHandler, "normal", true, preview);

            // Subdirectory inputs are only created when the input handler asks for them.
            if (inputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                string subDir1 = MockSolverTestingClient.CreateDirectoryInDirectory(clientDirectory, BaseInputSubdirName1, inputFileHandler, preview);
                string subDir2 = MockSolverTestingClient.CreateDirectoryInDirectory(clientDirectory, BaseInputSubdirName2, inputFileHandler, preview);
                // The nested directory's returned name is joined onto subDir2 so subDir3 stays
                // relative to the client directory like the other two.
                string subDir3 = Path.Combine(subDir2, MockSolverTestingClient.CreateDirectoryInDirectory(Path.Combine(clientDirectory, subDir2), BaseInputSubdirName3, inputFileHandler, preview));

                // These go under the job subdirectory with their client subdirectory appended,
                // mirroring the local layout.
                CreateInputTestFileInDirectory(inputFiles, inputStorages, clientDirectory, subDir1, BaseInputFileName2, fileText, jobSubdirectory, inputFileHandler, "normal", true, preview);
                CreateInputTestFileInDirectory(inputFiles, inputStorages, clientDirectory, subDir2, BaseInputFileName3, fileText, jobSubdirectory, inputFileHandler, "normal", true, preview);
                CreateInputTestFileInDirectory(inputFiles, inputStorages, clientDirectory, subDir3, BaseInputFileName4, fileText, jobSubdirectory, inputFileHandler, "normal", true, preview);
                CreateInputTestFileInDirectory(inputFiles, inputStorages, clientDirectory, subDir3, BaseInputFileName5, fileText, jobSubdirectory, inputFileHandler, "normal", true, preview);
            }

            return new Tuple<List<JobFileDefinition>, List<StorageTransferDefinition>>(inputFiles, inputStorages);
        }

        // Add arguments for cores and file path.
        private static void WriteCommandsXmlFileMockSolver(string clientDirectory, string jobSubdirectory, string inputSubdirectory, string outputSubdirectory,
                                                        string directoryListingFileName, TestJobController controller, string jobName, TestFileHandler inputFileHandler, TestFileHandler outputFileHandler)
        {
            // Values listed under "winx64" apply to Windows runs and those under "linx64" to Linux
            // runs; entries without a list apply to both.
            List<string> winOS = new List<string> { "winx64" }; // os 0
            List<string> linOS = new List<string> { "linx64" }; // os 1

            // The solver path is built from the install-root environment variable with each
            // platform's variable syntax.
            List<Application> applications = new List<Application>
            {
                new Application("%" + ApplicationConfiguration.AwpRootEnvironmentVariableName + "%\\RSM\\bin\\AnsMockSolver.exe", winOS),
                new Application("$" + ApplicationConfiguration.AwpRootEnvironmentVariableName + "/RSM/Config/tools/linux/mocksolver", linOS)
            };

            // Create command line arguments
            List<Argument> arguments = new List<Argument>();
            // The staging directory is passed as an environment variable the job environment
            // expands.
            arguments.Add(new Argument("-sharedDir"));
            arguments.Add(new Argument("\"%RSM_SHARE_STAGING_DIRECTORY%\"", winOS));
            arguments.Add(new Argument("\"$RSM_SHARE_STAGING_DIRECTORY\"", linOS));

            // A local scratch directory on the cluster adds the scratch directory arguments.
            if (controller.LocalScratchOption)
            {
                arguments.Add(new Argument("-scratchDir"));
                arguments.Add(new Argument("\"%RSM_LOCAL_SCRATCH_DIRECTORY%\"", winOS));
                arguments.Add(new Argument("\"$RSM_LOCAL_SCRATCH_DIRECTORY\"", linOS));
            }

            // Hack in the fact that Inputs output files and work and path directory are the same for the first version.

            string argument = string.IsNullOrEmpty(jobSubdirectory) ? "-inp \"{0}\"" : "-inp \"..\\{0}\"";

            // testing.in is at the storage root, so a job running in a subdirectory refers to it
            // one level up.
            arguments.Add(new Argument(string.Format(CultureInfo.InvariantCulture, argument,
                                                        inputFileHandler.MangleBaseNameWithOptions(BaseInputFileName1, null))));

            arguments.Add(new Argument("-outputFileName"));
            // The output name is mangled with the output subdirectory so it matches what the
            // download definitions expect.
            arguments.Add(new Argument("\"" + outputFileHandler.MangleBaseNameWithOptions(BaseOutputFileName, outputSubdirectory) + "\""));

            arguments.Add(new Argument("-directoryListingFileName"));
            // Each job gets its own listing name, which keeps the two jobs of a parallel test
            // apart.
            arguments.Add(new Argument("\"" + directoryListingFileName + "\""));

            // Positive sleep times are passed to the solver; zero or less adds nothing.
            if (controller.SolverSleepTime > 0)
            {
                arguments.Add(new Argument("-sleep " + controller.SolverSleepTime.ToString()));
            }

            // other runtime type arguments
            if (controller.RuntimeOption == TestJobAction.Inquire)
            {
                // Inquire turns on progress output and names the progress file under the output
                // subdirectory.
                arguments.Add(new Argument("-progress 1"));
                arguments.Add(new Argument("-progressFileName"));
                arguments.Add(new Argument("\"" + outputFileHandler.MangleBaseNameWithOptions(InquireOutputFileName, outputSubdirectory) + "\""));
            }

            // Both actions tell the solver which input file to watch for; the name matches what
            // CreateInterruptFileAndUpload uploads.
            if (controller.RuntimeOption == TestJobAction.Interrupt || controller.RuntimeOption == TestJobAction.Inquire)
            {
                arguments.Add(new Argument("-interruptFileName"));
                arguments.Add(new Argument("\"" + inputFileHandler.MangleBaseNameWithOptions(InterruptInputFileName, inputSubdirectory) + "\""));
            }

            // Mock Solver "Failure" Return Value
            if (controller.ExitCode != 0)
            {
                // A non-zero exit code is passed so the run finishes as failed.
                arguments.Add(new Argument("-exitCode"));
                arguments.Add(new Argument(controller.ExitCode.ToString(CultureInfo.InvariantCulture)));
            }

            // Each positive medium or large entry adds a -largeFile request with its size; small
            // needs no argument, and any other size throws.
            foreach (KeyValuePair<TestJobFileSize, int> pair in controller.OutputFileHandler.FileDictionary)
            {
                switch (pair.Key)
                {
                    case TestJobFileSize.Medium:
                        if (pair.Value > 0)
                        {
                            arguments.Add(new Argument("-largeFileName"));
                            arguments.Add(new Argument(BaseOutputLargeFileName));
                            arguments.Add(new Argument("-largeFile"));
                            arguments.Add(new Argument(MediumFileSizeMb.ToString(CultureInfo.InvariantCulture)));
                        }
                        break;
                    case TestJobFileSize.Large:
                        if (pair.Value > 0)
                        {
                            arguments.Add(new Argument("-largeFileName"));
                            arguments.Add(new Argument(BaseOutputLargeFileName));
                            arguments.Add(new Argument("-largeFile"));
                            arguments.Add(new Argument(LargeFileSizeMb.ToString(CultureInfo.InvariantCulture)));
                        }
                        break;
                    case TestJobFileSize.Small:
                        break;
                    default:
                        throw new ArgumentException("TesJobFileSize is out of expected range");
                }
            }

            // MTC argument
            arguments.Add(new Argument("-mpi"));
            // RSM_TESTING_MPI, when set and non-empty, chooses the MPI option; otherwise "Auto" is
            // passed.
            string mtcAgentEnvVar = System.Environment.GetEnvironmentVariable("RSM_TESTING_MPI");
            if (!string.IsNullOrEmpty(mtcAgentEnvVar))
            {
                arguments.Add(new Argument(mtcAgentEnvVar));
            }
            else
            {
                arguments.Add(new Argument("Auto"));
            }

            // Mock Solver requirement.
            if (controller.NumberOfCores > 1)
            {
                // Multi-core runs get the machine list through each platform's environment
                // variable.
                arguments.Add(new Argument("-machines"));
                arguments.Add(new Argument("%RSM_MACHINES%", winOS));
                arguments.Add(new Argument("$RSM_MACHINES", linOS));
            }

            // A controller-supplied application replaces both the solver and every argument built
            // above.
            if (controller.Application != null)
            {
                applications = new List<Application> { controller.Application };
                arguments = controller.Arguments;
            }

            // Environment variables
            List<EnvironmentVariable> environmentVariables = new List<EnvironmentVariable>();

            // No environment variables are added; the run is synchronous with no output
            // redirection.
            CommandsXmlFile newCommands = new CommandsXmlFile(jobName, SynchronousExecution.Synchronous,
                                                                controller.NumberOfCores, Redirect.NoRedirect, applications, arguments, environmentVariables);

            // Save the commands.xml into the directory
            newCommands.SaveToDirectory(clientDirectory, CommandsXmlFileName);
        }

        /// <summary>
        /// Writes a commands.xml that only lists the working directory recursively into the listing
        /// file, dir on Windows and ls on Linux, using the controller's core count.
        /// </summary>
        private static void WriteCommandsXmlFileSimple(string clientDirectory, string jobSubdirectory, string inputSubdirectory, string outputSubdirectory,
                                                        string directoryListingFileName, TestJobController controller, string jobName, TestFileHandler inputFileHandler, TestFileHandler outputFileHandler)
        {
            List<string> winOS = new List<string> { "winx64" }; // os 0

            List<string> linOS = new List<string> { "linx64" }; // os 1

            List<Application> applications = new List<Application>
            {
                new Application("cmd.exe", winOS),
                new Application("ls", linOS)
            };

            // Create command line arguments
            List<Argument> arguments = new List<Argument>();                
            arguments.Add(new Argument("/c dir /S /B", winOS));
            arguments.Add(new Argument("-Rx1", linOS));
            // The redirect sign is its own argument, followed by the listing file name.
            arguments.Add(new Argument(">"));
            arguments.Add(new Argument(directoryListingFileName));

            // Environment variables
            List<EnvironmentVariable> environmentVariables = new List<EnvironmentVariable>();

            CommandsXmlFile newCommands = new CommandsXmlFile(jobName, SynchronousExecution.Synchronous,
                                                                controller.NumberOfCores, Redirect.NoRedirect, applications, arguments, environmentVariables);

            // Save the commands.xml into the directory
            newCommands.SaveToDirectory(clientDirectory, CommandsXmlFileName);
        }

        /// <summary>
        /// Reads the queue's cluster configuration and sets the controller's scratch,
        /// shared-directory and no-copy flags. The flags are only ever set to true here.
        /// </summary>
        private void SetNoFileTransferOptionInJobController(string queue, TestJobController jobController)
        {
            // With no context the configuration is read without a user or host; otherwise for the
            // context's user and host.
            ClusterConfiguration cc = _context == null ? ConfigurationManagerFactory.CreateForClusters().GetClusterConfigFromQueueName(queue) :
                                                        ConfigurationManagerFactory.CreateForClusters(_context.UserIdentifier, _context.ServiceHost).GetClusterConfigFromQueueName(queue);

            // Set the local cluster behavior
            if (!string.IsNullOrWhiteSpace(cc.LocalScratchDirectory))
            {
                // Any non-blank local scratch directory counts as local scratch.
                jobController.LocalScratchOption = true;
            }

            if (cc.FileTransferOption == FileTransferOption.No)
            {
                // A cluster configured without file transfer shares its directory with the client.
                jobController.SharedClientClusterDirectory = true;
            }

            if (jobController.SharedClientClusterDirectory && !jobController.LocalScratchOption)
            {
                // No copying happens only when the directory is shared and there is no local
                // scratch; local scratch still means files move.
                jobController.NoFileCopyOption = true;
            }
        }

        /// <summary>
        /// Returns the mangled first input subdirectory name, or null when the input handler does
        /// not use subdirectories.
        /// </summary>
        private static string DetermineFinalInputSubdirectory(TestFileHandler inputFileHandler)
        {
            string finalSubdirectory = null;
            if (inputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                finalSubdirectory = inputFileHandler.MangleBaseNameWithOptions(BaseInputSubdirName1, null);
            }

            return finalSubdirectory;
        }

        /// <summary>
        /// Returns the mangled output subdirectory name, or null when the output handler does not
        /// use subdirectories.
        /// </summary>
        private static string DetermineFinalOutputSubdirectory(TestFileHandler outputFileHandler)
        {
            string finalSubdirectory = null;
            if (outputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                finalSubdirectory = outputFileHandler.MangleBaseNameWithOptions(BaseOutputSubdirectory, null);
            }

            return finalSubdirectory;
        }

        /// <summary>
        /// Creates the numbered size-class input files in the client directory and, when any exist,
        /// adds them as one normal upload to the job subdirectory.
        /// </summary>
        private static void CreateFilesForInputFileTransferTesting(List<JobFileDefinition> inputFiles, List<StorageTransferDefinition> inputDefinitions,
                                                                    string clientDirectory, string baseInputFileTransferTestingName, string jobSubdirectory, TestJobController jobController)
        {
            List<JobFileDefinition> additionalFiles = CreateFilesForInputFileTransferTesting(clientDirectory, baseInputFileTransferTestingName, "normal", jobController);
            // With no extra files neither list is touched.
            if (!additionalFiles.Any())
            {
                // nothing to do 
                return;
            }

            inputFiles.AddRange(additionalFiles);
            StorageTransferDefinition up = new StorageTransferDefinition(clientDirectory, jobSubdirectory, "normal");
            foreach (var file in additionalFiles)
            {
                up.AddFile(new StorageFileDefinition(file.SearchPattern));
            }

            inputDefinitions.Add(up);
        }

        /// <summary>
        /// Creates size-class input files named base+1 to base+n for each class with a positive
        /// count, with sizes 100 KB, 5 MB or 100 MB. Returns definitions for the ones the handler
        /// gives a glob for.
        /// </summary>
        private static List<JobFileDefinition> CreateFilesForInputFileTransferTesting(string baseDirectory, string baseFileName, string tag, TestJobController controller)
        {
            List<JobFileDefinition> allCreated = new List<JobFileDefinition>();
            GetAdditionalFileSizeNumbers(controller.InputFileHandler, out var small, out var medium, out var large);

            // Small files only exist when more than one is asked for, since
            // GetAdditionalFileSizeNumbers reports a single small file as 0.
            if (small > 0)
            {
                for (int i = 1; i <= small; i++)
                {
                    allCreated.Add(CreateBasicInputFileWithoutManglingAndWithGlobbing(baseDirectory, baseFileName + i, controller.InputFileHandler,
                                                                                    SmallFileSizeKb * 1024, tag, controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.IsBinary)));
                }
            }

            // Every size class numbers its files from 1 with the same base name, so small and
            // medium files with the same index share a name.
            if (medium > 0)
            {
                for (int i = 1; i <= medium; i++)
                {
                    allCreated.Add(CreateBasicInputFileWithoutManglingAndWithGlobbing(baseDirectory, baseFileName + i, controller.InputFileHandler,
                                                                                    MediumFileSizeMb * 1024 * 1024, tag, controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.IsBinary)));
                }
            }

            if (large > 0)
            {
                for (int i = 1; i <= large; i++)
                {
                    allCreated.Add(CreateBasicInputFileWithoutManglingAndWithGlobbing(baseDirectory, baseFileName + i, controller.InputFileHandler,
                                                                                        LargeFileSizeMb * 1024 * 1024, tag, controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.IsBinary)));
                }
            }

            // Entries whose glob came back blank are dropped, leaving them created on disk but not
            // listed for upload.
            return allCreated.Where(x => x != null && !string.IsNullOrWhiteSpace(x.SearchPattern)).ToList();
        }

        /// <summary>
        /// Writes the file at its plain name (no mangling) with the given size, text or binary,
        /// then asks the handler for a glob; returns null when the glob is blank.
        /// </summary>
        private static JobFileDefinition CreateBasicInputFileWithoutManglingAndWithGlobbing(string baseDirectory, string fileName, TestFileHandler fileHandler,
                                                                                                long size, string tag, bool isBinary)
        {
            FileUtilities.CreateTestFile(Path.Combine(baseDirectory, fileName), "JustSomeJunkDataHere", size, isBinary);
            string glob = fileHandler.GetGlobFromName("", fileName, true);

            if (string.IsNullOrWhiteSpace(glob))
            {
                return null;
            }

            return new JobFileDefinition(glob, tag);
        }

        /// <summary>
        /// Creates one input file and records it twice: as a job file definition and as a file of
        /// the upload definition for its local directory, storage location and tag. Nothing is
        /// recorded when the handler yields no pattern.
        /// </summary>
        private static void CreateInputTestFileInDirectory(ICollection<JobFileDefinition> filesToUpload, ICollection<StorageTransferDefinition> inputDefinitions,
                                                            string clientDirectory, string clientSubdirectory, string baseInputFileName, string fileText,
                                                            string jobSubdirectory, TestFileHandler inputFileHandler, string tag, bool allowAutoNull, bool preview)
        {
            // With no client directory the subdirectory itself is the local path and the job
            // subdirectory alone is the storage location; otherwise both mirror the client
            // subdirectory under their roots.
            string localPath = string.IsNullOrWhiteSpace(clientDirectory) ? clientSubdirectory : PathHelper.Combine(clientDirectory, clientSubdirectory);
            string storageLocation = string.IsNullOrWhiteSpace(clientDirectory) ? jobSubdirectory : PathHelper.Combine(true, jobSubdirectory, clientSubdirectory);

            // Find the storage definition.
            StorageTransferDefinition def = null;
            // No break, so if several definitions match, the last one wins.
            foreach (var odef in inputDefinitions)
            {
                if (odef.LocalDirectory == localPath && odef.StorageLocation == storageLocation && odef.Tag == tag)
                {
                    def = odef;
                }
            }

            // The file is written even when no definition comes back; only the bookkeeping is
            // skipped.
            var toBeAdded = CreateInputTestFileInDirectory(clientDirectory, clientSubdirectory, baseInputFileName, fileText, inputFileHandler, tag, allowAutoNull, preview);
            if (toBeAdded != null && !string.IsNullOrWhiteSpace(toBeAdded.SearchPattern))
            {
                filesToUpload.Add(toBeAdded);
                if (def == null)
                {
                    // A new upload definition takes the tag of the definition just built.
                    def = new StorageTransferDefinition(localPath, storageLocation, toBeAdded.Tag);
                    inputDefinitions.Add(def);
                }

                // always just add the filename, the directory will take care of the path
                def.AddFile(new StorageFileDefinition(Path.GetFileName(toBeAdded.SearchPattern)));
            }
        }

        /// <summary>
        /// Checks the paths, writes a one-line test file under the mangled name unless previewing
        /// and returns a definition for the handler's glob, or null when the glob is blank.
        /// </summary>
        private static JobFileDefinition CreateInputTestFileInDirectory(string baseDirectory, string subDirectory, string baseFileName, string content, TestFileHandler fileHandler,
                                                                        string fileTag, bool allowAutoNull, bool preview)
        {
            // A blank base directory needs a rooted subdirectory, and a given base directory must
            // itself be rooted.
            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                if (!Path.IsPathRooted(subDirectory))
                {
                    throw new InvalidOperationException("Cannot leave baseDirectory blank with Un-rooted Subdirectory.");
                }
            }
            else if (!Path.IsPathRooted(baseDirectory))
            {
                throw new InvalidOperationException("If baseDirectory is defined, it must be rooted.");
            }

            // Mangling happens before the path is built so the file on disk carries the same name
            // the glob is made from.
            string mangledName = fileHandler.MangleBaseNameWithOptions(baseFileName, null);

            // Create the file in the given directory.
            string fullPath = string.IsNullOrWhiteSpace(baseDirectory) ? PathHelper.Combine(subDirectory, mangledName) : PathHelper.Combine(baseDirectory, subDirectory, mangledName);

            if (!preview)
            {
                // Preview skips writing but still returns the definition, so previews show the
                // same file lists.
                FileUtilities.CreateTestFile(fullPath, content, 1);
            }

            // The glob includes the subdirectory so the definition matches the file at its place
            // in the tree.
            string pattern = fileHandler.GetGlobFromName(subDirectory, mangledName, allowAutoNull);

            if(string.IsNullOrWhiteSpace(pattern))
            {
                return null;
            }

            return new JobFileDefinition(pattern, fileTag);
        }

        /// <summary>
        /// Runs the controller's action on a running job and reports whether it worked. Inquire
        /// fetches the progress file, checks it locally and then stops the job with the interrupt
        /// file; Interrupt only uploads that file; Abort cancels through the interaction client.
        /// </summary>
        private bool PerformAndValidateIntermediateResultUsingStorage(string clientDirectory, FullJobDefinition fullJobDefinition, IInteractionClient interactionClient,
                                                                        TestJobController controller)
        {
            if (controller == null)
            {
                throw new ArgumentNullException("controller");
            }

            // None and unknown actions throw; callers only pass jobs that have an action.
            switch (controller.RuntimeOption)
            {
                case TestJobAction.None:
                    throw new InvalidOperationException("Jobs with no Action defined should never get the PerformSpecialOperation Call");
                case TestJobAction.Inquire:
                    {
                        // Need to test Inquire operation
                        string outputSubdir = DetermineFinalOutputSubdirectory(controller.OutputFileHandler);
                        // Relative path of the progress file under the output subdirectory, used
                        // for the explicit download and the glob.
                        string localProgressPath = controller.OutputFileHandler.MangleBaseNameWithOptions(InquireOutputFileName, outputSubdir);

                        bool hasInquired = false;

                        ITransferStorageResult downloadResult;
                        // How the progress file is named depends on the output filtering mode: by
                        // tag in automatic mode, by glob, or by exact path.
                        switch (controller.OutputFileHandler.Filtering)
                        {
                            case TestJobFileFiltering.Automatic:
                                {
                                    // Automatic download uses the JobFileDefinition persisted in the Storage Id to determine what is pulled in the interaction operation.
                                    // We can research the  job file definitions and find the appropriate fileset and call with a list
                                    WriteMessage("Validation", false, 1, true, "Calling inquire by tag for: {0}", "progress");
                                    // Collects the job's own non-exclusion "progress" definitions,
                                    // passing automatic as false so none are dropped.
                                    ReadOnlyCollection<string> inquireFiles = GetFilesList(fullJobDefinition.FileHandling.OutputFiles, false, "progress", false);
                                    downloadResult = DoInquireDownload(fullJobDefinition.PersistedStorageId, clientDirectory, inquireFiles, "progress");
                                    break;
                                }
                            case TestJobFileFiltering.GlobMatch:
                                {
                                    // Glob mode asks the handler for a pattern and may not get a
                                    // blank one back.
                                    string progressGlob = controller.OutputFileHandler.GetGlobFromName(outputSubdir, localProgressPath, allowAutoBlank: false);
                                    WriteMessage("Validation", false, 1, true, "Calling inquire by name for: {0}", progressGlob);
                                    downloadResult = DoInquireDownload(fullJobDefinition.PersistedStorageId, clientDirectory, new[] { progressGlob }, "progress");
                                    break;
                                }
                            case TestJobFileFiltering.Explicit:
                                {
                                    // Just make sure the local path matches this pattern anyway
                                    WriteMessage("Validation", false, 1, true, "Calling inquire by name for: {0}", localProgressPath);
                                    downloadResult = DoInquireDownload(fullJobDefinition.PersistedStorageId, clientDirectory, new[] { localProgressPath }, "progress");
                                    break;
                                }
                            default:
                                throw new ArgumentException("Invalid output file handler Filtering option.");
                        }

                        // The inquire counts as done only if the transfer succeeded and the
                        // progress file now exists locally.
                        if (downloadResult.Successful && CheckForOutputFile(clientDirectory, BaseOutputSubdirectory, InquireOutputFileName, new List<string>(), controller))
                        {
                            // Marks the call as a success
                            hasInquired = true;

                            // Remove the inquired file as to not have to worry about clean up
                            string dummyFileFullPath = MockSolverTestingClient.GetFullPathOfFileWithSubdirAndMangling(clientDirectory, BaseOutputSubdirectory, InquireOutputFileName, controller.OutputFileHandler);

                            // only mock-solver removes the file, fail validation if the client side can't find it which may indicate that it may have overridden something on shared dirs
                            if (!controller.NoFileCopyOption)
                            {
                                WriteMessage("Validation", false, 1, true, "Removing inquired file: {0}", dummyFileFullPath);
                                TryDeleteFile(dummyFileFullPath, controller);
                            }
                        }

                        // Interrupt the solver job
                        WriteMessage("Validation", false, 1, true, "Stopping inquire job by uploading interrupt file");
                        // The job is interrupted even after a failed inquire, so it ends either
                        // way; a failed upload returns false first.
                        if (!CreateInterruptFileAndUpload(fullJobDefinition.PersistedStorageId, clientDirectory, controller))
                        {
                            return false;
                        }

                        // A failed inquire fails the action only after the interrupt file has been
                        // sent.
                        if (!hasInquired)
                        {
                            return false;
                        }
                    }

                    break;
                case TestJobAction.Interrupt:
                    // Needs to wait for the file to be generated.
                    WriteMessage("Validation", false, 1, true, "Uploading Interrupt file");
                    if (!CreateInterruptFileAndUpload(fullJobDefinition.PersistedStorageId, clientDirectory, controller))
                    {
                        return false;
                    }

                    break;
                case TestJobAction.Abort:
                    // The abort does not use a storage container.
                    WriteMessage("Validation", false, 1, true, "Calling Abort");
                    IJobStatus finalStatus;
                    // The final status from the abort is not used; only success of the abort call
                    // is checked.
                    if (!interactionClient.TryAbortAndWaitForCompletion(out finalStatus))
                    {
                        return false;
                    }

                    break;
                default:
                    throw new InvalidOperationException("Invalid Job runtime timing option");
            }

            return true;
        }

        /// <summary>
        /// Downloads the named files into the client directory with no exclusions and returns the
        /// transfer result without checking it. The last argument is passed as false.
        /// </summary>
        private ITransferStorageResult DoInquireDownload(string storageId, string clientDirectory, IEnumerable<string> inquireFiles, string progressFilesTag)
        {
            IStorageClient client = StorageClientFactory.Create(_context).CreateStorageClient();
            using (ITransferStorageAsyncResult transferResult = client.DownloadAsync(storageId, clientDirectory, inquireFiles, null,
                                                                                "MockSolverTestingClient " + progressFilesTag, false))
            {
                return transferResult.WaitForCompletion();
            }
        }

        /// <summary>
        /// Collects search patterns for one tag, either exclusions or not. For automatic "normal"
        /// non-exclusion requests it starts with "*" and keeps only rooted patterns; in every other
        /// case it keeps all matching patterns. Example: automatic false, tag "progress" returns
        /// every non-exclusion progress pattern.
        /// </summary>
        internal static ReadOnlyCollection<string> GetFilesList(IEnumerable<JobFileDefinition> fileDefinitions, bool automatic, string tag, bool exclusion)
        {
            bool nullAllowed = automatic && tag == "normal";
            List<string> files = new List<string>();
            if (nullAllowed && !exclusion)
            {
                files.Add("*");
            }

            foreach (var def in fileDefinitions)
            {
                if (tag.Equals(def.Tag) && def.IsExclusion == exclusion)
                {
                    if (!nullAllowed || Path.IsPathRooted(def.SearchPattern))
                    {
                        // put a glob hack in for files that follow the expected naming convention for automatic glob matching
                        files.Add(def.SearchPattern);
                    }
                }
            }

            return files.AsReadOnly();
        }

        /// <summary>
        /// Writes the interrupt file locally and uploads it by its mangled relative name; logs and
        /// returns false on a failed upload, true otherwise.
        /// </summary>
        private bool CreateInterruptFileAndUpload(string storageId, string clientDirectory, TestJobController controller)
        {
            if (controller == null)
            {
                throw new ArgumentNullException("controller");
            }

            // The returned path is only used in log lines; the upload names the file by its
            // relative path.
            string fileFullpath = CreateInterruptFile(clientDirectory, controller);

            // Set the TransferDefinition
            IStorageClient storageClient = StorageClientFactory.Create(_context).CreateStorageClient();

            // The relative name must match the -interruptFileName argument the solver was given.
            List<string> uploadInterruptFile = new List<string> { controller.InputFileHandler.MangleBaseNameWithOptions(InterruptInputFileName, DetermineFinalInputSubdirectory(controller.InputFileHandler)) };
            // The true argument is passed through to the upload call as given.
            using (ITransferStorageAsyncResult interruptTransferResult = storageClient.UploadAsync(storageId, clientDirectory, uploadInterruptFile, null, "MockSolverTestingClient Interrupt",
                                                                                                    true))
            {
                if (!interruptTransferResult.WaitForCompletion().Successful)
                {
                    WriteMessage("Validation", true, 1, true, "Failed to upload interrupt file: {0}.", fileFullpath);
                    return false;
                }

                WriteMessage("Validation", false, 1, true, "Upload completed: {0}.", fileFullpath);
            }

            return true;
        }

        /// <summary>
        /// For Inquire and Interrupt writes the trigger file under the first input subdirectory and
        /// returns its full path; for other actions returns null. A missing file is logged as an
        /// error, but the path is still returned.
        /// </summary>
        private string CreateInterruptFile(string clientDirectory, TestJobController controller)
        {
            if (controller == null)
            {
                throw new ArgumentNullException("controller");
            }

            string fileFullpath = null;
            if (controller.RuntimeOption == TestJobAction.Inquire || controller.RuntimeOption == TestJobAction.Interrupt)
            {
                fileFullpath = MockSolverTestingClient.GetFullPathOfFileWithSubdirAndMangling(clientDirectory, BaseInputSubdirName1, InterruptInputFileName, controller.InputFileHandler);
                WriteMessage("Validation", false, 1, true, "Creating interrupt file: {0}", fileFullpath);
                FileUtilities.CreateTestFile(fileFullpath, "This file is supposed to trigger an interrupt", 1);
            }

            if (string.IsNullOrEmpty(fileFullpath) || !File.Exists(fileFullpath))
            {
                WriteMessage("Validation", true, 1, true, "Interrupt file not created: {0}", fileFullpath);
            }

            return fileFullpath;
        }

        /// <summary>
        /// Deletes the numbered size-class inputs and, for Inquire or Interrupt, the interrupt file
        /// from the client directory, then logs when there was nothing to remove. Unknown size keys
        /// throw.
        /// </summary>
        private void IntermediateClientDirectoryCleanup(string clientDirectory, TestJobController controller)
        {
            if (controller == null)
            {
                throw new ArgumentNullException("controller");
            }

            // Stays true only when no size class and no action needed cleanup, which decides the
            // final log line.
            bool noCleanup = true;

            // Single File-transfer test client input file cleanup
            foreach (var item in controller.InputFileHandler.FileDictionary)
            {
                switch (item.Key)
                {
                    case TestJobFileSize.Small:
                        // Small files exist only in counts above 1, matching how they were
                        // created.
                        if (item.Value > 1)
                        {
                            noCleanup = false;
                            // cleanup
                            for (int i = 1; i <= item.Value; i++)
                            {
                                // Names match CreateFilesForInputFileTransferTesting: base name
                                // plus 1 to n, no mangling.
                                string fileFullPath = Path.Combine(clientDirectory, BaseInputFileTransferTestingName + i);
                                WriteMessage("Validation", false, 1, true, "Removing input FileTransfer file: {0}", fileFullPath);
                                TryDeleteFile(fileFullPath, controller);
                            }
                        }
                        break;
                    case TestJobFileSize.Medium:
                    case TestJobFileSize.Large:
                        if (item.Value > 0)
                        {
                            noCleanup = false;

                            // cleanup
                            for (int i = 1; i <= item.Value; i++)
                            {
                                string fileFullPath = Path.Combine(clientDirectory, BaseInputFileTransferTestingName + i);
                                WriteMessage("Validation", false, 1, true, "Removing input FileTransfer file: {0}", fileFullPath);
                                TryDeleteFile(fileFullPath, controller);
                            }
                        }
                        break;
                    default:
                        throw new ArgumentException("the TestJobFileSize was invalid");
                }
            }

            if (controller.RuntimeOption == TestJobAction.Inquire || controller.RuntimeOption == TestJobAction.Interrupt)
            {
                noCleanup = false;
                // Same path CreateInterruptFile wrote to.
                string fileFullPath = MockSolverTestingClient.GetFullPathOfFileWithSubdirAndMangling(clientDirectory, BaseInputSubdirName1, InterruptInputFileName, controller.InputFileHandler);
                WriteMessage("Validation", false, 1, true, "Removing interrupt file: {0}", fileFullPath);
                TryDeleteFile(fileFullPath, controller);
            }

            if (noCleanup)
            {
                WriteMessage("Validation", false, 1, true, "No cleanup necessary for intermediate task {0}.", controller.RuntimeOption);
            }
        }

        /// <summary>
        /// Deletes a file with up to ten tries 200 ms apart (about two seconds) on IO or access
        /// errors; logs only the last failure. A missing file returns false at once without
        /// retrying.
        /// </summary>
        private bool TryDeleteFile(string fullFilePath, TestJobController controller)
        {
            if (!File.Exists(fullFilePath))
            {
                WriteMessage("Validation", false, 1, true, "Failed to remove Non-Existent file: {0}", Path.GetFileName(fullFilePath));
                return false;
            }

            for (int i = 0; i < 10; i++)
            {
                try
                {
                    File.Delete(fullFilePath);
                    // Success returns immediately, so the pause below only follows a failed try.
                    return true;
                }
                catch (IOException e)
                {
                    // eh, log it maybe, try it again
                    if (i == 9)
                    {
                        WriteMessage("Validation", false, 1, true, "Failed to remove file: {0} \n {1}", Path.GetFileName(fullFilePath), e.ToFullStackTrace());
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    // don't understand it, but earlier versions included this.  File can potentially be locked when debugging a detached process
                    if (i == 9)
                    {
                        WriteMessage("Validation", false, 1, true, "Failed to remove file: {0} \n {1}", Path.GetFileName(fullFilePath), e.ToFullStackTrace());
                    }

                    // The only time this seems to be hit anymore is for the controller in LSF case, not worth fixing
                }

                Thread.Sleep(200);
            }

            return false;
        }

        /// <summary>
        /// Builds the expected full path of an output file, inside the mangled output subdirectory
        /// when the output handler uses one, then checks it exists and logs the outcome.
        /// </summary>
        private bool CheckForOutputFile(string clientDirectory, string baseOutputSubdirectory, string baseOutputFileName, List<string> extraFiles, TestJobController controller)
        {
            string subdir = controller.OutputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory) ?
                                                controller.OutputFileHandler.MangleBaseNameWithOptions(baseOutputSubdirectory, null) : null;

            // The base name is mangled together with the full directory to give the full path.
            string fullOutputFilename = controller.OutputFileHandler.MangleBaseNameWithOptions(baseOutputFileName, subdir != null ? Path.Combine(clientDirectory, subdir) : clientDirectory);

            return CheckFileExistsAndWriteValidationStatement(fullOutputFilename, extraFiles, controller);
        }

        /// <summary>
        /// Logs found or not found for one full path; on success also removes that exact string
        /// from extraFiles if it is present.
        /// </summary>
        private bool CheckFileExistsAndWriteValidationStatement(string expectedOutputFileName, List<string> extraFiles, TestJobController controller)
        {
            if (!File.Exists(expectedOutputFileName))
            {
                WriteMessage("Validation", true, 2, true, ValidationFileNotFoundFormat, expectedOutputFileName);
                return false;
            }

            WriteMessage("Validation", false, 2, true, SuccessfullyValidatedOutputFileFormat, expectedOutputFileName);
            extraFiles.Remove(expectedOutputFileName);
            return true;
        }

        /// <summary>
        /// Returns false unconditionally.
        /// </summary>
        private bool ValidateTransferResult(string clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus, TestJobController controller)
        {
            return false;
        }

        /// <summary>
        /// Checks that the client directory holds exactly the expected files. Each expected file
        /// found adds one to a counter; at the end the counter must equal the number of files
        /// actually there. The listing file must also show the right remote contents. Unmatched
        /// files are gathered for the error log, and under a testbench run the outcome is written
        /// to testbench.log in a finally.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1809",
            Justification = "FXCop says 64 local variables in one method is terrible code.  I agree.")]
        private bool ValidateFinalResult(string clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus, TestJobController controller)
        {
            if (controller == null)
            {
                throw new ArgumentNullException("controller");
            }

            // Even there are multiple files for Mock solver, this is the name expected and it will match against
            string dirListingFileName = DirectoryListingFileName;
            // Full paths of every file at every depth; its length is the count the counter must
            // reach.
            string[] clientListing = Directory.EnumerateFiles(clientDirectory, "*", SearchOption.AllDirectories).ToArray();
            // Directory entries are now embedded in the files list
            string[] clientDirectoryListing = clientListing.Select(x => x.Replace(clientDirectory, string.Empty).Replace('\\', '/').TrimStart('/')).ToArray();

            // ----------------------------
            // If tests are different than remote, ADD IT
            // ----------------------------
            // Every file from testClient folder is uploaded to the remote and then RSM puts in its own list into the client dir.
            List<string> filesOnlyRequiredToBePresentLocally = new List<string>();
            // Without a job subdirectory, testing.in is checked as a local file at the top level.
            if (!UsingJobSubdirectory)
            {
                // This file is explicitly put into top level because it is copied first.
                filesOnlyRequiredToBePresentLocally.Add(controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName1, string.Empty));
            }

            if (controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                // Explicitly add these files rather than take the controller because the form of the input file matters too.
                string subDir1 = MockSolverTestingClient.CreateDirectoryInDirectory(clientDirectory, BaseInputSubdirName1, controller.InputFileHandler, false);
                string subDir2 = MockSolverTestingClient.CreateDirectoryInDirectory(clientDirectory, BaseInputSubdirName2, controller.InputFileHandler, false);
                string subDir3 = Path.Combine(subDir2, MockSolverTestingClient.CreateDirectoryInDirectory(Path.Combine(clientDirectory, subDir2), BaseInputSubdirName3, controller.InputFileHandler, false));

                filesOnlyRequiredToBePresentLocally.Add(controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName2, subDir1));
                filesOnlyRequiredToBePresentLocally.Add(controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName3, subDir2));
                filesOnlyRequiredToBePresentLocally.Add(controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName4, subDir3));
                filesOnlyRequiredToBePresentLocally.Add(controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName5, subDir3));
            }

            List<string> filesOnlyRequiredToBePresentRemotely = new List<string>();

            // ----------------------------
            // RSM Files
            // ----------------------------
            List<string> controlFiles = new List<string>
            {
                string.Format("control_{0}.rsm", controller.RsmJobId),
                "restart.xml",
                string.Format("stdout_{0}.rsmout", controller.RsmJobId),
                string.Format("stderr_{0}.rsmout", controller.RsmJobId),
                string.Format("stdout_{0}_kill.rsmout", controller.RsmJobId),
                string.Format("stderr_{0}_kill.rsmout", controller.RsmJobId),
                string.Format("stderr_{0}.live", controller.RsmJobId),
                string.Format("stdout_{0}.live", controller.RsmJobId),
                string.Format("liveLogLastPositions_{0}.rsm", controller.RsmJobId),
                string.Format("clusterjob_{0}.bat", controller.RsmJobId),
                string.Format("clusterjob_{0}.sh", controller.RsmJobId),
                "volatile.job.rsm",
                "scratch.job.rsm",
                "UploadFileInfo.rsmxml",
                "DirectoryLocker.lock",
                "hostfile", // Not included as output file, but is always produced so it is fine
                "mtcagent.log"
            };

            // verify that either they came from the test client or they have a specific overwrite file name creation (cancelled jobs don't create extra files)
            List<string> allPossibleRemoteFiles = new List<string>();
            // Every local input must also come back in the client directory, since inputs are
            // uploaded and outputs downloaded into the same place.
            allPossibleRemoteFiles.AddRange(filesOnlyRequiredToBePresentLocally.ToArray());
            // With a job subdirectory, testing.in is expected here but not in the remote listing,
            // since it sits at the storage root.
            if (UsingJobSubdirectory)
            {
                // This file is explicitly put into top level because it is copied first.
                allPossibleRemoteFiles.Add(controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName1, string.Empty));
            }

            allPossibleRemoteFiles.AddRange(filesOnlyRequiredToBePresentRemotely.ToArray());

            // allPossibleRemoteFiles was already filled, so the alternate names added now reach
            // only the listing check, not the client directory check.
            if (!controller.SharedClientClusterDirectory)
            {
                AddAlternateClientSideTestFilesToList(controller, filesOnlyRequiredToBePresentLocally);
            }

            // Explicit Glob includes remote files, but no local input files
            List<string> explicitlyRequestedFiles = new List<string>();
            // Passed as the optional set to the listing check.
            explicitlyRequestedFiles.AddRange(filesOnlyRequiredToBePresentRemotely);
            explicitlyRequestedFiles.AddRange(controlFiles);

            // Do not copy files explicitly include hostfile for a reason, this is not expected
            if (TestbenchRunSet && controller.NoFileCopyOption)
            {
                explicitlyRequestedFiles.Add(controller.TestJobName + ".jobid");
            }

            // Automatic mode output includes these additional control files (hostfile doesn't exist for LSF, but this is the desired behavior)
            List<string> autoAdditionalFilesToVerifyAlwaysPresent = new List<string>();
            // These are counted only when present in the client directory; missing ones are not an
            // error.
            autoAdditionalFilesToVerifyAlwaysPresent.Add("UploadFileInfo.rsmxml");
            autoAdditionalFilesToVerifyAlwaysPresent.Add("cloudJobReport.html");
            if (TestbenchRunSet)
            {
                autoAdditionalFilesToVerifyAlwaysPresent.Add(controller.TestJobName + ".jobid");
            }

            if (controller.SharedClientClusterDirectory)
            {
                autoAdditionalFilesToVerifyAlwaysPresent.Add("hostfile");
            }

            bool passed = false;
            try
            {
                // Verify that no file is contained that isn't expected
                List<string> allClientFilesNotFound = clientDirectoryListing.ToList();
                int testValidationFileValidationCounter = 0;

                foreach (var clientFile in clientDirectoryListing)
                {
                    // GUID-named top-level files count as valid without being named in advance.
                    if (FileNameIsGuid(clientFile))
                    {
                        WriteMessage("Validation", false, 2, true, SuccessfullyValidatedInputFileFormat, clientFile);
                        testValidationFileValidationCounter++;
                        allClientFilesNotFound.Remove(clientFile);
                    }
                }

                // validate the files uploaded from the test directory were found on the remote
                // for the NFS test, remote dir == client directory and will not be an issue
                foreach (var remoteFile in allPossibleRemoteFiles.Select(x => x.Replace('\\', '/')))
                {
                    if (clientDirectoryListing.Contains(remoteFile, StringComparer.Ordinal))
                    {
                        WriteMessage("Validation", false, 2, true, SuccessfullyValidatedInputFileFormat, remoteFile);
                        testValidationFileValidationCounter++;
                        //If this is used, we can only validate once.
                        allClientFilesNotFound.Remove(remoteFile);
                    }
                    else
                    {
                        WriteMessage("Validation", true, 2, true, ValidationFileNotFoundFormat, remoteFile);
                        WriteMessage("Validation", true, 3, true, "FileList:");
                        foreach (string file in clientDirectoryListing)
                        {
                            WriteMessage("Validation", true, 4, true, "File: {0}", file);
                        }

                        return false;
                    }
                }

                // Optional files raise the counter only when they are present.
                foreach (var remoteFile in autoAdditionalFilesToVerifyAlwaysPresent.Select(x => x.Replace('\\', '/')))
                {
                    if (clientDirectoryListing.Contains(remoteFile, StringComparer.Ordinal))
                    {
                        WriteMessage("Validation", false, 2, true, SuccessfullyValidatedInputFileFormat, remoteFile);
                        testValidationFileValidationCounter++;
                        //If this is used, we can only validate once.
                        allClientFilesNotFound.Remove(remoteFile);
                    }
                }

                // When automatic download is done, all the files on the remote are expected to show up locally, but never the input files
                if (controller.RuntimeOption != TestJobAction.Abort || ShouldFilesShouldBeProducedFromACancelledJob(controller))
                {
                    // directory listing file is pulled down rather than uploaded
                    string dirListingLocalPath = Path.Combine(clientDirectory, dirListingFileName);
                    if (!CheckDirectoryListingIsCorrect(dirListingLocalPath, filesOnlyRequiredToBePresentLocally, explicitlyRequestedFiles, controller))
                    {
                        return false;
                    }

                    // The listing name is relative, matching the entries of
                    // allClientFilesNotFound.
                    allClientFilesNotFound.Remove(dirListingFileName);
                }

                // True from CheckForCommonFailures means the job's final state or download did not
                // match what the action expects.
                if (CheckForCommonFailures(controller, downloadResult, finalStatus))
                {
                    return false;
                }

                // check additional mpi files that are produced in the multi core version of the run
                int additionalFileCountForCoreNumbers;
                // Rank files for multi-core runs are checked by content, and each one found raises
                // the counter.
                if (!CheckForDistributedMpiFiles(clientDirectory, controller, allClientFilesNotFound, out additionalFileCountForCoreNumbers))
                {
                    return false;
                }

                testValidationFileValidationCounter += additionalFileCountForCoreNumbers;

                // Runs that were not aborted must have the main output and the listing file.
                if (controller.RuntimeOption != TestJobAction.Abort) // Not cancelled run
                {
                    // normal output file, always produced excluding inquire operations
                    testValidationFileValidationCounter++;
                    if (!CheckForOutputFile(clientDirectory, BaseOutputSubdirectory, BaseOutputFileName, allClientFilesNotFound, controller))
                    {
                        return false;
                    }

                    // directory listing file is always produced
                    testValidationFileValidationCounter++;
                    if (!CheckFileExistsAndWriteValidationStatement(Path.Combine(clientDirectory, dirListingFileName), allClientFilesNotFound, controller))
                    {
                        return false;
                    }

                    // The exit code marker is required in automatic mode, without file copy, or
                    // when a non-zero exit code was asked for.
                    if (controller.OutputFileHandler.Filtering == TestJobFileFiltering.Automatic || controller.NoFileCopyOption || controller.ExitCode != 0)
                    {
                        // manual glob and explicit includes exit code file (no transfer workflow where its in the shared area so its checked)
                        testValidationFileValidationCounter++;
                        if (!CheckFileExistsAndWriteValidationStatement(Path.Combine(clientDirectory, MockSolverExitCodeFileExpected), allClientFilesNotFound, controller))
                        {
                            return false;
                        }
                    }

                    // output files need to be tested, count up how many exist
                    foreach (var item in controller.OutputFileHandler.FileDictionary)
                    {
                        switch (item.Key)
                        {
                            case TestJobFileSize.Small:
                                // small files are always added to the main list.
                                break;
                            case TestJobFileSize.Medium:
                            case TestJobFileSize.Large:
                                if (item.Value > 0)
                                {
                                    for (int i = 0; i < controller.NumberOfCores; i++)
                                    {
                                        testValidationFileValidationCounter++;
                                        if (!CheckFileExistsAndWriteValidationStatement(Path.Combine(clientDirectory, BaseOutputLargeFileName + SystemMessage.Format(OutputLargeFileAppendedFormat, i)),
                                            allClientFilesNotFound, controller))
                                        {
                                            return false;
                                        }
                                    }
                                }
                                break;
                            default:
                                throw new ArgumentException("TestJobFileSize had an unexpected value");
                        }
                    }
                }

                // Validate variable length files
                switch (controller.RuntimeOption)
                {
                    // The progress file is only required in automatic or no-copy layouts; the
                    // interrupt marker always is.
                    case TestJobAction.Inquire:
                        {
                            // manual glob and explicit includes progress file, automatic omits it
                            if (controller.OutputFileHandler.Filtering == TestJobFileFiltering.Automatic || controller.NoFileCopyOption)
                            {
                                testValidationFileValidationCounter++;
                                if (!CheckForOutputFile(clientDirectory, BaseOutputSubdirectory, InquireOutputFileName, allClientFilesNotFound, controller))
                                {
                                    return false;
                                }
                            }
                            // interrupt file always show up
                            testValidationFileValidationCounter++;
                            if (!CheckFileExistsAndWriteValidationStatement(Path.Combine(clientDirectory, MockSolverInterruptCompleteFileExpected), allClientFilesNotFound, controller))
                            {
                                return false;
                            }

                            break;
                        }
                    case TestJobAction.Interrupt:
                        {
                            // interrupt file always show up
                            testValidationFileValidationCounter++;
                            if (!CheckFileExistsAndWriteValidationStatement(Path.Combine(clientDirectory, MockSolverInterruptCompleteFileExpected), allClientFilesNotFound, controller))
                            {
                                return false;
                            }

                            break;
                        }
                    case TestJobAction.Abort:
                        {
                            // cancelled file always managed, directory listing always managed unless cancelled before completion
                            if (ShouldFilesShouldBeProducedFromACancelledJob(controller))
                            {
                                testValidationFileValidationCounter++;
                                if (!CheckForOutputFile(clientDirectory, BaseOutputSubdirectory, BaseOutputFileName, allClientFilesNotFound, controller))
                                {
                                    return false;
                                }

                                // validated above
                                testValidationFileValidationCounter++;
                                if (!CheckFileExistsAndWriteValidationStatement(Path.Combine(clientDirectory, dirListingFileName), allClientFilesNotFound, controller))
                                {
                                    return false;
                                }
                            }

                            break;
                        }
                    case TestJobAction.None:
                        break;
                    default:
                        throw new ArgumentException("RuntimeOption is out of bounds.");
                }

                // Test the simple test directory listing unrelated to the real solver files
                string localSimpleTestListingPath = Path.Combine(clientDirectory, DirectoryListingFileName2);
                if (File.Exists(localSimpleTestListingPath))
                {
                    testValidationFileValidationCounter++;
                    WriteMessage("Validation", false, 2, true, SuccessfullyValidatedOutputFileFormat, localSimpleTestListingPath);
                    // Full path given here, while the list holds relative paths.
                    allClientFilesNotFound.Remove(localSimpleTestListingPath);
                }

                // A count mismatch fails even when every named file was found, showing that extra
                // or missing files were present; the full listing and the extras are logged.
                if (clientListing.Length != testValidationFileValidationCounter)
                {
                    WriteMessage("Validation", true, 2, true, "Expected {0} files in the client directory, but found {1}", testValidationFileValidationCounter, clientListing.Length);
                    WriteMessage("Validation", true, 3, true, "FileList:");
                    foreach (string file in clientListing)
                    {
                        WriteMessage("Validation", true, 4, true, "File: {0}", file);
                    }

                    if (allClientFilesNotFound.Count > 0)
                    {
                        WriteMessage("Validation", true, 3, true, "ExtraFiles:");
                        foreach (string file in allClientFilesNotFound)
                        {
                            WriteMessage("Validation", true, 4, true, "File: {0}", file);
                        }
                    }

                    return false;
                }

                WriteMessage("Validation", false, 2, true, "Successfully Validated output file count of {0}", testValidationFileValidationCounter);
                // Set before returning so the finally block writes a passed scenario.
                passed = true;
                return true;
            }
            finally
            {
                // Runs on every exit path, including early failures, so the testbench always gets
                // a result file.
                if (TestbenchRunSet)
                {
                    WriteTestbenchScenarioFile(passed, Messages, controller);
                }
            }
        }

        /// <summary>
        /// True when the whole string is a GUID: 32 hex digits in 8-4-4-4-12 groups with optional
        /// hyphens and optional surrounding braces or parentheses, any letter case. A relative path
        /// with a directory part never matches.
        /// </summary>
        internal static bool FileNameIsGuid(string file)
        {
            // The regex is built on every call, and IgnoreCase lets lower-case hex through.
            Regex reGuid = new Regex("^[{(]?[0-9A-F]{8}[-]?([0-9A-F]{4}[-]?){3}[0-9A-F]{12}[)}]?$", RegexOptions.IgnoreCase);
            return reGuid.IsMatch(file);
        }

        // for testbench automated running / validation support
        [SuppressMessage("Microsoft.Design", "CA1031", Justification = "Need to catch everything from the writing error.")]
        private void WriteTestbenchScenarioFile(bool success, IEnumerable<string> messages, TestJobController controller)
        {
            // Written to the current directory unless TB_WORKING_DIR names another one.
            string filename = "testbench.log";

            // testbench always cd's into the run directory, so this should work
            // (could be relative, so could just be "testbench.log", this checks TB_WORKING_DIR so it's forward-looking
            //  to TBv2.0 and would allow you to run testbench without even having it cd you into a run dir...)
            string working = System.Environment.GetEnvironmentVariable("TB_WORKING_DIR");
            if (working != null)
            {
                filename = Path.Combine(working, "testbench.log");
            }

            // write the file (this occasionally intermittently throws an exception somewhere in the code....so it retries a few times)
            bool wroteFile = false;
            // Up to five attempts, with a 500 ms pause after each failed one; if all fail nothing
            // more happens.
            int tries = 0;

            while (!wroteFile && tries < 5)
            {
                try
                {
                    ++tries;

                    // Create truncates any earlier log, and ReadWrite sharing lets others read
                    // while it is written.
                    using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
                        writer.Formatting = Formatting.Indented;
                        writer.Indentation = 4;
                        writer.IndentChar = ' ';
                        // Produces a SCENARIO element with ID and DESC attributes, a RESULT of
                        // PASSED or FAILED, a PASS line or an ERROR body holding every message,
                        // and an empty TB_JOURNAL_COMPLETE element.
                        writer.WriteStartElement("SCENARIO");
                        writer.WriteAttributeString("ID", "1");
                        writer.WriteAttributeString("DESC", "MockSolverTestingClient");
                        writer.WriteElementString("RESULT", success ? "PASSED" : "FAILED");
                        if (success)
                        {
                            writer.WriteElementString("PASS", string.Format(CultureInfo.InvariantCulture, "MSTC passed with job name {0}", controller.TestJobName));
                        }
                        else
                        {
                            StringBuilder messageBuilder = new StringBuilder();
                            // On failure the job name comes first, then every collected message,
                            // one per line.
                            messageBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "MSTC failed with job name {0}", controller.TestJobName));
                            foreach (string m in messages)
                            {
                                messageBuilder.AppendLine(m);
                            }

                            writer.WriteElementString("ERROR", messageBuilder.ToString());
                        }

                        writer.WriteStartElement("TB_JOURNAL_COMPLETE");
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.Flush();
                        writer.Close();
                    }

                    WriteMessage("TestBenchScenarioFile", false, 2, true, "Finished writing {0}", filename);

                    // validate if file does not exist, retry
                    if (File.Exists(filename))
                    {
                        // Only an existing file ends the loop; otherwise an exception is thrown so
                        // the catch below sleeps and retries.
                        wroteFile = true;
                    }
                    else
                    {
                        // Force a retry by generating the arbitrary exception.
                        throw new System.IO.InvalidDataException("File " + filename + " was written, but could not be validated.");
                    }
                }
                catch (Exception exception)
                {
                    // Failures go to Messages and to standard error, then the loop retries.
                    WriteMessage("TestBenchScenarioFile", true, 2, true, "Exception writing {0}: {1}", filename, exception.Message);
                    System.Console.Error.WriteLine("Exception writing {0}: {1}", filename, exception.Message);
                    // if it has happend, there was a racecondition on file access, so wait a little and retry
                    wroteFile = false;
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Adds the mangled name of each alternate directory's input file, indexed from 0, with no
        /// subdirectory, because those files are uploaded into the job subdirectory root.
        /// </summary>
        private static void AddAlternateClientSideTestFilesToList(TestJobController controller, List<string> filesOnlyRequiredToBePresentRemotely)
        {
            // final transferred names always in the root.  The input subdirectory from the original localpath is not relevant
            if (controller.AlternateClientSideTestDirectories.Any())
            {
                for (int i = 0; i < controller.AlternateClientSideTestDirectories.Count; i++)
                {
                    filesOnlyRequiredToBePresentRemotely.Add(
                        controller.InputFileHandler.MangleBaseNameWithOptions(
                            SystemMessage.Format(BaseInputFilePatternForAlternateUploadDirectory, i),
                            string.Empty));
                }
            }
        }

        /// <summary>
        /// Checks the remote listing file: every expected file must be listed, and the listing's
        /// line count must equal expected + GUID-named lines + optional files present. For example
        /// 6 expected, 1 GUID line and 3 optional present require exactly 10 lines. Also appends
        /// the size-class file names to expectedFiles, which the caller owns.
        /// </summary>
        private bool CheckDirectoryListingIsCorrect(string fullPathToListingFile, List<string> expectedFiles, List<string> optionalFiles, TestJobController controller)
        {
            // Add auto-generated transferfile names to expectedFiles in case they exist in listing or the glob fails later
            bool fail = false;
            // Adds base+1 to base+n for each size class with files, using the same thresholds as
            // when they were created.
            foreach (var item in controller.InputFileHandler.FileDictionary)
            {
                switch (item.Key)
                {
                    case TestJobFileSize.Small:
                        // never create just one of the small files
                        if (item.Value > 1)
                        {
                            for (int i = 1; i <= item.Value; i++)
                            {
                                expectedFiles.Add(BaseInputFileTransferTestingName + i);
                            }
                        }
                        break;
                    case TestJobFileSize.Medium:
                    case TestJobFileSize.Large:
                        if (item.Value > 0)
                        {
                            for (int i = 1; i <= item.Value; i++)
                            {
                                expectedFiles.Add(BaseInputFileTransferTestingName + i);
                            }
                        }
                        break;
                    default:
                        throw new ArgumentException("InputFileHandler has values out of the expected range");
                }
            }

            // A missing listing fails the check after the names have been added.
            if (!File.Exists(fullPathToListingFile))
            {
                WriteMessage("Validation", false, 2, true, ValidationFileNotFoundFormat, fullPathToListingFile);
                return false;
            }

            // Each line is one remote path, compared exactly and case-sensitively.
            string[] listingFileData = File.ReadAllLines(fullPathToListingFile);
            // Expected names are normalised to forward slashes with no leading slash before
            // lookup.
            foreach (string remoteFile in expectedFiles.Select(x => x.Replace('\\', '/').TrimStart('/')))
            {
                if (!listingFileData.Contains(remoteFile, StringComparer.Ordinal))
                {
                    WriteMessage("Validation", true, 2, true, "Expected Input file not found: {0}.", remoteFile);
                    fail = true;
                }
                else
                {
                    WriteMessage("Validation", false, 2, true, SuccessfullyValidatedRemoteFileFormat, remoteFile);
                }
            }

            // reduce the listing with mocksolver outputfile validation
            int listingFilesToBeValidatedByActualName = expectedFiles.Count;
            // GUID-named lines are valid remote files and raise the count.
            foreach (var file in listingFileData)
            {
                if (FileNameIsGuid(file))
                {
                    WriteMessage("Validation", false, 2, true, SuccessfullyValidatedRemoteFileFormat, file);
                    listingFilesToBeValidatedByActualName++;
                }
            }

            // check if the optional files exist, if so bump up count
            foreach (var extraFile in optionalFiles)
            {
                // Optional names raise the expected count only when listed, so they can be absent
                // without failing.
                if (listingFileData.Contains(extraFile, StringComparer.Ordinal))
                {
                    listingFilesToBeValidatedByActualName++;
                    WriteMessage("Validation", false, 2, true, SuccessfullyValidatedRemoteFileFormat, extraFile);
                }
            }

            // final file count check
            if (listingFileData.Length != listingFilesToBeValidatedByActualName)
            {
                // A missing expected name was already counted, so it fails both the name check
                // and, most likely, the count.
                WriteMessage("Validation", true, 2, true, "Expected {0} files in the remote directory, but found {1}", listingFilesToBeValidatedByActualName, listingFileData.Length);
                fail = true;
            }
            else
            {
                WriteMessage("Validation", false, 2, true, "Successfully validated remote input file count of {0}", listingFilesToBeValidatedByActualName);
            }

            if (fail)
            {
                WriteMessage("Validation", true, 3, true, "FileList:");
                foreach (string remoteFile in listingFileData)
                {
                    WriteMessage("Validation", true, 4, true, "File: {0}", remoteFile);
                }
            }

            // All problems are logged before returning, rather than stopping at the first.
            return !fail;
        }

        /// <summary>
        /// For multi-core runs checks each rank pair: the expected file must exist and the actual
        /// file must match it exactly in content. Each file found adds 1 to additionalFileCount.
        /// With local scratch, missing files are logged without failing.
        /// </summary>
        private bool CheckForDistributedMpiFiles(string clientDirectory, TestJobController controller, List<string> extraFiles, out int additionalFileCount)
        {
            additionalFileCount = 0; // default

            // With one core no pairs exist and the method returns true with a count of 0.
            int cores = controller.NumberOfCores;

            // For Aborted, check to see if the files are supposed to go through; always check for files without a cancellation request.
            if (controller.RuntimeOption == TestJobAction.Abort)
            {
                // nonexistent results only ok in cancelled test for this test before completion
                if (!ShouldFilesShouldBeProducedFromACancelledJob(controller))
                {
                    // An abort before running produces no rank files, so there is nothing to
                    // check.
                    return true;
                }
            }
            else if (controller.ExitCode != 0 && !controller.SharedClientClusterDirectory)
            {
                // direct exit code setting isn't available remotely
                return true;
            }

            // With 2 cores this checks one pair and can add up to 2 to the count.
            if (cores > 1)
            {
                List<string> outputFileNames = GetBasicMockSolverOutputDataFileNames(cores);

                // Steps by two because each pair is listed as actual then expected.
                for (int i = 0; i < outputFileNames.Count; i += 2)
                {
                    // MockSolver doesn't have the hostid in the file names, so just rearrange the expected files names
                    string expectedFile = Path.Combine(clientDirectory, outputFileNames[i + 1]);
                    // Missing expected file: fatal without local scratch, logged only with it.
                    if (!File.Exists(expectedFile))
                    {
                        if (!controller.LocalScratchOption)
                        {
                            WriteMessage("Validation", true, 2, true, ValidationFileNotFoundFormat, expectedFile);
                            return false;
                        }
                        else
                        {
                            // Files are in a different directory on local scratch
                            WriteMessage("Validation", false, 2, true, ValidationFileNotFoundFormat, expectedFile);
                        }
                    }
                    else
                    {
                        // The expected file is counted before the actual one is checked.
                        additionalFileCount++;
                        string foundFile = Path.Combine(clientDirectory, outputFileNames[i]);
                        if (!File.Exists(foundFile))
                        {
                            if (!controller.LocalScratchOption)
                            {
                                WriteMessage("Validation", true, 2, true, ValidationFileNotFoundFormat, foundFile);
                                return false;
                            }
                            else
                            {
                                // Files are in a different directory on local scratch
                                WriteMessage("Validation", false, 2, true, ValidationFileNotFoundFormat, foundFile);
                            }
                        }
                        else
                        {
                            // Both texts are read in full and compared ordinally; any difference
                            // fails with both contents in the log.
                            additionalFileCount++;
                            string foundText = File.ReadAllText(foundFile);
                            string expectedText = File.ReadAllText(expectedFile);
                            if (foundText != expectedText)
                            {
                                WriteMessage("Validation", true, 2, true, "Test validation failed, File does not match with expected output {0} \r\n {1} \r\n {2}",
                                            foundFile, foundText, expectedText);
                                return false;
                            }
                            else
                            {
                                WriteMessage("Validation", false, 2, true, SuccessfullyValidatedOutputFileFormat + " with expected values from: {1}",
                                                Path.GetFileName(foundFile), Path.GetFileName(expectedFile));
                                // Remove it, so we can do a final validation to make sure there are no extra files
                                extraFiles.Remove(Path.GetFileName(foundFile));
                                extraFiles.Remove(Path.GetFileName(expectedFile));
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Whether a cancelled job should still have produced outputs: only when it was cancelled
        /// after running. DuringSubmit and AfterSubmit give false, and None or any unknown timing
        /// throws.
        /// </summary>
        private static bool ShouldFilesShouldBeProducedFromACancelledJob(TestJobController controller)
        {
            switch (controller.TimingOption)
            {
                case TestJobActionTiming.None:
                    throw new ArgumentException("Must define a timing option when specifying cancel.");
                case TestJobActionTiming.DuringSubmit:
                case TestJobActionTiming.AfterSubmit:
                    return false;
                case TestJobActionTiming.AfterRunning:
                    return true;
                default:
                    throw new ArgumentException("controller timing option not valid.");
            }
        }

        /// <summary>
        /// Returns true when something is wrong: a failed download, a job expected to fail that did
        /// not, a job expected to succeed that did not, or an abort that did not end aborted. An
        /// abort during submit with no download result and no status returns false before any of
        /// these checks.
        /// </summary>
        private bool CheckForCommonFailures(TestJobController controller, IDownloadResult downloadResult, IJobStatus finalStatus)
        {
            // Success criteria depends on when it was cancelled
            if (controller.RuntimeOption == TestJobAction.Abort && controller.TimingOption == TestJobActionTiming.DuringSubmit && downloadResult == null && finalStatus == null)
            {
                // make sure still aborted, so not to count it (final validation of directory matches child directory list does that as well
                return false;
            }

            // Past the submit-time abort case, a download result must be present.
            if (!downloadResult.Successful)
            {
                WriteMessage("Validation", true, 3, true, "Download result failed.");
                return true;
            }
            else if (controller.ExitCode != 0)
            {
                // A requested non-zero exit code must end in a failed status, and then no other
                // check is made.
                if (!finalStatus.Failed)
                {
                    WriteMessage("Validation", true, 3, true, "Job Status was expected to be failed but was not.");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if ((controller.RuntimeOption == TestJobAction.None || controller.RuntimeOption == TestJobAction.Inquire || controller.RuntimeOption == TestJobAction.Interrupt) &&
                    !finalStatus.Successful)
            {
                WriteMessage("Validation", true, 3, true, "Job Status was expected to be successful but was not.");

                return true;
            }
            else if (controller.RuntimeOption == TestJobAction.Abort && !finalStatus.Aborted)
            {
                WriteMessage("Validation", true, 3, true, "Job Status was expected to be aborted but was not.");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Formats the message and appends one line to Messages: an optional bracketed timestamp,
        /// two spaces, an optional ++ERROR++ marker, then "taskId: message". A line looks like
        /// "[MM/dd/yy HH:mm:ss]  ++ERROR++Job1: text".
        /// </summary>
        public void WriteMessage(string taskId, bool error, int indentLevel, bool addPrefix, string messageFormat, params object[] parameters)
        {
            string message = SystemMessage.Format(messageFormat, parameters);
            string indentString = "  ";
            // Invariant culture keeps the timestamp format the same on every machine.
            string newSectionIndicatorPrefix = addPrefix
                ? SystemMessage.Format("[{0}]", DateTime.Now.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture))
                : string.Empty;
            string errorIndicatorPrefix = error ? "++ERROR++" : string.Empty;

            // Only in-memory; nothing here writes to the console or a file.
            Messages.Add(SystemMessage.Format(newSectionIndicatorPrefix + indentString + errorIndicatorPrefix + taskId + ": " + message));
        }

        // Invoked through ITestingClientAsyncResult interface
        public void WriteMessage(ITestingClientAsyncResult result, bool error, int indentLevel, bool addPrefix, string messageFormat, params object[] parameters)
        {
            // Uses the result's TaskId as the label, so child job messages are marked with their
            // own names.
            WriteMessage(result.TaskId, error, indentLevel, addPrefix, messageFormat, parameters);
        }

        /// <summary>
        /// Disposes every child job result, clears the list so none is disposed twice, then lets
        /// the base class dispose its own state.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (ITestingClientAsyncResult result in AsyncResults)
                {
                    result.Dispose();
                }

                AsyncResults.Clear();
            }

            base.Dispose(disposing);
        }
    }
}
