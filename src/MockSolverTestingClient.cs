#define CODE_ANALYSIS

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.IO;
using System.Linq;
using System.Xml;

using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Client;
using Melmedex.Rsm.Client.Storage;
using Melmedex.Rsm.Client.Storage.Data;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Admin;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Data.Transfer;
using Melmedex.Rsm.Client.CommandsXml;
using Melmedex.Rsm.Client.gRPC.Utilities;
using Melmedex.Rsm.Client.gRPC.Utilities.Data;
using System.Globalization;
using System.Threading;


namespace Melmedex.Rsm.TestingClients
{
    /// <summary>
    /// This class has the functionality necessary to move a file from the client to the AwpRoot (normally) and run the following command:
    /// MelvirenMockSolver.exe -inp testing.in -outputFileName outputfile.out -directoryListingFileName directorylistingfile
    /// </summary>
    public class MockSolverTestingClient : IDisposable
    {
        #region // Tags

        /// <summary>
        /// All names below are base names; most are passed through a file handler's mangling before
        /// use, so the actual file names can differ.
        /// </summary>
        private const string CommandsXmlFileName = "commands.xml";
        private const string InquireOutputFileName = "progress.prog";
        private const string BaseOutputFileName = "outputfile.out";
        private const string InterruptInputFileName = "cancelfile.stop";
        private const string DirectoryListingFileName = "directorylistingfile";

        private const string BaseInputFileName1 = @"testing.in";
        private const string BaseInputFileName2 = @"testsub1.db";
        private const string BaseInputFileName3 = @"testbbbbbsub2.txt";
        private const string BaseInputFileName4 = @"testaaaasub3.inp";
        private const string BaseInputFileName5 = @"testsub3";
        private const string BaseInputFileTransferTestingName = @"inputfiletransfertest";
        private const string BaseInputFilePatternForAlternateUploadDirectory = @"alternateDirectoryFileUpload{0}.alt";
        private const string BaseInputSubdirName1 = @"testinputsubdir";
        private const string BaseInputSubdirName2 = @"testinginputsubdir";
        private const string BaseInputSubdirName3 = "testinginputsubsubdir";
        private const string BaseOutputSubdirectory = "outputsubdir";
        private const string BaseOutputLargeFileName = "largefileoutput";
        private const string OutputLargeFileAppendedFormat = "_{0}_output.dat";

        /// <summary>
        /// {0} is the lower rank, {1} the higher rank and {2} the core count; with 3 cores one name
        /// is dataFromRank_0_to_2_of_3.dat.
        /// </summary>
        private const string MockSolverOutputFileFormat = @"dataFromRank_{0}_to_{1}_of_{2}.dat";
        private const string MockSolverOutputFileFormatExpected = @"dataFromRank_{0}_to_{1}_of_{2}_expected.dat";
        private const string MockSolverInterruptCompleteFileExpected = @"interrupted.solve";
        private const string MockSolverExitCodeFileExpected = @"exitcodeout.mockslv";

        /// <summary>
        /// The result is used later as a message format, with the file path as its only argument.
        /// </summary>
        private static readonly string ValidationFileNotFoundFormat = 
            SystemMessage.Format("File not found {0}", "{0}");
        private static readonly string SuccessfullyValidatedOutputFileFormat = 
            SystemMessage.Format("Successfully validated output file {0}", "{0}");
        private static readonly string SuccessfullyValidatedInputFileFormat =
            SystemMessage.Format("Successfully validated input file on client {0}", "{0}");
        private static readonly string SuccessfullyValidatedRemoteFileFormat =
            SystemMessage.Format("Successfully validated remote input file {0}", "{0}");
        /// <summary>
        /// Read once, when the type is initialized. Any non-empty value turns on testbench mode,
        /// and changing the variable later has no effect.
        /// </summary>
        private static readonly bool TestbenchRunSet = !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("TESTBENCH_RUN"));
        /// <summary>
        /// Also read once and defaulting to false. It picks storage-mode paths in job definition,
        /// intermediate actions and validation alike.
        /// </summary>
        private static readonly bool EnableStorageClientMode =
            AppSettingsConfiguration.ClientSettings.TryGet(@"EnableTestingClientUseStorage", false);

        /// <summary>
        /// Small is in kilobytes, medium and large in megabytes. Inputs use binary multiples: 100
        /// KB is 102,400 bytes and 5 MB is 5,242,880 bytes. The -largeFile argument passes the bare
        /// megabyte number.
        /// </summary>
        private const int SmallFileSizeKb = 100;
        private const int MediumFileSizeMb = 5;
        private const int LargeFileSizeMb = 100;
        #endregion // Tags

        private IUserContext _context;

        #region // Constructor and Class Level Properties

        /// <summary>
        /// Basic Constructor of the MockSolverTestClient
        /// </summary>
        public MockSolverTestingClient()
        {
            // A controller that carries its own UserContext replaces this default in
            // BasicTestAsync.
            _context = GrpcUtilities.CreateDefaultContext();
            // Each result's index here becomes its controller's InstanceData, which every
            // controller-based WriteMessage call uses to find it.
            Results = new List<ITestingClientAsyncResult>();
            ClientSleepTimeAfterAction = 0;
        }

        /// <summary>
        /// Provides a tracking list of the async submission results generated using this class.
        /// </summary>
        public List<ITestingClientAsyncResult> Results { get; private set; }

        /// <summary>
        /// Controlling variable for how long the client should sleep before issuing another client SubmitJob call.  
        /// Client SubmitJob calls will block the thread unless it is executed in another Task
        /// </summary>
        public int ClientSleepTimeAfterAction { get; set; }

        #endregion // Constructor and Class Level Properties

        #region // Testing Methods

        /// <summary>
        /// Provides a basic test of the client / service interaction.  Returns a handle to wait on for the job.
        /// </summary>
        /// <param name="queue">(Required) Name of the queue to submit this job to.</param>
        /// <param name="clientDirectory">The location of the client side directory to place the generated file in.</param>
        /// <param name="numberOfCores">The number of cores to request for this job.</param>
        /// <param name="application">(Optional) The path to the application to run, if not specified, then the default
        /// commands.xml generation for the MockSolver will be used.</param>
        /// <param name="arguments">(Optional) The argument string to provide the application, if not specified, then 
        /// the default commands.xml generation for the MockSolver will be used.</param>
        /// <returns>Task Containing the ITestingClient</returns>
        public ITestingClientAsyncResult BasicTestAsync(string queue, string clientDirectory, int numberOfCores, 
            string application, string arguments)
        {
            // The no-op delegates skip both the intermediate action and the final validation, so
            // this overload only checks that the job runs.
            TestJobController jobController = new TestJobController(numberOfCores, application, arguments);

            return BasicTestAsync(queue, clientDirectory,
                NoIntermediateActionOrValidation, NoCleanupAction, NoValidateResult, jobController);
        }

        /// <summary>
        /// Provides a basic test of the client / service interaction.  Returns a handle to wait on for the job.
        /// </summary>
        /// <param name="queue">(Required) Name of the queue to submit this job to.</param>
        /// <param name="baseClientDirectory">The location of the base client side directory to
        /// use for creating a new client-only side directory</param>
        /// <param name="jobController">The Customized Information for this Job</param>
        /// <returns>Task Containing the ITestingClient</returns>
        public ITestingClientAsyncResult BasicTestAsync(string queue, string baseClientDirectory, TestJobController jobController)
        {
            // Two separate random directories under the same base: one is the job's client
            // directory, the other serves as the source of the alternate uploads.
            string clientDirectory = BasicTestingClient.CreateNewClientDirectory(baseClientDirectory, null, false);
            // Any alternate directories the caller set on the controller are replaced by this
            // single new one.
            jobController.AlternateClientSideTestDirectories = new List<string> { BasicTestingClient.CreateNewClientDirectory(baseClientDirectory, null, false) };
            // Storage mode swaps only the intermediate handler; cleanup and final validation are
            // the same in both modes.
            if (!EnableStorageClientMode)
                return this.BasicTestAsync(queue, clientDirectory, PerformAndValidateIntermediateResult,
                                           IntermediateClientDirectoryCleanup, ValidateFinalResult, jobController);
            return this.BasicTestAsync(queue, clientDirectory, PerformAndValidateIntermediateResultUsingStorage,
                                           IntermediateClientDirectoryCleanup, ValidateFinalResult, jobController);
        }

        /// <summary>
        /// Provides a basic test of the client / service interaction.  Returns a handle to wait on for the job.
        /// </summary>
        /// <param name="queue">(Required) Name of the queue to submit this job to.</param>
        /// <param name="clientDirectory">The location of the base client side directory to
        /// use for creating a new client-only side directory</param>
        /// <param name="performAndValidateIntermediateAction">The handle for an intermediate validation</param>
        /// <param name="preFinalizeCleanup">The handle for removing any obstructions before finalization of the client submission.</param>
        /// <param name="validateFinalResults">The handle to the final results validation step.</param>
        /// <param name="jobController">The Customized Information for this Job</param>
        /// <returns>Task Containing the ITestingClient</returns>
        public ITestingClientAsyncResult BasicTestAsync(string queue, string clientDirectory, 
            PerformActionAndValidate performAndValidateIntermediateAction, PreFinalizeCleanup preFinalizeCleanup,
            ValidateFinalResults validateFinalResults, TestJobController jobController)
        {

            // The override is stored in the field, so later jobs on this instance also use it.
            if (jobController.UserContext != null)
                _context = jobController.UserContext;
            // This has to run before the job definition is built. It sets LocalScratchOption,
            // which WriteCommandsXmlFile reads, and SharedClientClusterDirectory and
            // NoFileCopyOption, which validation reads.
            SetNoFileTransferOptionInJobController(queue, jobController);
            // Building the definition also creates the input files and commands.xml in
            // clientDirectory.
            FullJobDefinition jobDefinition = SetupClientDirectoryAndJobDefinition(new JobDestinationDefinition(queue), clientDirectory, jobController);
            // Only the storage-mode result receives the context and the message writer; the other
            // is built from the job definition and controller alone.
            var testingClientAsyncResult = !EnableStorageClientMode
                                               ? (ITestingClientAsyncResult)
                                                 new TestingClientAsyncResult(jobDefinition, clientDirectory, jobController,
                                                                              performAndValidateIntermediateAction,
                                                                              preFinalizeCleanup, validateFinalResults)
                                               : new StorageTestingClientAsyncResult(@"MockSolverTestingClient", _context, jobDefinition, jobController,
                                                                               performAndValidateIntermediateAction,
                                                                               preFinalizeCleanup, validateFinalResults, WriteMessage);

            // InstanceData is assigned before Add, so it equals the new result's index in Results.
            // Removing items from Results would break this lookup for later messages.
            jobController.InstanceData = Results.Count;
            Results.Add(testingClientAsyncResult);

            // The mode banner is written only when a context exists.
            if (_context != null)
                WriteMessage(jobController, false, 0, false, @"***** DCG MODE: {0}@{1} *****", 
                    _context.UserIdentifier, _context.ServiceHost);
            // The task starts only after registration, so messages written from inside the task
            // can find this result through InstanceData.
            testingClientAsyncResult.StartTask();

            return testingClientAsyncResult;
        }

        /// <summary>
        /// NoIntermediateActionOrValidation handle to be used with the BasicTestAsync method.
        /// </summary>
        /// <param name="clientDirectory">The testing client directory path.</param>
        /// <param name="fullJobDefinition">The Full Job Definition</param>
        /// <param name="client">The client created to perform the action</param>
        /// <param name="actionAndValidationInfo">The information that might be relevant as to the specific test operation to perform.</param>
        /// <returns>return always true</returns>
        public static bool NoIntermediateActionOrValidation(string clientDirectory, FullJobDefinition fullJobDefinition,
                                                            IInteractionClient client, object actionAndValidationInfo)
        {
            return true;
        }

        /// <summary>
        /// NoCleanupAction handle to be used with the BasicTestAsync method.
        /// </summary>
        /// <param name="clientDirectory">The testing client directory used.</param>
        /// <param name="jobController">The information that might be relevant as to the specific test operation to perform</param>
        public static void NoCleanupAction(string clientDirectory, object jobController)
        {}

