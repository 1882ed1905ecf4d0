using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Client.CommandsXml;
using Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.TestingClients
{
    /// <summary>
    /// Contains informaiton about the job to run through the MockSolver etc.
    /// </summary>
    public class TestJobController
    {
        /// <summary>
        /// Both delays are read once, when the type is first used, and are shared by every
        /// instance. Changes to the setting after that are not picked up.
        /// </summary>
        private static readonly int AfterRunningDelay =
            AppSettingsConfiguration.ClientSettings.TryGet("MockSolverTestingClientRunningDelaySeconds", 30);
        /// <summary>
        /// With no setting, the client does not wait after an action.
        /// </summary>
        private static readonly int AfterActionDelay =
            AppSettingsConfiguration.ClientSettings.TryGet("MockSolverTestingClientAfterActionDelaySeconds", 0);

        /// <summary>
        /// Default constructor for a job that will simply run through a file transfer and then clean up
        /// </summary>
        public TestJobController()
        {
            // The sleep and after-action times are not set here, so they stay 0. Only the full
            // constructor runs the action and timing validation.
            NumberOfCores = 1;
            ExitCode = 0;
            InputFileHandler = new TestFileHandler();
            OutputFileHandler = new TestFileHandler();
            TestType = TestJobType.Normal;
            RuntimeOption = TestJobAction.None;
            TimingOption = TestJobActionTiming.None;
            CleanupOption = TestJobCleanupOption.AfterSuccess;
        }

        /// <summary>
        /// Constructor for mocksolver jobs
        /// </summary>
        /// <param name="testType">Whether to run normal, serial or parallel</param>
        /// <param name="numberOfCores">How many cores to use</param>
        /// <param name="exitCode">an arbitrary value to return when complete</param>
        /// <param name="inputFileHandler">Which input files to use</param>
        /// <param name="outputFileHandler">Which output files to create</param>
        /// <param name="actionOption">Whether to perform an explicit action during the job</param>
        /// <param name="timingOption">If so, when to perform the action during the job</param>
        /// <param name="cleanupOption">Whether to delete the client files after the job is finished</param>
        public TestJobController(TestJobType testType, int numberOfCores, int exitCode,
            TestFileHandler inputFileHandler, TestFileHandler outputFileHandler, TestJobAction actionOption,
            TestJobActionTiming timingOption, TestJobCleanupOption cleanupOption)
        {
            TestType = testType;
            NumberOfCores = numberOfCores;
            InputFileHandler = inputFileHandler;
            OutputFileHandler = outputFileHandler;
            RuntimeOption = actionOption;
            TimingOption = timingOption;
            CleanupOption = cleanupOption;
            ExitCode = exitCode;
            // This must run last, because it throws on an invalid action and timing pair and fills
            // the sleep times. No object is returned on a throw, so the earlier assignments are
            // never seen.
            SetVariablesForSpecificJobRunOptionsAndCheckValidity(actionOption, timingOption);
        }

        /// <summary>
        /// This chains to the default constructor so that the handlers, job type and options get
        /// their defaults before cores, application and arguments are set.
        /// </summary>
        internal TestJobController(int numberOfCores, string application, string arguments) : this()
        {
            this.NumberOfCores = numberOfCores;
            this.Application = new Application(application);
            // Each element produced by ConvertibleList becomes one Argument, in the same order.
            this.Arguments = new ConvertibleList(arguments).Select(x => new Argument(x)).ToList();
        }

        /// <summary>
        /// The user context for this job to run under
        /// </summary>
        /// <remarks>
        /// Can be null if no impersonation is desired (testing against a cluster on the local box)
        /// </remarks>
        public IUserContext UserContext { get; set; }

        /// <summary>
        /// How many cores to allocate to this job
        /// </summary>
        public int NumberOfCores { get; private set; }

        /// <summary>
        /// The exit code to reutrn
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// The input files to use
        /// </summary>
        public TestFileHandler InputFileHandler { get; private set; }

        /// <summary>
        /// The output files to create
        /// </summary>
        public TestFileHandler OutputFileHandler { get; private set; }

        /// <summary>
        /// Whether to run a normal, serial or parallel test job
        /// </summary>
        public TestJobType TestType { get; private set; }   

        /// <summary>
        /// The job run option
        /// </summary>
        public TestJobAction RuntimeOption { get; private set; }

        /// <summary>
        /// The timing of the job run option selected.
        /// </summary>
        public TestJobActionTiming TimingOption { get; private set; }

        /// <summary>
        /// Whether to delete the client job directory (useful for debugging)
        /// </summary>
        public TestJobCleanupOption CleanupOption { get; private set; }  

        internal Application Application { get; private set; }
        internal List<Argument> Arguments { get; private set; }

        /// <summary>
        /// How long to sleep after running in the client
        /// </summary>
        public int ClientAfterRunningTime { get; private set; }

        /// <summary>
        /// How long to wait after every action in the client
        /// </summary>
        public int ClientSleepTimeAfterAction { get; private set; }   

        /// <summary>
        /// How long the job should sleep
        /// </summary>
        public int SolverSleepTime { get; private set; }

        /// <summary>
        /// Whether to bypass file upload and download
        /// </summary>
        public bool NoFileCopyOption { get; set; }

        /// <summary>
        /// Whether the client and cluster share the file system and therefore the dle doesn't need to be copied
        /// </summary>
        public bool SharedClientClusterDirectory { get; set; }

        /// <summary>
        /// Whether we are using a local scratch
        /// </summary>
        public bool LocalScratchOption { get; set; }


        /// <summary>
        /// Used when auto-generating job folders, sometimes in harder tests we need to generate more in the cluster 
        /// directory than the client directory
        /// </summary>
        internal IList<string> AlternateClientSideTestDirectories { get; set; } = new List<string>();

        /// <summary>
        /// The instance data to attach to this job
        /// </summary>
        internal int InstanceData { get; set; }

        /// <summary>
        /// This is the name of the test job to be used for job name and directory name 
        /// </summary>
        internal string TestJobName { get; set; }

        /// <summary>
        /// The optionl RSM job id - if not specified a random one will be generated
        /// </summary>
        public string RsmJobId { get; set; }     

        /// <summary>
        /// how big to make any big files
        /// </summary>
        internal long BigFileTestSize { get; set; } 

        /// <summary>
        /// Always, and any value outside the defined options, both clean up. AfterSuccess cleans up
        /// only when validation passed.
        /// </summary>
        internal bool ShouldCleanupClientDirectory(bool validationSuccess)
        {
            switch (CleanupOption)
            {
                case TestJobCleanupOption.AfterSuccess:
                    return validationSuccess;
                case TestJobCleanupOption.Never:
                    return false;
                case TestJobCleanupOption.Always:
                default:
                    {
                        return true;
                    }
            }
        }

        /// <summary>
        /// gets the operation options as booleans
        /// </summary>
        /// <param name="inquire">whether to inquire</param>
        /// <param name="interrupt">whether to interrupt</param>
        /// <param name="cancel">whether to cancel</param>
        public void GetOperationOptionsAsBooleans(out bool inquire, out bool interrupt, out bool cancel)
        {
            // At most one output ends up true. All three stay false for None.
            inquire = false;
            interrupt = false;
            cancel = false;
            switch (RuntimeOption)
            {
                case TestJobAction.Inquire:
                    inquire = true;
                    break;
                case TestJobAction.Interrupt:
                    interrupt = true;
                    break;
                case TestJobAction.Abort:
                    cancel = true;
                    break;
                case TestJobAction.None:
                    break;
                default:
                    {
                        throw new InvalidOperationException("Bad Job Run Option");
                    }
            }
        }

        /// <summary>
        /// None needs timing None, and Inquire and Interrupt need AfterRunning. Abort accepts any
        /// defined timing, but only AfterRunning adds the configured delay.
        /// </summary>
        private void SetVariablesForSpecificJobRunOptionsAndCheckValidity(TestJobAction actionOption, TestJobActionTiming timing)
        {
            switch (actionOption)
            {
                case TestJobAction.None:
                    //If there is no job run option, then make sure the timing is none
                    if (timing != TestJobActionTiming.None)
                    {
                        throw new InvalidDataException("For normal jobs the timingOption should be set to " + TestJobActionTiming.None);
                    }
                    break;
                case TestJobAction.Inquire:
                case TestJobAction.Interrupt:
                    if (timing != TestJobActionTiming.AfterRunning)
                    {
                        throw new InvalidDataException("For inquire and interrupt jobs, the timingOption should be set to " + TestJobActionTiming.AfterRunning);
                    }
                    ClientAfterRunningTime = SetAdditionalSleepTime(timing);
                    //The solver has to keep running past the client's wait after running
                    SolverSleepTime = ClientAfterRunningTime + 1200;
                    break;
                case TestJobAction.Abort:
                    ClientAfterRunningTime = SetAdditionalSleepTime(timing);
                    //Need these to be overkill in terms of length, the client will cancel the job after running the client
                    SolverSleepTime = ClientAfterRunningTime + 1200;
                    break;
                default:
                    {
                        throw new ArgumentOutOfRangeException("actionOption", actionOption, "The job run option was out of range");
                    }
            }
            //Get the sleep time after the action is carried out
            ClientSleepTimeAfterAction = AfterActionDelay;
        }

        /// <summary>
        /// This only returns a value and changes no state. Timings before the job runs add no wait.
        /// </summary>
        private static int SetAdditionalSleepTime(TestJobActionTiming timing)
        {
            switch (timing)
            {
                case TestJobActionTiming.None:
                case TestJobActionTiming.DuringSubmit:
                case TestJobActionTiming.AfterSubmit:
                    {
                        return 0;
                    }
                case TestJobActionTiming.AfterRunning:
                    {
                        return AfterRunningDelay;
                    }
                default:
                    {
                        // Any value outside the four defined timings ends up here.
                        throw new ArgumentOutOfRangeException("timing", timing, "The job timingOption option was out of range");
                    }
            }
        }        
    }
}
