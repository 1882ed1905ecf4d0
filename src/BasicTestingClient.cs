using System;
using System.Collections.Generic;

using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.gRPC.Utilities;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

using IO = System.IO;

namespace Melmedex.Rsm.TestingClients
{
    /// <summary>
    /// The client part of the server test.
    /// </summary>
    public class BasicTestingClient : ITestingClient
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public BasicTestingClient()
            : this(GrpcUtilities.CreateDefaultContext())
        {
        }

        /// <summary>
        /// Constructor with context.
        /// </summary>
        public BasicTestingClient(IUserContext context)
        {
            // Every async result this class creates gets this context, so all jobs from one
            // instance run under the same user and service host.
            _context = context;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Submit a job and wait until done.
        /// </summary>
        /// <returns>True if job Ok, false otherwise.</returns>
        public bool SubmitJobAndWait(string jobName, string jobType, string queue, string clientDirectory,
            string template)
        {
            // The using block disposes the async result as soon as WaitForCompletion returns, so
            // callers of this overload never hold it and only get the boolean outcome.
            using (var res = SubmitJobAsync(jobName, jobType, queue, clientDirectory, template))
            {
                return res.WaitForCompletion();
            }
        }

        /// <summary>
        /// Submit a job asynchronously.
        /// </summary>
        /// <returns>An object encapsulating all necessary information about the asynchronous operation.</returns>
        public ITestingClientAsyncResult SubmitJobAsync(string jobName, string jobType, string queue,
            string clientDirectory, string template)
        {
            // Only null is rejected here; an empty queue string goes on into the destination
            // definition, unlike TestFullJobDefinition, which rejects both null and empty.
            if (queue == null)
                throw new ArgumentNullException("destination");

            // Individual job information, using job type passed in as argument
            var info = new JobDataDefinition(jobName, jobType, jobName, template, clientDirectory);
            var job = new FullJobDefinition(new JobDestinationDefinition(queue), info,
                new JobFileHandlingDefinition(true, true));

            // No runtime action and no timing option, which matches the no-op intermediate
            // callback below; the client directory is always cleaned up for this overload.
            var controller = new TestJobController(TestJobType.Normal, 1, 0, new TestFileHandler(),
                new TestFileHandler(),
                TestJobAction.None, TestJobActionTiming.None, TestJobCleanupOption.Always);
            // The three delegates run in this order: intermediate action, pre-finalize cleanup,
            // final validation. Final validation reuses the basic check, which wants test.out in
            // clientDirectory.
            var result = new TestingClientAsyncResult(_context, job, clientDirectory, controller,
                NoIntermediateActionOrValidation,
                DoNothing,
                BasicTestValidateResultClientDirectory);
            // The task is started before returning, so the caller gets a result that is already
            // running and must dispose it.
            result.StartTask();
            return result;
        }


        /// <summary>
        /// Perform the basic client test asynchronously.
        /// </summary>
        /// <returns>An object encapsulating all necessary information about the asynchronous operation.</returns>
        public ITestingClientAsyncResult BasicTestAsync(string queue, string rootTemporaryClientDirectory)
        {
            // Defaults to cleaning up the client directory afterwards.
            return BasicTestAsync(queue, rootTemporaryClientDirectory, true);
        }

        /// <summary>
        /// Perform the basic client test asynchronously, with the option to leave
        /// the client directory after cleanup.
        /// </summary>
        /// <returns>An object encapsulating all necessary information about the asynchronous operation.</returns>
        public ITestingClientAsyncResult BasicTestAsync(string queue, string rootTemporaryClientDirectory,
            bool cleanUpClientDirectory)
        {
            string clientDirectory;
            // TestFullJobDefinition creates a fresh, randomly named directory under the root and
            // writes the test inputs into it; the same path goes to the async result so validation
            // reads the directory the inputs were written to.
            var job = TestFullJobDefinition(queue, rootTemporaryClientDirectory, out clientDirectory);

            var controller = new TestJobController(TestJobType.Normal, 1, 0, new TestFileHandler(),
                new TestFileHandler(),
                TestJobAction.None, TestJobActionTiming.None,
                cleanUpClientDirectory ? TestJobCleanupOption.Always : TestJobCleanupOption.Never);

            var result = new TestingClientAsyncResult(_context, job, clientDirectory, controller,
                NoIntermediateActionOrValidation,
                DoNothing,
                BasicTestValidateResultClientDirectory);
            result.StartTask();
            return result;
        }

        /// <summary>
        /// Perform the basic client test.
        /// </summary>
        /// <returns>Success of the operation.</returns>
        public bool BasicTestAndWait(string queue, string rootTemporaryClientDirectory)
        {
            return BasicTestAndWait(queue, rootTemporaryClientDirectory, true);
        }

        /// <summary>
        /// Perform the basic client test and wait, with the option to leave
        /// the client directory after cleanup.
        /// </summary>
        /// <returns>Success of the operation.</returns>
        public bool BasicTestAndWait(string queue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory)
        {
            using (var result = BasicTestAsync(queue, rootTemporaryClientDirectory, cleanUpClientDirectory))
            {
                return result.WaitForCompletion();
            }
        }

        /// <summary>
        /// Perform the upload big files or download big files asynchronously.
        /// </summary>
        /// <returns>An object encapsulating all necessary information about the asynchronous operation.</returns>
        public ITestingClientAsyncResult BigFileTestAsync(string queue, string rootTemporaryClientDirectory,
            long bigFileSizeInMegabytes)
        {
            return BigFileTestAsync(queue, rootTemporaryClientDirectory, true, bigFileSizeInMegabytes);
        }

        /// <summary>
        /// Perform the upload big files or download big files asynchronously with the option to leave the client
        /// directory after cleanup.
        /// </summary>
        /// <returns>An object encapsulating all necessary information about the asynchronous operation.</returns>
        public ITestingClientAsyncResult BigFileTestAsync(string queue, string rootTemporaryClientDirectory,
            bool cleanUpClientDirectory, long bigFileSizeInMegabytes)
        {
            // This is the number of megabytes specified in the Tool.xml file and the 
            // use of decimal point numbers in the submit/script argument:
            //			<arg name="file">
            //				<string>input1.bin</string>
            //				<pub>copy /infile:%InputFile% -outfile:%OutputFile% filesize:%InputFile%</pub>
            //			</arg>
            long bigFileSize = bigFileSizeInMegabytes * 1000000;

            // A zero size takes TestFullJobDefinition's basic-job path, because that method tests
            // only for non-zero bytes.
            string clientDirectory;
            var job = TestFullJobDefinition(queue, rootTemporaryClientDirectory, out clientDirectory,
                bigFileSize);

            var controller = new TestJobController(TestJobType.Normal, 1, 0, new TestFileHandler(),
                new TestFileHandler(),
                TestJobAction.None, TestJobActionTiming.None,
                cleanUpClientDirectory ? TestJobCleanupOption.Always : TestJobCleanupOption.Never);

            // This is the expected size of the output.out file after the copy/infile:%InputFile% -outfile:%OutputFile%
            // command executes - in bytes.
            controller.BigFileTestSize = bigFileSize;

            // The final validation reads BigFileTestSize from this same controller, so that value
            // has to be set before StartTask runs the job. The expected size uses decimal
            // megabytes: 5 MB gives 5,000,000 bytes, not 5,242,880.
            var result = new TestingClientAsyncResult(_context, job, clientDirectory, controller,
                NoIntermediateActionOrValidation,
                DoNothing,
                BigFileTestValidateResultClientDirectory);
            result.StartTask();
            return result;
        }

        /// <summary>
        /// Test job with big file(s).
        /// </summary>
        public bool BigFileTestAndWait(string queue, string rootTemporaryClientDirectory, long bigFileSizeInMegabytes)
        {
            return BigFileTestAndWait(queue, rootTemporaryClientDirectory, true, bigFileSizeInMegabytes);
        }

        /// <summary>
        /// Test job with big file(s) and wait, with the option to leave
        /// the client directory after cleanup.
        /// </summary>
        public bool BigFileTestAndWait(string queue, string rootTemporaryClientDirectory,
            bool cleanUpClientDirectory, long bigFileSizeInMegabytes)
        {
            // Upload and download big file(s)
            using (
                var result = BigFileTestAsync(queue, rootTemporaryClientDirectory, cleanUpClientDirectory,
                    bigFileSizeInMegabytes))
            {
                return result.WaitForCompletion();
            }
        }

        /// <summary>
        /// Return the file paths for the test client directory.
        /// </summary>
        /// <param name="queue">Id of queue to use.</param>
        /// <param name="rootTemporaryClientDirectory">Root temporary client directory.</param>
        /// <param name="clientDirectory">Output client directory.</param>
        /// <param name="bigFileSizeInBytes">Optional size of big file.</param>
        /// <returns>A job defintion.</returns>
        public FullJobDefinition TestFullJobDefinition(string queue, string rootTemporaryClientDirectory,
            out string clientDirectory, long bigFileSizeInBytes = 0)
        {
            // Null and empty are both rejected, and both are reported as ArgumentNullException.
            if (string.IsNullOrEmpty(queue))
            {
                throw new ArgumentNullException("queue");
            }

            // CreateNewClientDirectory returns the unexpanded path, so it is expanded here before
            // files are written. A null subdir means a random name, so every call gets a new
            // directory.
            clientDirectory = PathHelper.ExpandEnvironmentVariables(CreateNewClientDirectory(rootTemporaryClientDirectory, null));
            // Any non-zero size, negative included, selects the big-file definition; only zero
            // gives the normal job.
            if (bigFileSizeInBytes != 0)
            {
                return BigFileTestJobDefinition(queue, clientDirectory, bigFileSizeInBytes);
            }

            // Normal job
            return BasicTestJobDefinition(queue, clientDirectory);
        }

        /// <summary>
        /// Validate the client directory after a test application has run.
        /// </summary>
        public bool ValidateTestResult(string clientDirectory, IDownloadResult downloadResult,
            IJobStatus finalStatus, TestJobController controller)
        {
            // Same rule as TestFullJobDefinition: a zero BigFileTestSize means the basic job, so a
            // controller built for one test is validated by the matching check.
            if (controller.BigFileTestSize != 0)
                return BigFileTestValidateResultClientDirectory(clientDirectory, downloadResult, finalStatus, controller);
            else
                return BasicTestValidateResultClientDirectory(clientDirectory, downloadResult, finalStatus, controller);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Return the job definition for the normal job test case.
        /// </summary>
        private static FullJobDefinition BasicTestJobDefinition(string queue, string originalClientDirectory)
        {
            // Files are written under the expanded path, but originalClientDirectory, not the
            // expanded one, goes into the job data below.
            string clientDirectory = PathHelper.ExpandEnvironmentVariables(originalClientDirectory);

            // Create some some files in the client directory proper.
            FileUtilities.CreateTestFile(IO.Path.Combine(clientDirectory, StandardTestInputFileName),
                Message.Format("This file is input for an RSM server test"), 1);
            // The second input has spaces and mixed case in its name, so the transfer has to
            // handle both.
            FileUtilities.CreateTestFile(IO.Path.Combine(clientDirectory, StandardTestInputFileNameWithSpaces),
                Message.Format("This file is input for an RSM server test"), 1);

            // Create a file in the first level subdirectory "testdir"
            string level1Directory = CreateNewClientDirectory(clientDirectory, "testdir");
            // The subdirectory is named "testdir" rather than random; Directory.CreateDirectory
            // succeeds even if it already exists.
            FileUtilities.CreateTestFile(IO.Path.Combine(level1Directory, StandardTestInputFileName),
                Message.Format("This file is input for an RSM server test"), 1);

            // Copy test configuration file into client directory
            IO.File.Copy(IO.Path.Combine(ApplicationConfiguration.RsmXmlDirectoryPath, BasicTestCommandsXmlFileName),
                IO.Path.Combine(clientDirectory, "commands.xml"));

            // Individual job information, using job type "SERVERTEST" as argument
            var info = new JobDataDefinition(queue + " Test Job", "SERVERTEST", "RSMTest", "SERVERTEST", 
                                             originalClientDirectory);
            // A single "*" pattern in each list, so this test does not need per-file patterns.
            var fileHandling = new JobFileHandlingDefinition(new List<string> {"*"}, new List<string> {"*"});
            return new FullJobDefinition(null, new JobDestinationDefinition(queue), info, fileHandling);
        }

        /// <summary>
        /// Return the job definition for the test of upload big file and download file cases.
        /// </summary>
        private static FullJobDefinition BigFileTestJobDefinition(string queue, string clientDirectory,
                                                                  long testFileSizeInBytes)
        {
            // Create an input file of a specific size so that we can test the raw file 
            // upload/ download speed
            FileUtilities.CreateTestFile(IO.Path.Combine(clientDirectory, StandardTestInputFileName),
                Message.Format("This file is input for an RSM server test"), testFileSizeInBytes);

            // Copy configuration file (with the command definition) into client directory
            IO.File.Copy(
                IO.Path.Combine(ApplicationConfiguration.RsmXmlDirectoryPath, BigFileTestCommandsXmlFileName),
                IO.Path.Combine(clientDirectory, "commands.xml"));

            // Individual job information, using job type "SERVERTEST" as argument
            var info = new JobDataDefinition(queue + " Test Job - Big File", "SERVERTEST", "RSMTest-Big",
                                             "SERVERTEST", clientDirectory);
            // Same "*" lists as the basic job; only the input file size and the commands file
            // differ.
            var fileHandling = new JobFileHandlingDefinition(new List<string> {"*"}, new List<string> {"*"});
            return new FullJobDefinition(null, new JobDestinationDefinition(queue), info, fileHandling);
        }

        /// <summary>
        /// Create an empty directory for the client to use for writing files before transferring them all to the
        /// server.
        /// </summary>
        internal static string CreateNewClientDirectory(string rootTemporaryClientDirectory, string subdir, 
                                                        bool preview = false)
        {
            // A null or empty root falls back to the user temp directory.
            if (String.IsNullOrEmpty(rootTemporaryClientDirectory))
            {
                rootTemporaryClientDirectory = ApplicationConfiguration.UserTempDirectory;
            }

            // Use the fully expanded path because even though working dir works with unexpanded env vars, rsm log
            // directory fails.
            string rootFullPath = PathHelper.ExpandEnvironmentVariables(rootTemporaryClientDirectory);

            // Only the root is checked. A missing root throws rather than being created, so
            // callers must supply an existing directory.
            if (!IO.Directory.Exists(rootFullPath))
            {
                throw new IO.DirectoryNotFoundException(SystemMessage.Format("Directory does not exist : {0}",
                    rootFullPath));
            }

            string useSubdir = subdir;
            if (String.IsNullOrEmpty(subdir))
            {
                // Path.GetRandomFileName gives a new random name of the form "xxxxxxxx.xxx" on
                // each call, so repeated calls do not collide.
                useSubdir = IO.Path.GetRandomFileName();
            }

            // Well, if we try to create the root directory, which really should exist already, we should handle
            // exception. But if we have already validated that it exits, we can run on and just return the expected
            // path
            if (!preview)
            {
                // With preview set, the path is computed but nothing is created;
                // Directory.CreateDirectory is a no-op for an existing directory, so fixed names
                // can be reused.
                IO.Directory.CreateDirectory(IO.Path.Combine(rootFullPath, useSubdir));
            }

            // But we return the unexpanded path, just in case that is what has symbolic meaning for what the caller
            // does with the return. We hope this doesn't break anything
            return IO.Path.Combine(rootTemporaryClientDirectory, useSubdir);
        }

        /// <summary>
        /// Validate the client directory after the basic test has run.
        /// </summary>
        private static bool BasicTestValidateResultClientDirectory(string clientDirectory,
            IDownloadResult downloadResult, IJobStatus finalStatus, TestJobController controller)
        {
            // Check result directory contains expected files.
           return !CheckForCommonFailures(downloadResult, finalStatus)
                    && IO.File.Exists(IO.Path.Combine(clientDirectory, "test.out")); 
        }

        /// <summary>
        /// Do nothing for basic job test.
        /// </summary>
        /// <param name="clientDirectory">Directory to validate</param>
        /// <param name="fullJobDefinition">Job definition</param>
        /// <param name="client">The RSM interaction client</param>
        /// <param name="actionAndValidationInfo">Parameter for testing; not used.</param>
        /// <returns>The outcome of the check.</returns>
        private static bool NoIntermediateActionOrValidation(string clientDirectory, FullJobDefinition fullJobDefinition,
            IInteractionClient client, TestJobController actionAndValidationInfo)
        {
            return true;
        }

        /// <summary>
        /// Do nothing.
        /// </summary>
        private static void DoNothing(string clientDirectory, object actionInfo)
        {
        }

        /// <summary>
        /// Validate the client directory after a big file test application has run.
        /// </summary>
        private static bool BigFileTestValidateResultClientDirectory(string clientDirectory,
                                                                     IDownloadResult downloadResult,
                                                                     IJobStatus finalStatus,
                                                                     TestJobController controller)
        {
            // A failed download or failed job status ends validation before copy.out is inspected.
            if (CheckForCommonFailures(downloadResult, finalStatus))
            {
                return false;
            }

            // Check if downloaded big file  has right size.
            string bigFileOutputFile = IO.Path.Combine(clientDirectory, "copy.out");

            // A missing copy.out counts as failure rather than throwing from FileInfo.
            if (!IO.File.Exists(bigFileOutputFile))
            {
                return false;
            }

            var info = new IO.FileInfo(bigFileOutputFile);
            // Exact byte equality: for 2 MB the file must be exactly 2,000,000 bytes.
            return info.Length == controller.BigFileTestSize;
        }

        private static bool CheckForCommonFailures(IDownloadResult downloadResult, IJobStatus finalStatus)
        {
            // A missing download result is not treated as a failure here, so the file checks alone
            // decide the outcome.
            if (downloadResult == null)
                return false;

            // The same applies to a missing final status.
            if (finalStatus == null)
                return false;

            // Check for overall failure.
            return !downloadResult.Successful || finalStatus.Failed;
        }

        /// <summary>
        /// Check the submission arguments.
        /// </summary>
        protected virtual void ValidateSubmitArguments(JobDestinationDefinition destination, string extraArg)
        {
            // Only the destination is checked; extraArg is not inspected.
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
        }

        #endregion

        #region Private fields

        /// <summary>
        /// The test commands for basic test case with all commands that can be done on the server.
        /// </summary>
        private const string BasicTestCommandsXmlFileName = "serverTestCommands.xml";

        /// <summary>
        /// The test commands for big file upload and download.
        /// </summary>
        private const string BigFileTestCommandsXmlFileName = "serverTestCommands_BFT.xml";

        /// <summary>
        /// Input file for testing
        /// </summary>
        private const string StandardTestInputFileName = "tEsT.in";

        /// <summary>
        /// Input file with spaces in its name - used in basic test
        /// </summary>
        private const string StandardTestInputFileNameWithSpaces = "tEst WiTh sPaCe.in";

        /// <summary>
        /// User interaction context.
        /// </summary>
        private IUserContext _context;

        #endregion
    }
}