        /// <summary>
        /// NoValidateResult handle to be used with the BasicTestAsync method.
        /// </summary>
        /// <param name="clientDirectory">The testing client directory used.</param>
        /// <param name="downloadResult">The Download Result from the client</param>
        /// <param name="finalStatus">The Final Job Status</param>
        /// <param name="jobController">The information that might be relevant as to the specific test operation to perform</param>
        /// <returns>Always return true</returns>
        public static bool NoValidateResult(string clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus,
            object jobController)
        {
            return true;
        }

        #region // FullJobDefinition Generation and Associated Methods

        /// <summary>
        /// Sets up the client directory and define the job definition
        /// </summary>
        /// <param name="destination">The specific destination for the job</param>
        /// <param name="clientDirectory">The client working directory to use for input/output files</param>
        /// <param name="jobController">Customizes information for the current job.</param>
        /// <returns>The specific Job Definition to submit</returns>
        private static FullJobDefinition 
            SetupClientDirectoryAndJobDefinition(JobDestinationDefinition destination, string clientDirectory,
            TestJobController jobController)
        {
            // This runs first because it creates the inputs and writes commands.xml, and storage
            // mode reads that file back below.
            JobFileHandlingDefinition handlingDefinition = GenerateJobFileHandlingDefinition(clientDirectory, jobController);

            // For example "q1 Inquire AfterRunning input-GlobMatch output-Explicit Test Job",
            // since the enum values print by name.
            string jobName = destination.ConfiguredQueue + @" " + 
                             jobController.RuntimeOption + @" " + 
                             jobController.TimingOption + @" " +
                             @"input-" + jobController.InputFileHandler.Filtering + @" " +
                             @"output-" + jobController.OutputFileHandler.Filtering + @" " +
                             @"Test Job";

            JobDataDefinition jobData = new JobDataDefinition(jobName, "MockSolver", jobController.RuntimeOption.ToString() + "_Test",
                @"NoTemplateFile.xml", clientDirectory);

            // ValidateFinalResult and the testbench log read this name, and it is the base of the
            // .jobid file name.
            jobController.TestJobName = jobName;

            if (EnableStorageClientMode)
            {
                // Storage mode carries the core count in an explicit resource definition, and the
                // applications and environment read from commands.xml.
                JobResourceDefinition resourceDefinition = new JobResourceDefinition(jobController.NumberOfCores, true,
                                                                                     false, 0);
                // This also deletes commands.xml, so in storage mode it is not present in the
                // client directory during the run.
                var definitions = GenerateApplicationCollection(clientDirectory);
                return new FullJobDefinition(null, destination, jobData, resourceDefinition, handlingDefinition,
                                             new EnvironmentDefinition(definitions.Item2), definitions.Item1);
            }

            // Without storage, the job relies on the commands.xml left in the client directory.
            return new FullJobDefinition(destination, jobData, handlingDefinition);
        }

        /// <summary>
        /// Generates an application collection using dummy commands.xml file
        /// </summary>
        /// <param name="clientDirectory">The location of the client side directory to read the commands.xml file from.</param>
        /// <returns>The user defined application collection</returns>
        private static Tuple<ApplicationCollectionDefinition, Dictionary<string, string>> GenerateApplicationCollection(string clientDirectory)
        {
            string commandsXmlFileName = Path.Combine(clientDirectory, CommandsXmlFileName);
            // Of the read result, only Item1 (applications) and Item3 (environment) are used.
            var fileRead = CommandsXmlUtilities.ReadCommandsXmlFile(commandsXmlFileName);
            //Get rid of the commands.xml file if there is one, we don't need it for this job 
            File.Delete(commandsXmlFileName);
            // The file is already deleted at this point; only the parsed data is returned.
            return new Tuple<ApplicationCollectionDefinition, Dictionary<string, string>>(fileRead.Item1, fileRead.Item3);
        }

        #region // Job File Handling

        /// <summary>
        /// Creates a set of files in the client directory, a JobInputFileDefinition List for Input, and a JobInputFileDefinition List for Output
        /// </summary>
        /// <param name="clientDirectory">The client side directory associated with this job to create files in</param>
        /// <param name="jobController">The job controller to provide specific input or output filtering methods.</param>
        /// <returns>Basic Job File Handling Definition</returns>
        private static JobFileHandlingDefinition
            GenerateJobFileHandlingDefinition(string clientDirectory, TestJobController jobController)
        {
            TestFileHandler inputFileHandler = jobController.InputFileHandler;
            TestFileHandler outputFileHandler = jobController.OutputFileHandler;

            // In automatic mode the handlers may return no pattern for files the framework will
            // match anyway; such null entries are removed near the end.
            bool inputFileAutoMatch = (inputFileHandler.Filtering == TestJobFileFiltering.Automatic);
            bool outputFileAutoMatch = (outputFileHandler.Filtering == TestJobFileFiltering.Automatic);

            // Creates files on disk as well as returning their definitions.
            List<JobFileDefinition> inputFiles = CreateInputTestFilesAndFolders(clientDirectory, 
                jobController.NumberOfCores, inputFileHandler);
            List<JobFileDefinition> outputFiles = new List<JobFileDefinition>();

            //submit additional required remote files which should not be present on client-side.
            if (jobController.AlternateClientSideTestDirectories.Any())
            {
                // These files are created with an empty base directory and a rooted alternate
                // directory, which CreateInputTestFileInDirectory requires; names run
                // alternateDirectoryFileUpload0.alt, alternateDirectoryFileUpload1.alt and so on.
                for (int i = 0; i < jobController.AlternateClientSideTestDirectories.Count; i++)
                {
                    inputFiles.Add(CreateInputTestFileInDirectory(@"", 
                        jobController.AlternateClientSideTestDirectories[i],
                        SystemMessage.Format(BaseInputFilePatternForAlternateUploadDirectory,  i),
                        @"SomeAlternate File Content", inputFileHandler,"normal", false));
                }
            }
            

            // Both subdirectories are computed once and also passed to WriteCommandsXmlFile, so
            // the listed patterns and the solver arguments name the same paths.
            string finalOutputSubDirectory = DetermineFinalOutputSubdirectory(outputFileHandler);
            string finalInputSubDirectory = DetermineFinalInputSubdirectory(inputFileHandler);

            //insert commands.xml file, if we are doing automatic filtering on the input.
            //September 22 2016 - Will not insert commands.xml for Storage mode.
            if (!EnableStorageClientMode && !inputFileAutoMatch)
            {
                // In automatic input mode, or in storage mode, no explicit commands.xml entry is
                // added.
                inputFiles.Add(new JobFileDefinition(inputFileHandler.GetGlobFromName(null, CommandsXmlFileName, true), @"normal"));
            }

            //Kick in Mangle options for the output file if necessary
            outputFiles.Add(MangleNameIntoFileDefinition(finalOutputSubDirectory, BaseOutputFileName, outputFileHandler, @"normal", true));

            if (!outputFileAutoMatch)
            {
                // The directory listing pattern is listed only when output is not automatic.
                outputFiles.Add(new JobFileDefinition(outputFileHandler.GetGlobFromName(null, DirectoryListingFileName, true), @"normal"));
            }
            //exclude for the hostfile
            outputFiles.Add(new JobFileDefinition(@"hostfile", @"exclude"));

            //If the job id file matters (Documented feature in the RSM manual so do is included in the test).
            if (TestbenchRunSet)
            {
                // The .jobid file is listed as an exclusion, so it is kept out of the upload.
                inputFiles.Add(new JobFileDefinition(jobController.TestJobName + @".jobid", @"exclude"));
            }

            //specific modifications go here!
            switch (jobController.RuntimeOption)
            {
                // Storage mode does not list the cancel file here; it is uploaded separately by
                // CreateInterruptFileAndUpload when the interrupt is triggered.
                case TestJobAction.Interrupt:
                    if (!EnableStorageClientMode)
                    {
                        inputFiles.Add(MangleNameIntoFileDefinition(null, InterruptInputFileName, inputFileHandler, @"cancel", false));
                    }

                    if (jobController.OutputFileHandler.Filtering != TestJobFileFiltering.Automatic)
                        outputFiles.Add(new JobFileDefinition(outputFileHandler.GetGlobFromName(null, MockSolverInterruptCompleteFileExpected, true), "normal"));
                    break;
                // allowAutoNull is false, so these cancel-tagged entries are kept even in
                // automatic mode.
                case TestJobAction.Abort:
                    outputFiles.Add(MangleNameIntoFileDefinition(finalOutputSubDirectory, BaseOutputFileName, outputFileHandler, @"cancel", false));
                    outputFiles.Add(new JobFileDefinition(outputFileHandler.GetGlobFromName(null, DirectoryListingFileName, false), @"cancel"));
                    break;
                // The "progress" tag matches the tag used by InquireByTagAndWait and GetFilesList
                // in automatic mode.
                case TestJobAction.Inquire:
                    outputFiles.Add(MangleNameIntoFileDefinition(finalOutputSubDirectory, InquireOutputFileName, outputFileHandler, @"progress", false));
                    if (!EnableStorageClientMode)
                    {
                        inputFiles.Add(MangleNameIntoFileDefinition(null, InterruptInputFileName, inputFileHandler, @"cancel", false));
                    }
                    if (jobController.OutputFileHandler.Filtering != TestJobFileFiltering.Automatic)
                        outputFiles.Add(new JobFileDefinition(outputFileHandler.GetGlobFromName(null, MockSolverInterruptCompleteFileExpected, true), "normal"));

                    break;
                // A non-zero exit code adds failure-tagged output, listing and exit-code entries;
                // a zero exit code adds nothing here.
                case TestJobAction.None:
                    if (jobController.ExitCode != 0)
                    {
                        outputFiles.Add(MangleNameIntoFileDefinition(finalOutputSubDirectory, BaseOutputFileName, outputFileHandler, @"failure", false));
                        outputFiles.Add(new JobFileDefinition(inputFileHandler.GetGlobFromName(null, MockSolverExitCodeFileExpected, false), @"failure"));
                        outputFiles.Add(new JobFileDefinition(outputFileHandler.GetGlobFromName(null, DirectoryListingFileName, false), @"failure"));
                    }
                    break;
                // Values outside the enum are rejected.
                default:
                    throw new ArgumentException(@"TestRuntimeOption is out of bounds.");
            }

            // With n cores the solver writes one file per rank pair plus an expected copy, n(n-1)
            // names in all: 3 cores give 6.
            if (jobController.NumberOfCores > 1)
            {
                if (outputFileHandler.Filtering == TestJobFileFiltering.GlobMatch)
                {
                    // GlobMatch covers all rank files with one "*.dat" pattern under each tag.
                    outputFiles.Add(new JobFileDefinition(@"*.dat", "normal"));
                    outputFiles.Add(new JobFileDefinition(@"*.dat", @"cancel"));
                }

                if ((outputFileHandler.Filtering == TestJobFileFiltering.Explicit) || 
                    (outputFileHandler.Filtering == TestJobFileFiltering.Automatic))
                {
                    List<string> mockSolverOutputFiles = GetBasicMockSolverOutputDataFileNames(jobController.NumberOfCores);
                    if (outputFileHandler.Filtering == TestJobFileFiltering.Explicit)
                    {
                        // Explicit lists every name under both tags; automatic lists them only
                        // under the cancel tag.
                        outputFiles.AddRange(mockSolverOutputFiles.Select(x => new JobFileDefinition(x, @"normal")));
                    }
                    outputFiles.AddRange(mockSolverOutputFiles.Select(x => new JobFileDefinition(x, @"cancel")));
                }
            }

            // The transfer-testing inputs go last, after all per-action entries.
            inputFiles.AddRange(CreateFilesForInputFileTransferTesting(clientDirectory, 
                BaseInputFileTransferTestingName, jobController));

            if (jobController.OutputFileHandler.Filtering != TestJobFileFiltering.Automatic)
            {
                // The extra large output files are listed only when output filtering is not
                // automatic.
                int small, medium, large;
                GetAdditionalFileSizeNumbers(outputFileHandler, out small, out medium, out large);
                if (medium > 0 || large > 0)
                {
                    // The count is the medium count, or the large count if medium is zero, raised
                    // to at least the core count: medium 2 with 4 cores lists _0_ through _3_.
                    int numToCreate = Math.Max(medium > 0 ? medium : large, jobController.NumberOfCores);
                    for (int j = 0; j < numToCreate; j++)
                    {
                        outputFiles.Add(new JobFileDefinition(
                                            outputFileHandler.GetGlobFromName(@"", BaseOutputLargeFileName + SystemMessage.Format(OutputLargeFileAppendedFormat, j), false),
                                            @"normal"));
                    }
                }
            }

            //remove any files or folders that are explicitly marked as not included.
            inputFiles = inputFiles.Where(x => x != null && !string.IsNullOrWhiteSpace(x.SearchPattern)).ToList();
            // Removes the null and blank entries that handlers return in automatic mode, so the
            // definition never holds empty patterns.
            outputFiles = outputFiles.Where(x => x != null && !string.IsNullOrWhiteSpace(x.SearchPattern)).ToList();

            JobFileHandlingDefinition jobFileHandlingDefinition = new JobFileHandlingDefinition(inputFileAutoMatch, outputFileAutoMatch,
                inputFiles.AsReadOnly(), outputFiles.AsReadOnly());

            // commands.xml is written after all definitions are built; in storage mode the caller
            // reads it back once this returns.
            WriteCommandsXmlFile(clientDirectory, finalInputSubDirectory, finalOutputSubDirectory, jobController, @"Test Job",
                inputFileHandler, outputFileHandler);
            return jobFileHandlingDefinition;
        }

        /// <summary>
        /// Retrieves additional file sizes from the input and output file handlers that do not have explicit count numbers in the normal output file names
        /// </summary>
        /// <param name="fileHandler">The file handler to find the size values in</param>
        /// <param name="small">How many small files of this type to load.</param>
        /// <param name="medium">How many medium files of this type to load.</param>
        /// <param name="large">How many large files of this type to load.</param>
        public static void GetAdditionalFileSizeNumbers(TestFileHandler fileHandler, out int small, out int medium, out int large)
        {
            // An empty dictionary leaves all three counts at zero.
            small = medium = large = 0;
            foreach (var fileSizeCountPair in fileHandler.FileDictionary)
            {
                switch (fileSizeCountPair.Key)
                {
                    case TestJobFileSize.Small:
                        // Small counts only above 1, the same threshold used by the cleanup and
                        // the directory listing check.
                        if (fileSizeCountPair.Value > 1)
                        {
                            small = fileSizeCountPair.Value;
                        }
                        break;
                    case TestJobFileSize.Medium:
                        if (fileSizeCountPair.Value > 0)
                        {
                            medium = fileSizeCountPair.Value;
                        }
                        break;
                    case TestJobFileSize.Large:
                        if (fileSizeCountPair.Value > 0)
                        {
                            large = fileSizeCountPair.Value;
                        }
                        break;
                    default:
                        // A key outside the enum throws.
                        throw new ArgumentException(@"fileHandler has an invalid TestJobFileSize defined");
                }
            }
        }

        /// <summary>
        /// Generates the file names the mockSolver should generate for doing MPI based output without dedicated output files.
        /// </summary>
        /// <param name="coreCount">Count of the number of cores being used to run the job.</param>
        /// <returns>A list of file names where the data file is on the succeeding index.</returns>
        private static List<string> GetBasicMockSolverOutputDataFileNames(int coreCount)
        {
            // Each output name is followed directly by its expected-output name;
            // CheckForDistributedMpiFiles steps through the list two at a time and depends on this
            // order.
            List<string> baseNames = new List<string>();
            // One core or fewer gives an empty list.
            for (int i = 0; i < coreCount; i++)
            {
                for (int j = i + 1; j < coreCount; j++)
                {
                    // Only pairs with i less than j: for 3 cores, (0,1), (0,2) and (1,2).
                    string mockSolverOutput = SystemMessage.Format(MockSolverOutputFileFormat, i, j, coreCount);
                    string mockSolverOutputExpected = SystemMessage.Format(MockSolverOutputFileFormatExpected, i, j, coreCount);
                    baseNames.Add(mockSolverOutput);
                    baseNames.Add(mockSolverOutputExpected);
                }
            }
            return baseNames;
        }

        /// <summary>
        /// Creates input file names and directories with optional explicit mangling options.
        /// </summary>
        /// <param name="clientDirectory">Base directory where the input file and subdirectories should be created</param>
        /// <param name="numCores">The number of cores being used in the job</param>
        /// <param name="inputFileHandler">Input File Handler</param>
        /// <returns>Yields a collection of files that should have been created</returns>
        private static List<JobFileDefinition> 
            CreateInputTestFilesAndFolders(string clientDirectory, int numCores, TestFileHandler inputFileHandler)
        {
            List<JobFileDefinition> createdFiles = new List<JobFileDefinition>();
            // One line per rank, "rank rank+1": 2 cores give "0 1\n1 2\n".
            string fileContent = string.Empty;
            for (int rank = 0; rank < numCores; rank++)
            {
                fileContent += rank.ToString(CultureInfo.InvariantCulture) + @" " +
                               (rank + 1).ToString(CultureInfo.InvariantCulture) + "\n";
            }

            // testing.in always goes at the top of the client directory, with or without
            // subdirectories.
            createdFiles.Add(CreateInputTestFileInDirectory(clientDirectory, @"", BaseInputFileName1,
                fileContent, inputFileHandler, @"normal", true));

            //create subdirectories.
            if (inputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                // CreateDirectoryInDirectory returns only the last path component, so the nested
                // directory is created inside the second one and then joined to it as a relative
                // path.
                string mangledSubDirectory1 = CreateDirectoryInDirectory(clientDirectory, BaseInputSubdirName1, inputFileHandler);
                string mangledSubDirectory2 = CreateDirectoryInDirectory(clientDirectory, BaseInputSubdirName2, inputFileHandler);
                string mangledSubSubDirectory2 = Path.Combine(mangledSubDirectory2,
                    CreateDirectoryInDirectory(Path.Combine(clientDirectory, mangledSubDirectory2), BaseInputSubdirName3, inputFileHandler));

                createdFiles.Add(CreateInputTestFileInDirectory(clientDirectory, mangledSubDirectory1, BaseInputFileName2, 
                    fileContent,inputFileHandler, @"normal", true));
                createdFiles.Add(CreateInputTestFileInDirectory(clientDirectory, mangledSubDirectory2, BaseInputFileName3,
                    fileContent, inputFileHandler, @"normal", true));
                createdFiles.Add(CreateInputTestFileInDirectory(clientDirectory, mangledSubSubDirectory2, BaseInputFileName4,
                    fileContent, inputFileHandler, @"normal", true));
                createdFiles.Add(CreateInputTestFileInDirectory(clientDirectory, mangledSubSubDirectory2, BaseInputFileName5,
                    fileContent, inputFileHandler, @"normal", true));
            }

            // Null entries from automatic-mode handling are removed; the files themselves were
            // already created.
            return createdFiles.Where(x => x != null && !string.IsNullOrWhiteSpace(x.SearchPattern)).ToList();
        }

        /// <summary>
        /// will wrtie the commands.xml and then return it
        /// </summary>
        /// <param name="clientDirectory">The client directory to write the commands.xml file to.</param>
        /// <param name="inputSubdirectory">Will either be null or the name of the subdirectory the InputFile should be created in.</param>
        /// <param name="outputSubdirectory">Will either be null or the name of the subdirectory the OutputFile should be created in.</param>
        /// <param name="controller">The Job Controller to pass the arguments to the commands.xml file</param>
        /// <param name="jobName">The name of the job</param>
        /// <param name="inputFileHandler">Will either be null or the name of the subdirectory the InputFile should be created in.</param>
        /// <param name="outputFileHandler">Will either be null or the name of the subdirectory the OutputFile should be created in.</param>
        private static void WriteCommandsXmlFile(string clientDirectory, string inputSubdirectory, string outputSubdirectory,
            TestJobController controller, string jobName, TestFileHandler inputFileHandler, TestFileHandler outputFileHandler)
        {
            // Windows arguments use %VAR% and Linux arguments use $VAR; each entry is tagged with
            // the platform it applies to.
            List<string> windowsPlatform = new List<string> { @"winx64" };
            List<string> linuxPlatform = new List<string> { @"linx64" };

            // Both applications are located under the AWP root environment variable, expanded at
            // run time on the target machine.
            List<Application> appList = new List<Application>
            {
                new Application(@"%" + ApplicationConfiguration.AwpRootEnvironmentVariableName + @"%\RSM\bin\MelvirenMockSolver.exe",
                    appendPlatforms:windowsPlatform),
                new Application(@"$" + ApplicationConfiguration.AwpRootEnvironmentVariableName + @"/RSM/Config/tools/linux/mocksolver",
                    appendPlatforms:linuxPlatform)
            };
            // File name arguments are wrapped in literal double quotes so names with spaces reach
            // the solver as single arguments.
            List<Argument> argList = new List<Argument>
            {
                new Argument(@"-sharedDir"),
                new Argument(@"""%RSM_SHARE_STAGING_DIRECTORY%""", appendPlatforms: windowsPlatform),
                new Argument(@"""$RSM_SHARE_STAGING_DIRECTORY""", appendPlatforms: linuxPlatform),
                new Argument(@"-inp"),
                new Argument(@""""+inputFileHandler.MangleBaseNameWithOptions(BaseInputFileName1)+@""""),
                new Argument(@"-outputFileName"),
                new Argument(@""""+outputFileHandler.MangleBaseNameWithOptions(BaseOutputFileName, outputSubdirectory)+@""""),
                new Argument(@"-directoryListingFileName"),
                new Argument(@""""+DirectoryListingFileName+@"""")
            };

            // Scratch directory arguments are added only when the cluster has a local scratch
            // directory configured.
            if (controller.LocalScratchOption)
            {
                argList.Add(new Argument(@"-scratchDir"));
                argList.Add(new Argument(@"""%RSM_LOCAL_SCRATCH_DIRECTORY%""", appendPlatforms: windowsPlatform));
                argList.Add(new Argument(@"""$RSM_LOCAL_SCRATCH_DIRECTORY""", appendPlatforms: linuxPlatform));
            }
            if (controller.SolverSleepTime > 0)
            {
                // "-sleep N" is passed as one argument string.
                argList.Add(new Argument(@"-sleep " + controller.SolverSleepTime));
            }
            if (controller.RuntimeOption == TestJobAction.Inquire)
            {
                // Inquire jobs write progress with a value of 1, under a name mangled with the
                // output subdirectory.
                argList.Add(new Argument(@"-progress 1"));
                argList.Add(new Argument(@"-progressFileName"));
                argList.Add(new Argument(@""""+outputFileHandler.MangleBaseNameWithOptions(InquireOutputFileName, outputSubdirectory)+@""""));
            }
            // Inquire jobs also get an interrupt file, because they are ended through an interrupt
            // after the progress download.
            if (controller.RuntimeOption == TestJobAction.Interrupt || controller.RuntimeOption == TestJobAction.Inquire)
            {
                argList.Add(new Argument(@"-interruptFileName"));
                argList.Add(new Argument(@""""+inputFileHandler.MangleBaseNameWithOptions(InterruptInputFileName, inputSubdirectory)+@""""));
            }
            // The exit code is formatted with invariant culture so the argument is plain digits.
            if (controller.ExitCode != 0)
            {
                argList.Add(new Argument(@"-exitCode"));
                argList.Add(new Argument(controller.ExitCode.ToString(CultureInfo.InvariantCulture)));
            }
            // Each Medium or Large entry with a positive count adds one -largeFileName/-largeFile
            // pair; the count itself is not passed.
            foreach (var fileSizeCountPair in controller.OutputFileHandler.FileDictionary)
            {
                switch (fileSizeCountPair.Key)
                {
                    case TestJobFileSize.Medium:
                        if (fileSizeCountPair.Value > 0)
                        {
                            argList.Add(new Argument(@"-largeFileName"));
                            argList.Add(new Argument(BaseOutputLargeFileName));
                            argList.Add(new Argument(@"-largeFile"));
                            argList.Add(new Argument(MediumFileSizeMb.ToString(CultureInfo.InvariantCulture)));
                        }
                        break;
                    case TestJobFileSize.Large:
                        if (fileSizeCountPair.Value > 0)
                        {
                            argList.Add(new Argument(@"-largeFileName"));
                            argList.Add(new Argument(BaseOutputLargeFileName));
                            argList.Add(new Argument(@"-largeFile"));
                            argList.Add(new Argument(LargeFileSizeMb.ToString(CultureInfo.InvariantCulture)));
                        }
                        break;
                    case TestJobFileSize.Small:
                        break;
                    default:
                        throw new ArgumentException(@"TesJobFileSize is out of expected range");
                }
            }

            if (controller.NumberOfCores > 1)
            {
                argList.Add(new Argument("-mpi"));
                argList.Add(new Argument("Auto"));
                argList.Add(new Argument("-machines"));
                argList.Add(new Argument("%RSM_MACHINES%", appendPlatforms: windowsPlatform));
                argList.Add(new Argument("$RSM_MACHINES", appendPlatforms: linuxPlatform));
            }

            // A custom application replaces both lists entirely, discarding every argument built
            // above.
            if (controller.Application != null)
            {
                appList = new List<Application> { controller.Application };
                argList = controller.Arguments;
            }

            // Written under the fixed name commands.xml, which storage mode later reads and
            // deletes.
            new CommandsXmlFile(jobName, SynchronousExecution.Disabled, controller.NumberOfCores,
                Redirect.NoRedirect, appList, argList, new List<EnvironmentVariable>())
                .SaveToDirectory(clientDirectory, CommandsXmlFileName);
        }

        /// <summary>
        /// If necessary, sets the NoFileCopyOption in the jobController
        /// </summary>
        /// <param name="queue">Used to lookup the cluster configuration settings</param>
        /// <param name="jobController">The controller to set the NoFileCopy option on.</param>
        private void SetNoFileTransferOptionInJobController(string queue, TestJobController jobController)
        {
            // A null context passes null identifiers to the factory.
            var manager = ConfigurationManagerFactory.CreateForClusters(_context?.UserIdentifier, 
                                                                        _context?.ServiceHost);
            ClusterConfiguration clusterConfiguration = manager.GetClusterConfigFromQueueName(queue);
            // Any non-blank local scratch path turns on the scratch option.
            if (!string.IsNullOrWhiteSpace(clusterConfiguration.LocalScratchDirectory))
            {
                jobController.LocalScratchOption = true;
            }

            if (clusterConfiguration.FileTransferOption == FileTransferOption.CopyNone)
            {
                jobController.SharedClientClusterDirectory = true;
            }

            // NoFileCopy applies only when the directory is shared and there is no local scratch.
            // These flags are only ever set to true here, so a reused controller keeps earlier
            // values.
            if (jobController.SharedClientClusterDirectory && !jobController.LocalScratchOption)
            {
                jobController.NoFileCopyOption = true;
            }
        }

        /// <summary>
        /// Determines what the full input subdirectory should be, if there is one at all
        /// </summary>
        /// <param name="inputFileHandler">Input File Handler used to make this determination</param>
        /// <returns>The full path non rooted part of the directory path, or null</returns>
        private static string DetermineFinalInputSubdirectory(TestFileHandler inputFileHandler)
        {
            // Null when UseSubdirectory is not set.
            string subdirectory = null;
            if (inputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                subdirectory = inputFileHandler.MangleBaseNameWithOptions(BaseInputSubdirName1);
            }
            return subdirectory;
        }

        /// <summary>
        /// Determines what the full output subdirectory should be, if there is one at all
        /// </summary>
        /// <param name="outputFileHandler">Output File Handler used to make this determination</param>
        /// <returns>The full path non rooted part of the directory path, or null</returns>
        private static string DetermineFinalOutputSubdirectory(TestFileHandler outputFileHandler)
        {
            // Null when UseSubdirectory is not set.
            string subdirectory = null;
            if (outputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                subdirectory = outputFileHandler.MangleBaseNameWithOptions(BaseOutputSubdirectory);
            }
            return subdirectory;
        }
        #endregion // Job File Handling

        /// <summary>
        /// Create necessary inputfiles for file type testing.
        /// </summary>
        /// <param name="baseDirectory">Testing Client Directory</param>
        /// <param name="baseFileName">Base Input file name</param>
        /// <param name="controller">The testing job controller.</param>
        /// <returns>The list of files that should have been created.</returns>
        private static List<JobFileDefinition> CreateFilesForInputFileTransferTesting(string baseDirectory, string baseFileName,
            TestJobController controller)
        {
            List<JobFileDefinition> createdFiles = new List<JobFileDefinition>();

            int small, medium, large;
            // Sizes are 102,400 bytes for small, 5,242,880 for medium and 104,857,600 for large.
            GetAdditionalFileSizeNumbers(controller.InputFileHandler, out small, out medium, out large);
            if (small > 0)
            {
                // Names run from 1 with no size marker: inputfiletransfertest1,
                // inputfiletransfertest2, and so on.
                for (int i = 1; i <= small; i++)
                {
                    createdFiles.Add(CreateBasicInputFileWithoutManglingAndWithGlobbing(baseDirectory, baseFileName + i.ToString(), 
                        controller.InputFileHandler, SmallFileSizeKb * 1024L, 
                        controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.IsBinary)));
                }
            }
            if (medium > 0)
            {
                for (int i = 1; i <= medium; i++)
                {
                    createdFiles.Add(CreateBasicInputFileWithoutManglingAndWithGlobbing(baseDirectory, baseFileName + i.ToString(),
                        controller.InputFileHandler, MediumFileSizeMb * 1024L * 1024L,
                        controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.IsBinary)));
                }
            }
            if (large > 0)
            {
                for (int i = 1; i <= large; i++)
                {
                    createdFiles.Add(CreateBasicInputFileWithoutManglingAndWithGlobbing(baseDirectory, baseFileName + i.ToString(), 
                        controller.InputFileHandler, LargeFileSizeMb * 1024L * 1024L,
                        controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.IsBinary)));
                }
            }

            return createdFiles.Where(x => x != null && !string.IsNullOrWhiteSpace(x.SearchPattern)).ToList();
        }

        /// <summary>
        /// Create Basic Input File, no mangling, but provide globbing if necessary
        /// </summary>
        /// <param name="baseDirectory">Testing directory</param>
        /// <param name="fileName">Base File Name</param>
        /// <param name="fileHandler">File Handler to use Globbing options</param>
        /// <param name="size">The optional size of the file to create.</param>
        /// <param name="isBinary">Is this a binary file.</param>
        /// <returns>The tracking definition for the created file</returns>
        private static JobFileDefinition CreateBasicInputFileWithoutManglingAndWithGlobbing(string baseDirectory, string fileName,
            TestFileHandler fileHandler, long size, bool isBinary)
        {
            // The file is always created under its plain name, even when no pattern comes back for
            // it.
            FileUtilities.CreateTestFile(Path.Combine(baseDirectory, fileName), "JustSomeJunkDataHere", size, isBinary);
            var glob = fileHandler.GetGlobFromName("", fileName, true);
            // No pattern means the framework is left to match this file.
            if (string.IsNullOrWhiteSpace(glob))
                return null;
            return new JobFileDefinition(glob, @"normal");
        }
        
        /// <summary>
        /// Mangles a name with the appropriate mangling options (isUpload, Random, Prefix, Postfix) and then
        /// converts it into a job file definition
        /// </summary>
        /// <param name="subDirectory">Optional sub directory to place the file into</param>
        /// <param name="baseFileName">The baseFile Name</param>
        /// <param name="fileHandler">The File Handler used to create the file</param>
        /// <param name="fileTag">The associated file tag.</param>
        /// <param name="allowAutoNull">Is it acceptable to ignore the definition if we are in automatic filtering mode.</param>
        /// <returns>A general use definition for testing use</returns>
        internal static JobFileDefinition MangleNameIntoFileDefinition(string subDirectory, string baseFileName, 
            TestFileHandler fileHandler, string fileTag, bool allowAutoNull)
        {
            // The name is mangled before the pattern is built, so the pattern matches the mangled
            // name.
            var mangledBaseFileName = fileHandler.MangleBaseNameWithOptions(baseFileName);
            var glob = fileHandler.GetGlobFromName(subDirectory, mangledBaseFileName, allowAutoNull);
            if (string.IsNullOrWhiteSpace(glob))
            {
                return null;
            }
            return new JobFileDefinition(glob, fileTag);
        }

        /// <summary>
        /// Creates an input test file to evaluate input handler settings, but returns a rooted file if relevant for commands.xml generation.
        /// </summary>
        /// <param name="baseDirectory">The root directory that the clientside objects should be appending to</param>
        /// <param name="subDirectory">Optional handle to a subdirectory to explicitly state where this should be created</param>
        /// <param name="baseFileName">Base File name used in creation of files if applicable, can be null if not creation mode is not applicable</param>
        /// <param name="content">The content of the file? </param>
        /// <param name="fileHandler">The class used to specific inputhandling for globing type work</param>
        /// <param name="fileTag">The tag to associate with file in the JobFileDefinition (normal, cancel, progress)</param>
        /// <param name="allowAutoNull">Is it acceptable to return a null on handling JobFileDefinition filelist generation if filestyle is global</param>
        /// <returns>A general use definition for testing use</returns>
        private static JobFileDefinition CreateInputTestFileInDirectory(string baseDirectory, string subDirectory, string baseFileName, 
            string content, TestFileHandler fileHandler, string fileTag, bool allowAutoNull)
        {
            // With a blank base directory the subdirectory must be rooted; with a non-blank one,
            // the base itself must be rooted.
            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                if (!Path.IsPathRooted(subDirectory))
                {
                    throw new InvalidOperationException(@"Cannot leave baseDirectory blank with Un-rooted Subdirectory.");
                }
            }
            else if (!Path.IsPathRooted(baseDirectory))
            {
                throw new InvalidOperationException(@"Is baseDirectory is defined, it must be rooted.");
            }

            string mangledBaseName = fileHandler.MangleBaseNameWithOptions(baseFileName);
            string fullInputFilePath = string.IsNullOrWhiteSpace(baseDirectory) 
                ? PathHelper.Combine(subDirectory, mangledBaseName) 
                : PathHelper.Combine(baseDirectory, subDirectory, mangledBaseName);

            // The file is created before the pattern is built, so a null return still leaves the
            // file on disk.
            FileUtilities.CreateTestFile(fullInputFilePath, content, 1);
            var glob = fileHandler.GetGlobFromName(subDirectory, mangledBaseName, allowAutoNull);
            if (string.IsNullOrWhiteSpace(glob))
            {
                return null;
            }
            return new JobFileDefinition(glob, fileTag);
        }

        /// <summary>
        /// Wrapper for making a subdirectory in case any later processing needs to happen. Will return the relative path from this directory
        /// </summary>
        /// <param name="directory">Directory to place the subdirectory in</param>
        /// <param name="baseSubDirectoryName">The base name of the subdirectory</param>
        /// <param name="fileHandler">File Handler to allow mangling to occur</param>
        /// <param name="preview">Return a preview value for it will be without mangling and random creation (used consistently with others)</param>
        /// <returns>The subdirectory creation path to be used in other processing</returns>
        internal static string CreateDirectoryInDirectory(string directory, string baseSubDirectoryName, TestFileHandler fileHandler, bool preview = false)
        {
            // With preview set, the mangled name is returned and nothing is created.
            string mangledSubDirName = fileHandler.MangleBaseNameWithOptions(baseSubDirectoryName);
            if (preview)
            {
                return mangledSubDirName;
            }
            // The parent directory must already exist or CreateNewClientDirectory throws; only the
            // last path component is returned.
            return new DirectoryInfo(BasicTestingClient.CreateNewClientDirectory(directory, mangledSubDirName, false)).Name;
        }

        /// <summary>
        /// Provides a convenience method that applies the standard mangling steps on a file in a subdirectory
        /// </summary>
        /// <param name="clientDirectory">The base client side directory</param>
        /// <param name="baseSubDirectoryName">If there is a subdirectory involved, provide the base name (it will be mangled), null will be ignored.</param>
        /// <param name="baseFileName">The base file name to be mangled</param>
        /// <param name="fileHandler">The incoming or outgoing file description to handle mangling </param>
        /// <returns>The correct rooted file path.</returns>
        internal static string GetFullPathOfFileWithSubdirAndMangling(string clientDirectory, string baseSubDirectoryName,
            string baseFileName, TestFileHandler fileHandler)
        {
            if (String.IsNullOrWhiteSpace(baseFileName))
            {
                throw new ArgumentNullException(@"baseFileName");
            }
            if (String.IsNullOrWhiteSpace(clientDirectory))
            {
                throw new ArgumentNullException(@"clientDirectory");
            }

            // The subdirectory name is used only with UseSubdirectory; otherwise it is ignored and
            // may be null.
            string mangledSubDirName = null;
            if (fileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
                mangledSubDirName = fileHandler.MangleBaseNameWithOptions(baseSubDirectoryName);

            // The mangled name includes the subdirectory when there is one, so joining it to
            // clientDirectory gives the full path.
            var mangledInputInterruptFileName = fileHandler.MangleBaseNameWithOptions(baseFileName, mangledSubDirName);
            return Path.Combine(clientDirectory, mangledInputInterruptFileName);
        }

        #endregion // FullJobDefinition Generation

        #region // Job Action Methods (Inquire, Interrupt, Abort)

        private bool PerformAndValidateIntermediateResult(string clientDirectory, FullJobDefinition fullJobDefinition,
                                                          IInteractionClient client, object actionAndValidationInfo)
        {
            // The delegate signature passes an object; anything other than a controller throws.
            TestJobController controller = actionAndValidationInfo as TestJobController;
            if (controller == null)
                throw new InvalidOperationException(@"validation info must be the controller");

            switch (controller.RuntimeOption)
            {
                // Jobs with no action must not be routed here.
                case TestJobAction.None:
                    throw new InvalidOperationException("Jobs with no Action defined should never get the PerformSpecialOperation Call");
                case TestJobAction.Inquire:
                    IDownloadResult downloadFileInquireResult;
                    // The subdirectory and mangling match what WriteCommandsXmlFile passed as
                    // -progressFileName.
                    string inquireOutputSubdirectory = DetermineFinalOutputSubdirectory(controller.OutputFileHandler);
                    string mangledOverallInquireName = controller.OutputFileHandler.MangleBaseNameWithOptions(InquireOutputFileName, inquireOutputSubdirectory);
                    string globMatchFileName = controller.OutputFileHandler.GetGlobFromName(inquireOutputSubdirectory,
                                                                                            mangledOverallInquireName, false);

                    bool validatedInquireFile = false;
                    switch (controller.OutputFileHandler.Filtering)
                    {
                        // Automatic mode asks by tag, GlobMatch by the pattern, and Explicit by
                        // the mangled name, each matching how the progress file was listed in the
                        // job definition.
                        case TestJobFileFiltering.Automatic:
                            WriteMessage(controller, false, 1, true, @"Calling inquire by tag for: {0}",
                                         @"progress");
                            downloadFileInquireResult = client.InquireByTagAndWait(@"progress");
                            break;
                        case TestJobFileFiltering.GlobMatch:
                            WriteMessage(controller, false, 1, true, @"Calling inquire by name for: {0}",
                                         globMatchFileName);
                            downloadFileInquireResult = client.InquireByNameAndWait(globMatchFileName);
                            break;
                        case TestJobFileFiltering.Explicit:
                            WriteMessage(controller, false, 1, true, @"Calling inquire by name for: {0}",
                                         mangledOverallInquireName);
                            downloadFileInquireResult = client.InquireByNameAndWait(mangledOverallInquireName);
                            break;
                        default:
                            throw new ArgumentException(@"Invalid output file handler Filtering option.");
                    }

                    // A failed download leaves validatedInquireFile false, but the interrupt below
                    // still runs, so the job is not left running.
                    if (downloadFileInquireResult.Successful)
                    {
                        // The base subdirectory is passed unmangled; CheckForOutputFile does the
                        // mangling. The empty list means no extra-file tracking here.
                        if (CheckForOutputFile(clientDirectory, BaseOutputSubdirectory, InquireOutputFileName, new List<string>(), controller))
                        {
                            validatedInquireFile = true;
                            string inquireFullFilePath = GetFullPathOfFileWithSubdirAndMangling(clientDirectory,
                                                                                                BaseOutputSubdirectory,
                                                                                                InquireOutputFileName,
                                                                                                controller.OutputFileHandler);
                            // With NoFileCopyOption the progress file stays, and final validation
                            // then counts it as an expected file.
                            if (!controller.NoFileCopyOption)
                            {
                                WriteMessage(controller, false, 1, true, @"Removing inquired file: {0}",
                                             inquireFullFilePath);
                                TryDeleteFile(inquireFullFilePath, controller);
                            }
                        }
                    }

                    WriteMessage(controller, false, 1, true, "Stopping inquire job by calling interrupt");
                    // The interrupt file is written before the interrupt call, because the solver
                    // watches the path given as -interruptFileName.
                    CreateInterruptFile(clientDirectory, controller);
                    if (!client.TryInterruptAndWait())
                    {
                        return false;
                    }
                    // The interrupt result is checked before the inquire result, so both steps
                    // always run.
                    if (!validatedInquireFile)
                        return false;

                    break;
                case TestJobAction.Interrupt:
                    WriteMessage(controller, false, 1, true, @"Calling Interrupt");
                    CreateInterruptFile(clientDirectory, controller);
                    if (!client.TryInterruptAndWait())
                    {
                        return false;
                    }
                    break;
                case TestJobAction.Abort:
                    WriteMessage(controller, false, 1, true, @"Calling Abort");
                    IJobStatus abortJobStatus;
                    // The status from the abort is not inspected; only the call's success counts.
                    if (!client.TryAbortAndWaitForCompletion(out abortJobStatus))
                    {
                        return false;
                    }
                    break;
                default:
                    throw new InvalidOperationException(@"Invalid Job runtime timing option");
            }
            return true;
        }

        /// <summary>
        /// Method that will perform any special actions like submitting updated files for upload and validate any appropriate result
        /// </summary>
        /// <param name="clientDirectory">The client directory</param>
        /// <param name="fullJobDefinition">The job definition holding the persisted storage id to use for upload or inquire.</param>
        /// <param name="interactionClient">The client used to abort the job.</param>
        /// <param name="actionAndValidationInfo">The job controller.</param>
        /// <returns>Returns true if validation of activity succeeded, or false otherwise</returns>
        private bool PerformAndValidateIntermediateResultUsingStorage(string clientDirectory, FullJobDefinition fullJobDefinition,
                                                          IInteractionClient interactionClient, object actionAndValidationInfo)
        {
            TestJobController controller = actionAndValidationInfo as TestJobController;
            if (controller == null)
                throw new InvalidOperationException(@"validation info must be the controller");

            switch (controller.RuntimeOption)
            {
                case TestJobAction.None:
                    throw new InvalidOperationException("Jobs with no Action defined should never get the PerformSpecialOperation Call");
                case TestJobAction.Inquire:
                    string inquireOutputSubdirectory = DetermineFinalOutputSubdirectory(controller.OutputFileHandler);
                    string mangledOverallInquireName = controller.OutputFileHandler.MangleBaseNameWithOptions(InquireOutputFileName, inquireOutputSubdirectory);

                    bool validatedInquireFile = false;
                    ITransferStorageResult inquireResult;
                    switch (controller.OutputFileHandler.Filtering)
                    {
                        case TestJobFileFiltering.Automatic:
                            WriteMessage(controller, false, 1, true, @"Calling inquire by tag for: {0}",
                                         @"progress");
                            // automatic is false here, so no "*" is added; only entries tagged
                            // progress are listed.
                            var inquireFilesList = GetFilesList(fullJobDefinition.FileHandling.OutputFiles, false, @"progress", false);
                            inquireResult = DoInquireDownload(fullJobDefinition.PersistedStorageId, clientDirectory, inquireFilesList,
                                                              @"progress");
                            break;
                        case TestJobFileFiltering.GlobMatch:
                            var globMatchFileName = controller.OutputFileHandler.GetGlobFromName(inquireOutputSubdirectory, mangledOverallInquireName, false);
                            WriteMessage(controller, false, 1, true, @"Calling inquire by name for: {0}", globMatchFileName);
                            inquireResult = DoInquireDownload(fullJobDefinition.PersistedStorageId, clientDirectory,
                                                                  new List<string> {globMatchFileName}, @"progress");
                            break;
                        case TestJobFileFiltering.Explicit:
                            WriteMessage(controller, false, 1, true, @"Calling inquire by name for: {0}", mangledOverallInquireName);
                            inquireResult = DoInquireDownload(fullJobDefinition.PersistedStorageId, clientDirectory,
                                                              new List<string> { mangledOverallInquireName }, @"progress");
                            break;
                        default:
                            throw new ArgumentException(@"Invalid output file handler Filtering option.");
                    }

                    if (inquireResult.Successful)
                    {
                        if (CheckForOutputFile(clientDirectory, BaseOutputSubdirectory, InquireOutputFileName, new List<string>(),
                                               controller))
                        {
                            validatedInquireFile = true;
                            string inquireFullFilePath = GetFullPathOfFileWithSubdirAndMangling(clientDirectory,
                                                                                                BaseOutputSubdirectory,
                                                                                                InquireOutputFileName,
                                                                                                controller.OutputFileHandler);
                            if (!controller.NoFileCopyOption)
                            {
                                WriteMessage(controller, false, 1, true, @"Removing inquired file: {0}", inquireFullFilePath);
                                TryDeleteFile(inquireFullFilePath, controller);
                            }
                        }
                    }

                    WriteMessage(controller, false, 1, true, "Stopping inquire job by uploading interrupt file");
                    // Storage mode stops the job only by uploading the interrupt file; no
                    // interrupt call goes to the interaction client.
                    if (!CreateInterruptFileAndUpload(fullJobDefinition.PersistedStorageId, clientDirectory, controller))
                    {
                        return false;
                    }
                    if (!validatedInquireFile)
                        return false;
                    break;
                case TestJobAction.Interrupt:
                    WriteMessage(controller, false, 1, true, "Uploading Interrupt file");
                    if (!CreateInterruptFileAndUpload(fullJobDefinition.PersistedStorageId, clientDirectory, controller))
                    {
                        return false;
                    }
                    break;
                case TestJobAction.Abort:
                    WriteMessage(controller, false, 1, true, @"Calling Abort");
                    IJobStatus abortJobStatus;
                    if (!interactionClient.TryAbortAndWaitForCompletion(out abortJobStatus))
                    {
                        return false;
                    }
                    break;
                default:
                    throw new InvalidOperationException(@"Invalid Job runtime timing option");
            }
            return true;
        }

        /// <summary>
        /// Helper method for intermediate inquire downloads
        /// </summary>
        /// <param name="storageId">The service id used to manage this job's files</param>
        /// <param name="clientDirectory">The directory to download the files into</param>
        /// <param name="inquireFiles">The list to check for inquire files</param>
        /// <param name="progressFilesTag">The tag to use in our downloads, which is separate from the actual "progress" tag</param>
        /// <returns>ITransferStorageResult with information about the overall transfer and the individual files</returns>
        private ITransferStorageResult DoInquireDownload(string storageId, string clientDirectory, 
            IEnumerable<string> inquireFiles, string progressFilesTag)
        {
            // Each call creates its own storage client, and the transfer result is disposed once
            // completion returns.
            var storageClient = StorageClientFactory.Create(_context).CreateStorageClient();
            using (var asyncResult = storageClient.DownloadAsync(storageId, clientDirectory, inquireFiles, null,
                                                                 @"MockSolverTestingClient "+progressFilesTag, false))
                return asyncResult.WaitForCompletion();
        }

        internal static ReadOnlyCollection<string> GetFilesList(IEnumerable<JobFileDefinition> fileDefinitions, bool automatic, string tag, bool exclusion)
        {
            // "*" is added only for automatic, normal-tagged inclusion lists; then only rooted
            // patterns are added as well, since "*" already covers relative ones. Automatic with
            // "a.txt" and a rooted "b.txt" gives "*" plus the rooted path.
            bool inputAutomatic = automatic && tag == "normal";
            List<string> returnVal = new List<string>();
            if (inputAutomatic && !exclusion)
            {
                returnVal.Add("*");
            }
            foreach (JobFileDefinition definition in fileDefinitions)
            {
                // A null tag throws here.
                if (tag.Equals(definition.Tag) && (definition.IsExclusion == exclusion))
                {
                    if (!inputAutomatic || Path.IsPathRooted(definition.SearchPattern))
                    {
                        returnVal.Add(definition.SearchPattern);
                    }
                }
            }
            return returnVal.AsReadOnly();
        }

        /// <summary>
        /// Used Specifically for the StorageMode only, this calls the CreateInterruptFile to produce the file on the client side, then
        /// uploads the file to the target remote storage.
        /// </summary>
        /// <param name="storageId">The id of the remote storage to upload the interrupt file to.</param>
        /// <param name="clientDirectory">The full path to the client directory to place the file in and upload from.</param>
        /// <param name="controller">Specific Testing Client Call controller.</param>
        /// <returns>True if the interrupt file was uploaded</returns>
        private bool CreateInterruptFileAndUpload(string storageId, string clientDirectory, TestJobController controller)
        {
            if (controller == null)
                throw new ArgumentNullException(@"controller");
            string interruptFile = CreateInterruptFile(clientDirectory, controller);
            var storageClient = StorageClientFactory.Create(_context).CreateStorageClient();
            // The upload item is relative to clientDirectory and uses the same subdirectory and
            // mangling as CreateInterruptFile, so it names the file just written.
            List<string> items = new List<string> { controller.InputFileHandler.MangleBaseNameWithOptions(InterruptInputFileName, DetermineFinalInputSubdirectory(controller.InputFileHandler)) };

            //throw in job uploader for the interrupt file
            using (var asyncResult = storageClient.UploadAsync(storageId, clientDirectory, items, null, 
                "MockSolverTestingClient Interrupt", true))
            {
                // A failed upload is logged as an error with the local path and stops the action.
                if (!asyncResult.WaitForCompletion().Successful)
                {
                    WriteMessage(controller, true, 1, true, @"Failed to upload interrupt file: {0}.", interruptFile);
                    return false;
                }
                else
                    WriteMessage(controller, false, 1, true, @"Upload completed: {0}.", interruptFile);
            }
            return true;
        }


        /// <summary>
        /// Creates the interrupt file required for the interrupt and inquire modes in the client directory, and future support modes when they are built.
        /// </summary>
        /// <param name="clientDirectory">The client directory to deposit the interrupt file in.</param>
        /// <param name="controller">The controller to generate the testing options behind this job</param>
        /// <returns>The full path of the interrupt file, or null</returns>
        private string CreateInterruptFile(string clientDirectory, TestJobController controller)
        {
            if (controller == null)
                throw new ArgumentNullException(@"controller");
            string fullInterruptFilePath = null;
            // Only Inquire and Interrupt create a file; for any other action null is returned and
            // an error is logged.
            if (controller.RuntimeOption == TestJobAction.Inquire || controller.RuntimeOption == TestJobAction.Interrupt)
            {
                fullInterruptFilePath = GetFullPathOfFileWithSubdirAndMangling(clientDirectory, BaseInputSubdirName1,
                                          InterruptInputFileName, controller.InputFileHandler);

                WriteMessage(controller, false, 1, true, @"Creating interrupt file: {0}", fullInterruptFilePath);
                FileUtilities.CreateTestFile(fullInterruptFilePath, @"This file is supposed to trigger an interrupt", 1);
            }

            if (string.IsNullOrEmpty(fullInterruptFilePath) || !File.Exists(fullInterruptFilePath))
            {
                WriteMessage(controller, true, 1, true, "Interrupt file not created: {0}", fullInterruptFilePath);
            }

            return fullInterruptFilePath;
        }

        #endregion // Job Action Methods (Inquire, Interrupt, Abort) 

        /// <summary>
        /// Common method to cleanup the temporary files created intermittently during the interrupt or inquire operations.
        /// </summary>
        /// <param name="clientDirectory">The client directory to clean up named files in.</param>
        /// <param name="actionInfo">The job controller to specify any names to remove.</param>
        private void IntermediateClientDirectoryCleanup(string clientDirectory, object actionInfo)
        {
            TestJobController controller = actionInfo as TestJobController;
            if (controller == null)
                throw new ArgumentException(@"actionInfo must be the controller");

            // Stays true only if nothing was deleted, which selects the "no cleanup" message at
            // the end.
            bool otherReason = true;
            foreach (KeyValuePair<TestJobFileSize, int> pair in controller.InputFileHandler.FileDictionary)
            {
                switch (pair.Key)
                {
                    case TestJobFileSize.Small:
                        if (pair.Value > 1)
                        {
                            otherReason = false;
                            for (int i = 1; i <= pair.Value; i++)
                            {
                                // Names mirror CreateFilesForInputFileTransferTesting, so the same
                                // thresholds apply: small above 1, medium and large above 0.
                                string fileName = Path.Combine(clientDirectory, BaseInputFileTransferTestingName + i.ToString());
                                WriteMessage(controller, false, 1, true, @"Removing input FileTransfer file: {0}", fileName);
                                TryDeleteFile(fileName, controller);
                            }
                        }
                        break;
                    case TestJobFileSize.Medium:
                    case TestJobFileSize.Large:
                        if (pair.Value > 0)
                        {
                            otherReason = false;
                            for (int i = 1; i <= pair.Value; i++)
                            {
                                string fileName = Path.Combine(clientDirectory, BaseInputFileTransferTestingName + i.ToString());
                                WriteMessage(controller, false, 1, true, @"Removing input FileTransfer file: {0}", fileName);
                                TryDeleteFile(fileName, controller);
                            }
                        }
                        break;
                    default:
                        throw new ArgumentException(@"the TestJobFileSize was invalid");
                }
            }

            // The interrupt file path is rebuilt the same way CreateInterruptFile built it.
            if (controller.RuntimeOption == TestJobAction.Inquire || controller.RuntimeOption == TestJobAction.Interrupt)
            {
                otherReason = false;
                string fullFilePath = GetFullPathOfFileWithSubdirAndMangling(clientDirectory, BaseInputSubdirName1,
                                                                        InterruptInputFileName, controller.InputFileHandler);
                WriteMessage(controller, false, 1, true, @"Removing interrupt file: {0}", fullFilePath);
                TryDeleteFile(fullFilePath, controller);
            }

            if (otherReason)
            {
                WriteMessage(controller, false, 1, true, @"No cleanup necessary for intermediate task {0}.", controller.RuntimeOption) ;
            }
        }

        /// <summary>
        /// This method is used to make this test more robust against having concurrent access to the file.
        /// </summary>
        /// <returns>True if the file was removed</returns>
        private bool TryDeleteFile(string fullFilePath, TestJobController controller)
        {
            // A missing file is logged as a non-error and reported as not removed.
            if (! File.Exists(fullFilePath))
            {
                WriteMessage(controller, false, 1, true, @"Failed to remove Non-Existent file: {0}", Path.GetFileName(fullFilePath));
                return false;
            }

            // Up to 10 attempts 200 ms apart, about 2 seconds in all; only the last failure is
            // logged. Other exception types are not caught.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    File.Delete(fullFilePath);
                    return true;
                }
                catch (IOException ioException)
                {
                    if (i == 9)
                        WriteMessage(controller, false, 1, true, "Failed to remove file: {0} \n {1}", Path.GetFileName(fullFilePath),
                                     ioException.ToFullStackTrace());
                }
                catch (UnauthorizedAccessException authException)
                {
                    if (i == 9)
                        WriteMessage(controller, false, 1, true, "Failed to remove file: {0} \n {1}", Path.GetFileName(fullFilePath),
                                     authException.ToFullStackTrace());
                }

                Thread.Sleep(200);
            }

            return false;
        }

        #endregion // Client Directory Creation and Cleanup Methods

        /// <summary>
        /// Check for an output file and defends against a null file
        /// </summary>
        /// <param name="clientDirectory">Root of the client directory</param>
        /// <param name="baseOutputSubdirectory">The output file base subdirectory</param>
        /// <param name="baseOutputFileName">The output file name</param>
        /// <param name="extraFiles">The list of extra files</param>
        /// <param name="controller">The controller to write diagnostic information to</param>
        /// <returns>True if validated, false otherwise</returns>
        private bool CheckForOutputFile(string clientDirectory, string baseOutputSubdirectory, string baseOutputFileName, List<string> extraFiles,
            TestJobController controller)
        {
            // The subdirectory is mangled only with UseSubdirectory, and the full directory is
            // passed so the result is a full path.
            string outputSubdir = controller.OutputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory) ?
                                   controller.OutputFileHandler.MangleBaseNameWithOptions(baseOutputSubdirectory) : null;
            var outputFileName = controller.OutputFileHandler.MangleBaseNameWithOptions(baseOutputFileName, 
                                      outputSubdir != null ? Path.Combine(clientDirectory, outputSubdir) : clientDirectory);
            return CheckFileExistsAndWriteValidationStatement(outputFileName, extraFiles, controller);
        }

        /// <summary>
        /// Checks that the file exists, and writes a validation statement
        /// </summary>
        /// <param name="expectedOutputFileName">The full path of the output file</param>
        /// <param name="extraFiles">The collection of extra files we produced</param>
        /// <param name="controller">The controller to write diagnostic information to</param>
        /// <returns>True if validated, false otherwise</returns>
        private bool CheckFileExistsAndWriteValidationStatement(string expectedOutputFileName, List<string> extraFiles, TestJobController controller)
        {
            if (!File.Exists(expectedOutputFileName))
            {
                WriteMessage(controller, true, 2, true, ValidationFileNotFoundFormat, expectedOutputFileName);
                return false;
            }
            WriteMessage(controller, false, 2, true, SuccessfullyValidatedOutputFileFormat, expectedOutputFileName);
            // Only an exact match in extraFiles is removed.
            extraFiles.Remove(expectedOutputFileName);
            return true;
        }

        /// <summary>
        /// Provides a hook to let the derived client have a change to do some custom validaiton on the final results.
        /// </summary>
        /// <param name="clientDirectory">The full client side directory</param>
        /// <param name="downloadResult">Download Results</param>
        /// <param name="finalStatus">The final Job Status</param>
        /// <param name="validationInfo">The information that might be relevant as to the specific test operation to perform</param>
        /// <returns>True if the validation of files passed, false otherwise</returns>
        [SuppressMessage("Microsoft.Performance", "CA1809", Justification = "FXCop says 64 local variables in one method is terrible code.  I agree.")]
        private bool ValidateFinalResult(string clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus, 
            object validationInfo)
        {
            //Programmatically directly check for every possible file in the client directory, and in the cluster job directory unless
            //we are using storage.
            string[] clientDirectoryFiles = Directory.EnumerateFiles(clientDirectory, @"*", SearchOption.AllDirectories).ToArray();
            // Turns full paths into relative ones with forward slashes: "C:\t\abc\sub\x.in" with
            // client directory "C:\t\abc" becomes "sub/x.in".
            string[] clientDirectoryRelativeFiles = clientDirectoryFiles.Select(x => x.Replace(clientDirectory, @"").Replace(@"\", @"/").TrimStart('/')).ToArray();


            TestJobController controller = validationInfo as TestJobController;
            if (controller == null)
                throw new InvalidOperationException(@"validation info must be the controller");

            // Expected input names are built through the same mangling used when the inputs were
            // created.
            List<string> inputFileList = new List<string> { controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName1, "") };
            if (controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                // Rebuilds the expected subdirectory names through the same calls that created
                // them; creating an existing directory again has no effect.
                string mangledSubDirName1 = CreateDirectoryInDirectory(clientDirectory, BaseInputSubdirName1, 
                    controller.InputFileHandler);
                string mangledSubDirName2 = CreateDirectoryInDirectory(clientDirectory, BaseInputSubdirName2,
                    controller.InputFileHandler);
                string mangledSubSubDirName2 = Path.Combine(mangledSubDirName2, CreateDirectoryInDirectory(Path.Combine(clientDirectory, mangledSubDirName2),
                    BaseInputSubdirName3, controller.InputFileHandler));

                inputFileList.Add(controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName2, mangledSubDirName1));
                inputFileList.Add(controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName3, mangledSubDirName2));
                inputFileList.Add(controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName4, mangledSubSubDirName2));
                inputFileList.Add(controller.InputFileHandler.MangleBaseNameWithOptions(BaseInputFileName5, mangledSubSubDirName2));
            }

            List<string> clientSideCopiedInputFiles = new List<string>();
            // commands.xml is expected locally only without storage, because storage mode deletes
            // it before submission.
            if (!EnableStorageClientMode)
            {
                clientSideCopiedInputFiles.Add(CommandsXmlFileName);
            }

            // Cluster-side bookkeeping files are optional in the remote listing; each counts only
            // when present.
            List<string> clusterSideInputFiles = new List<string>
            {
                string.Format(@"control_{0}.rsm", controller.RsmJobId),
                @"restart.xml",
                string.Format(@"stdout_{0}.rsmout", controller.RsmJobId),
                string.Format(@"stderr_{0}.rsmout", controller.RsmJobId),
                string.Format(@"stdout_{0}_kill.rsmout", controller.RsmJobId),
                string.Format(@"stderr_{0}_kill.rsmout", controller.RsmJobId),
                string.Format(@"stderr_{0}.live", controller.RsmJobId),
                string.Format(@"stdout_{0}.live", controller.RsmJobId),
                string.Format(@"liveLogLastPositions_{0}.rsm", controller.RsmJobId),
                string.Format(@"clusterjob_{0}.bat", controller.RsmJobId),
                string.Format(@"clusterjob_{0}.sh", controller.RsmJobId),
                @"volatile.job.rsm",
                @"scratch.job.rsm",
                @"UploadFileInfo.rsmxml",
                @"DirectoryLocker.lock",
                @"hostfile",
                @"mtcagent.log",
                @"heartbeatReference.json",
                @"session.json",
                @"summary.bson",
                @"workflow.json",
                @"updatedInputs.json",
                };

            List<string> filesWrittenBeforeExecutionList = new List<string>();
            filesWrittenBeforeExecutionList.AddRange(inputFileList.ToArray());
            filesWrittenBeforeExecutionList.AddRange(clientSideCopiedInputFiles.ToArray());
            // Alternate inputs exist only remotely, so they go into the remote expected list, and
            // only when the client directory is not shared.
            if (!controller.SharedClientClusterDirectory)
            {
                AddAlternateClientSideTestFilesToList(controller, inputFileList);
            }

            List<string> initialDirectoryList = new List<string>();
            initialDirectoryList.AddRange(clientSideCopiedInputFiles.ToArray());
            initialDirectoryList.AddRange(clusterSideInputFiles.ToArray());

            if (TestbenchRunSet && controller.NoFileCopyOption)
            {
                initialDirectoryList.Add(controller.TestJobName + @".jobid");
            }


            // Optional client-side files: each is counted if present and never causes a failure.
            List<string> fileList = new List<string>();
            fileList.Add(@"UploadFileInfo.rsmxml");
            fileList.Add(@"cloudJobReport.html");
            //If the job id file matters (Documented feature in the RSM manual so do is included in the test).
            if (TestbenchRunSet)
            {
                fileList.Add(controller.TestJobName + @".jobid");
            }
            if (controller.SharedClientClusterDirectory)
            {
                fileList.Add(@"hostfile");
            }

            bool testSuccessful = false;

            try
            {
                List<string> extraFiles = clientDirectoryRelativeFiles.ToList();
                int expectedFileCount = 0;
                // GUID-named files are accepted and counted as expected.
                foreach (string clientDirectoryFile in clientDirectoryRelativeFiles)
                {
                    if (AdvancedTestingClient.FileNameIsGuid(clientDirectoryFile))
                    {
                        WriteMessage(controller, false, 2, true, SuccessfullyValidatedInputFileFormat, clientDirectoryFile);
                        expectedFileCount++;
                        extraFiles.Remove(clientDirectoryFile);
                    }
                }

                // Every file written before execution is required; the first missing one fails the
                // test and lists the directory.
                foreach (string initialFile in filesWrittenBeforeExecutionList.Select(x => x.Replace(@"\", @"/")))
                {
                    if (clientDirectoryRelativeFiles.Contains(initialFile, StringComparer.Ordinal))
                    {
                        WriteMessage(controller, false, 2, true, SuccessfullyValidatedInputFileFormat, initialFile);
                        expectedFileCount++;
                        extraFiles.Remove(initialFile);
                    }
                    else
                    {
                        WriteMessage(controller, true, 2, true, ValidationFileNotFoundFormat, initialFile);
                        WriteMessage(controller, true, 3, true, "FileList:");
                        foreach (var file in clientDirectoryRelativeFiles)
                            WriteMessage(controller, true, 4, true, "File: {0}", file);
                        return false;
                    }
                }

                //either this OR will publish to client the specified file in the job ID above otherwise.
                foreach (var definition in fileList.Select(x => x.Replace(@"\", @"/")))
                {
                    if (clientDirectoryRelativeFiles.Contains(definition, StringComparer.Ordinal))
                    {
                        WriteMessage(controller, false, 2, true, SuccessfullyValidatedInputFileFormat, definition);
                        expectedFileCount++;
                        extraFiles.Remove(definition);
                    }
                }

                // The listing is checked unless the job was aborted before it started running.
                if (controller.RuntimeOption != TestJobAction.Abort || ShouldFilesShouldBeProducedFromACancelledJob(controller))
                {
                    bool success = CheckDirectoryListingIsCorrect(Path.Combine(clientDirectory, DirectoryListingFileName),
                        inputFileList, initialDirectoryList, controller);
                    if (!success)
                    {
                        return false;
                    }
                    extraFiles.Remove(DirectoryListingFileName);
                }


                //handle the common failure situation
                if (CheckForCommonFailures(controller, downloadResult, finalStatus))
                {
                    return false;
                }



                int postSubmitFilesFound;
                // Adds the rank files found to the count, or fails on a missing or mismatched
                // pair.
                if (!CheckForDistributedMpiFiles(clientDirectory, controller, extraFiles, out postSubmitFilesFound))
                {
                    return false;
                }
                expectedFileCount += postSubmitFilesFound;

                // Jobs that were not aborted must bring back the output file and the listing, and
                // in some cases the exit-code file and the large outputs.
                if (controller.RuntimeOption != TestJobAction.Abort)
                {
                    expectedFileCount++;
                    if (!CheckForOutputFile(clientDirectory, BaseOutputSubdirectory, BaseOutputFileName, extraFiles, controller))
                    {
                        return false;
                    }

                    expectedFileCount++;
                    if (!CheckFileExistsAndWriteValidationStatement(Path.Combine(clientDirectory, DirectoryListingFileName),
                                                                    extraFiles, controller))
                    {
                        return false;
                    }

                    if ((controller.OutputFileHandler.Filtering == TestJobFileFiltering.Automatic) || (controller.NoFileCopyOption) ||
                        (controller.ExitCode != 0))
                    {
                        expectedFileCount++;
                        if (!CheckFileExistsAndWriteValidationStatement(Path.Combine(clientDirectory, MockSolverExitCodeFileExpected),
                                extraFiles, controller))
                        {
                            return false;
                        }
                    }

                    foreach (var additionalFile in controller.OutputFileHandler.FileDictionary)
                    {
                        switch (additionalFile.Key)
                        {
                            case TestJobFileSize.Medium:
                            case TestJobFileSize.Large:
                                if (additionalFile.Value > 0)
                                {
                                    // One large output per core, named _0_ through _{cores-1}_.
                                    for (int i = 0; i < controller.NumberOfCores; i++)
                                    {
                                        expectedFileCount++;
                                        if (
                                            !CheckFileExistsAndWriteValidationStatement(
                                                Path.Combine(clientDirectory,
                                                             BaseOutputLargeFileName +
                                                             SystemMessage.Format(OutputLargeFileAppendedFormat, i)),
                                                extraFiles, controller))
                                        {
                                            return false;
                                        }
                                    }
                                }
                                break;
                            case TestJobFileSize.Small:
                                break;
                            default:
                                throw new ArgumentException(@"TestJobFileSize had an unexpected value");
                        }
                    }
                }

                // Action-specific files on top of the common ones.
                switch (controller.RuntimeOption)
                {
                    case TestJobAction.None:
                        break;
                    case TestJobAction.Inquire:
                        if ((controller.OutputFileHandler.Filtering == TestJobFileFiltering.Automatic) || (controller.NoFileCopyOption))
                        {
                            expectedFileCount++;
                            if (!CheckForOutputFile(clientDirectory, BaseOutputSubdirectory, InquireOutputFileName, extraFiles, controller))
                            {
                                return false;
                            }
                        }

                        expectedFileCount++;
                        if (!CheckFileExistsAndWriteValidationStatement(
                                Path.Combine(clientDirectory, MockSolverInterruptCompleteFileExpected), extraFiles, controller))
                        {
                            return false;
                        }
                            
                        break;
                    case TestJobAction.Interrupt:
                        expectedFileCount++;
                        if (!CheckFileExistsAndWriteValidationStatement(
                                Path.Combine(clientDirectory, MockSolverInterruptCompleteFileExpected), extraFiles, controller))
                        {
                            return false;
                        }
                        break;
                    case TestJobAction.Abort:
                        if (ShouldFilesShouldBeProducedFromACancelledJob(controller))
                        {
                            expectedFileCount++;
                            if (!CheckForOutputFile(clientDirectory, BaseOutputSubdirectory, BaseOutputFileName, extraFiles, controller))
                            {
                                return false;
                            }
                            expectedFileCount++;
                            if (!CheckFileExistsAndWriteValidationStatement(Path.Combine(clientDirectory, DirectoryListingFileName),
                                    extraFiles, controller))
                            {
                                return false;
                            }
                        }
                        break;
                    default:
                        throw new ArgumentException(@"RuntimeOption is out of bounds.");
                }

                WriteMessage(controller, false, 1, true, @"FileList:");
                foreach (var file in clientDirectoryFiles)
                    WriteMessage(controller, false, 2, true, @"File: {0}", file);

                // The total must match exactly, so any unexpected file in the client directory
                // fails the test.
                if (clientDirectoryFiles.Length != expectedFileCount)
                {
                    WriteMessage(controller, true, 2, true, @"Expected {0} files in the client directory, but found {1}", expectedFileCount, clientDirectoryFiles.Length);
                    WriteMessage(controller, true, 3, true, "FileList:");
                    foreach (var file in clientDirectoryFiles)
                        WriteMessage(controller, true, 4, true, @"File: {0}", file);

                    if (extraFiles.Count > 0)
                    {
                        WriteMessage(controller, true, 3, true, @"ExtraFiles:");
                        foreach (var file in extraFiles)
                            WriteMessage(controller, true, 4, true, @"File: {0}", file);
                    }
                    return false;
                }
                WriteMessage(controller, false, 2, true, "Successfully Validated output file count of {0}", expectedFileCount);
                testSuccessful = true;
                return true;
            }
            finally
            {
                // Runs on every exit path, early returns included, so testbench mode always gets a
                // result file.
                if (TestbenchRunSet)
                    WriteTestbenchScenarioFile(testSuccessful, Results[controller.InstanceData], controller);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031", Justification = "Need to catch everything from the writing error.")]
        private void WriteTestbenchScenarioFile(bool success, ITestingClientAsyncResult result, TestJobController controller)
        {
            string scenarioLogPath = @"testbench.log";

            //look for a working directory and if there is one use it.
            string tbWorkingDirEnv = Environment.GetEnvironmentVariable(@"TB_WORKING_DIR");
            // Without TB_WORKING_DIR the log goes to the current working directory.
            if (tbWorkingDirEnv != null)
            {
                scenarioLogPath = Path.Combine(tbWorkingDirEnv, @"testbench.log");
            }

            const int maxRetries = 5;
            bool wroteFile = false;
            int retries = 0;
            // Up to 5 attempts with 500 ms after each failure; every exception is caught and
            // logged, and none reaches the validation caller.
            while (!wroteFile && retries < maxRetries)
            {
                try
                {
                    retries++;

                    // FileMode.Create truncates, so each job overwrites the log and only the last
                    // result remains.
                    using (FileStream stream = new FileStream(scenarioLogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        // The output has the form <SCENARIO ID="1"
                        // DESC="MockSolverTestingClient"><RESULT>PASSED</RESULT><PASS>...</PASS><TB_JOURNAL_COMPLETE
                        // /></SCENARIO>.
                        XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8)
                            {
                                Formatting = Formatting.Indented,
                                Indentation = 4,
                                IndentChar = ' '
                            };
                        writer.WriteStartElement(@"SCENARIO");
                        writer.WriteAttributeString(@"ID", @"1");
                        writer.WriteAttributeString(@"DESC", @"MockSolverTestingClient");
                        writer.WriteElementString(@"RESULT", success ? @"PASSED" : @"FAILED");
                        if (success)
                            writer.WriteElementString(@"PASS",
                                                      String.Format(CultureInfo.InvariantCulture,"MSTC passed with job name {0}", controller.TestJobName));
                        else
                        {
                            StringBuilder failureMessage = new StringBuilder();
                            failureMessage.AppendLine(String.Format(CultureInfo.InvariantCulture, "MSTC failed with job name {0}", controller.TestJobName));
                            foreach (string message in result.Messages)
                            {
                                failureMessage.AppendLine(message);
                            }
                            writer.WriteElementString(@"ERROR", failureMessage.ToString());
                        }
                        writer.WriteStartElement(@"TB_JOURNAL_COMPLETE");
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.Flush();
                        writer.Close();
                    }
                    WriteMessage(controller, false, 2, true, @"Finished writing {0}", scenarioLogPath);

                    // The existence check is the only confirmation; a missing file is retried like
                    // any other error.
                    if (File.Exists(scenarioLogPath))
                        wroteFile = true;
                    else
                    {
                        throw new InvalidDataException(@"File " + scenarioLogPath + @" was written, but could not be validated.");
                    }
                }
                catch (Exception ex)
                {
                    WriteMessage(controller, true, 2, true, @"Exception writing {0}: {1}", scenarioLogPath, ex.Message);
                    Console.Error.WriteLine(@"Exception writing {0}: {1}", scenarioLogPath, ex.Message);
                    wroteFile = false;
                    Thread.Sleep(500);
                }
            }
        }

        private static void AddAlternateClientSideTestFilesToList(TestJobController controller, List<string> filesOnlyRequiredToBePresentRemotely)
        {
            //need to add our alternate client side directories to the common client file list so that things don't freak out down the line
            if (controller.AlternateClientSideTestDirectories.Any())
            {
                for (int i = 0; i < controller.AlternateClientSideTestDirectories.Count; i++)
                {
                    // Names are mangled with an empty directory, so they are relative to the
                    // remote job directory root.
                    filesOnlyRequiredToBePresentRemotely.Add(controller.InputFileHandler.MangleBaseNameWithOptions(SystemMessage.Format(BaseInputFilePatternForAlternateUploadDirectory, i), ""));
                }
            }
            
        }

        private bool CheckDirectoryListingIsCorrect(string fullPathToListingFile, 
                    List<string> expectedFiles, List<string> optionalFiles, TestJobController controller)
        {
            bool failedValidation = false;
            // The transfer-testing names are appended to the caller's list, so the list passed in
            // is changed.
            foreach (KeyValuePair<TestJobFileSize, int> pair in controller.InputFileHandler.FileDictionary)
            {
                switch (pair.Key)
                {
                    case TestJobFileSize.Small:
                        if (pair.Value > 1)
                        {
                            for (int i = 1; i <= pair.Value; i++)
                            {
                                expectedFiles.Add(BaseInputFileTransferTestingName + i.ToString());
                            }
                        }
                        break;
                    case TestJobFileSize.Medium:
                    case TestJobFileSize.Large:
                        if (pair.Value > 0)
                        {
                            for (int i = 1; i <= pair.Value; i++)
                            {
                                expectedFiles.Add(BaseInputFileTransferTestingName + i.ToString());
                            }
                        }
                        break;
                    default:
                        throw new ArgumentException(@"InputFileHandler has values out of the expected range");
                }
            }

            if (!File.Exists(fullPathToListingFile))
            {
                WriteMessage(controller, false, 2, true, ValidationFileNotFoundFormat, fullPathToListingFile);
                return false;
            }

            // The listing has one relative path per line, compared ordinally and so
            // case-sensitively.
            string[] fileContent = File.ReadAllLines(fullPathToListingFile);

            foreach (string expectedInput in expectedFiles.Select(x => x.Replace(@"\", @"/").TrimStart('/')))
            {
                if (!fileContent.Contains(expectedInput, StringComparer.Ordinal))
                {
                    WriteMessage(controller, true, 2, true, @"Expected Input file not found: {0}.", expectedInput);

                    failedValidation = true;
                }
                else
                {
                    WriteMessage(controller, false, 2, true, SuccessfullyValidatedRemoteFileFormat, expectedInput);
                }
            }

            // The allowed line count is the expected files plus GUID lines plus optional files
            // present: 3 expected, 1 GUID and 2 optional give 6 lines.
            int expectedFileCount = expectedFiles.Count;
            //can't know for sure if storage system will publish the job id files so its acceptable to be published.
            foreach (string line in fileContent)
            {
                if (AdvancedTestingClient.FileNameIsGuid(line))
                {
                    WriteMessage(controller, false, 2, true, SuccessfullyValidatedRemoteFileFormat, line);
                    expectedFileCount++;
                }
            }
            foreach (string optional in optionalFiles)
            {
                if (fileContent.Contains(optional, StringComparer.Ordinal))
                {
                    expectedFileCount++;
                    WriteMessage(controller, false, 2, true, SuccessfullyValidatedRemoteFileFormat, optional);
                }
            }
            if (fileContent.Length != expectedFileCount)
            {
                WriteMessage(controller, true, 2, true, @"Expected {0} files in the remote directory, but found {1}", expectedFileCount, fileContent.Length);
                failedValidation = true;
            }
            else
            {
                WriteMessage(controller, false, 2, true, @"Successfully validated remote input file count of {0}", expectedFileCount);
            }

            if (failedValidation)
            {
                WriteMessage(controller, true, 3, true, "FileList:");
                foreach (var file in fileContent)
                    WriteMessage(controller, true, 4, true, @"File: {0}", file);
            }
            return !failedValidation;
        }

        #region // Methods for validating ExitCode failures

        private bool CheckForDistributedMpiFiles(string clientDirectory, TestJobController controller, List<string> extraFiles, out int additionalFileCount)
        {
            additionalFileCount = 0;
            int numCores = controller.NumberOfCores;
            // Rank files are not checked when the abort came before running, or when a failing
            // exit code is expected and the directory is not shared.
            if (controller.RuntimeOption == TestJobAction.Abort)
            {
                if (!ShouldFilesShouldBeProducedFromACancelledJob(controller))
                    return true;
            }
            else if ((controller.ExitCode != 0) && (! controller.SharedClientClusterDirectory))
            {
                return true;
            }
            if (numCores > 1)
            {
                List<string> baseNames = GetBasicMockSolverOutputDataFileNames(numCores);
                // The expected copy is checked first. With local scratch, missing files are logged
                // but not counted as failures, and the pair is skipped.
                for (int i = 0; i < baseNames.Count; i += 2)
                {
                    string fileName2 = Path.Combine(clientDirectory, baseNames[i + 1]);
                    if (!File.Exists(fileName2))
                    {
                        if (!controller.LocalScratchOption)
                        {
                            WriteMessage(controller, true, 2, true, ValidationFileNotFoundFormat, fileName2);
                            return false;
                        }
                        WriteMessage(controller, false, 2, true, ValidationFileNotFoundFormat, fileName2);
                        continue;
                    }
                    ++additionalFileCount;
                    string fileName1 = Path.Combine(clientDirectory, baseNames[i]);
                    if (!File.Exists(fileName1))
                    {
                        if (!controller.LocalScratchOption)
                        {
                            WriteMessage(controller, true, 2, true, ValidationFileNotFoundFormat, fileName1);
                            return false;
                        }
                        WriteMessage(controller, false, 2, true, ValidationFileNotFoundFormat, fileName1);
                        continue;
                    }
                    ++additionalFileCount;

                    string fileString1 = File.ReadAllText(fileName1);
                    string fileString2 = File.ReadAllText(fileName2);
                    // Contents must match exactly.
                    if (fileString1 != fileString2)
                    {
                        WriteMessage(controller, true, 2, true, @"Test validation failed, File does not match with expected output {0} \r\n {1} \r\n {2}"
                            , fileName1, fileString1, fileString2);
                        return false;
                    }
                    // Extends the validated-file format with a second placeholder for the expected
                    // file's name.
                    WriteMessage(controller, false, 2, true, SuccessfullyValidatedOutputFileFormat + @" with expected values from: {1}",
                                 Path.GetFileName(fileName1), Path.GetFileName(fileName2));
                    extraFiles.Remove(Path.GetFileName(fileName1));
                    extraFiles.Remove(Path.GetFileName(fileName2));
                }
            }
            return true;
        }

        private static bool ShouldFilesShouldBeProducedFromACancelledJob(TestJobController controller)
        {
            // Abort tests must set a timing option; None throws rather than guessing.
            switch (controller.TimingOption)
            {
                case TestJobActionTiming.None:
                    throw new ArgumentException(@"Must define a timing option when specifying cancel.");
                case TestJobActionTiming.DuringSubmit:
                case TestJobActionTiming.AfterSubmit:
                    //during submit we don't want ANY of the files produced because the job cancellation
                    //just eliminates it totally.
                    return false;
                case TestJobActionTiming.AfterRunning:
                    return true;
                default:
                    throw new ArgumentException(@"controller timing option not valid.");
            }
        }

        private bool CheckForCommonFailures(TestJobController controller, IDownloadResult downloadResult, IJobStatus finalStatus)
        {
            // Abort during submit returns no download result or status, so there is nothing to
            // check. On every other path both arguments must be non-null.
            if ((controller.RuntimeOption == TestJobAction.Abort) && (controller.TimingOption == TestJobActionTiming.DuringSubmit)
                && (downloadResult == null) && (finalStatus == null))
            {
                //abort during submit has no relevant failure cases.
                return false;
            }
            
  
            //handle the common failure situation
            if (!downloadResult.Successful)
            {
                WriteMessage(Results[controller.InstanceData], true, 3, true, "Download result failed.");
                return true;
            }
            
            // A non-zero exit code expects a failed status, and the remaining status checks are
            // skipped.
            if (controller.ExitCode != 0)
            {
                if (! finalStatus.Failed)
                {
                    WriteMessage(Results[controller.InstanceData], true, 3, true, "Job Status was expected to be failed but was not.");
                    return true;
                }
                //Do nothing, failed job doesn't have expected files merged back yet.
                return false;
            }

            //look at scheduler mode to see if its success or failure that is expected.
            if ((controller.RuntimeOption == TestJobAction.None) ||
                (controller.RuntimeOption == TestJobAction.Inquire) ||
                (controller.RuntimeOption == TestJobAction.Interrupt))
            {
                // These actions all expect the job to finish successfully.
                if (!finalStatus.Successful)
                {
                    WriteMessage(Results[controller.InstanceData], true, 3, true, "Job Status was expected to be successful but was not.");
                    return true;
                }
            }
            if (controller.RuntimeOption == TestJobAction.Abort && !finalStatus.Aborted)
            {
                WriteMessage(Results[controller.InstanceData], true, 3, true, "Job Status was expected to be aborted but was not.");
                return true;
            }
            return false;
        }
        #endregion

        public void WriteMessage(TestJobController controller, bool error, int indentLevel, bool addPrefix, string messageFormat, params object[] parameters)
        {
            // Looks up the result through InstanceData, so it works only after the result is added
            // to Results.
            WriteMessage(Results[controller.InstanceData], error, indentLevel, addPrefix, messageFormat, parameters);
        }

        /// <summary>
        /// Indentation is 2 spaces plus 4 per level, so level 2 gives 10 spaces. With the prefix
        /// flag a bracketed MM/dd/yy HH:mm:ss timestamp comes first.
        /// </summary>
        public static void WriteMessage(ITestingClientAsyncResult result, bool error, int indentLevel, bool usingNestingLevelMessages, 
                                        string messageFormat, params object[] args)
        {
            string message = SystemMessage.Format(messageFormat, args);

            string indentation = @"  ";
            for (int i = 0; i < indentLevel; i++)
            {
                indentation += @"    ";
            }

            string prefix = usingNestingLevelMessages ? @"[" + DateTime.Now.ToString(@"MM/dd/yy HH:mm:ss",CultureInfo.InvariantCulture) + @"]" : String.Empty;
            string errorTag = error ? @"++ERROR++" : String.Empty;
            message = SystemMessage.Format(prefix + indentation + errorTag + message);

            // Errors and other messages go to the same list; only the ++ERROR++ tag tells them
            // apart.
            if (error)
                result.Messages.Add(message);
            else
                result.Messages.Add(message);
        }

        #region // IDispose Members

        /// <summary>
        /// Public wrapper to dispose the tracked results safely.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of the tracked async results.  Uses the disposing
        /// variable to check for standard execution.
        /// </summary>
        /// <param name="disposing">disposing determines if the dispose process is unmanaged, if false the method should never execute.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Disposes every tracked result; the list itself is not cleared.
            if (disposing && (Results != null))
            {
                foreach (var result in Results)
                {
                    result.Dispose();
                }
            }
        }

        #endregion // IDispose Members
    }
}
