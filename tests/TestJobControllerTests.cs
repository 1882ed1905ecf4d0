/*
 * xUnit theories for TestJobController covering the action and timing pairs its constructor
 * rejects, the wait times it derives, when it asks for client directory cleanup and how it reports
 * its action as three flags.
 */
using System.IO;
using Xunit;

namespace Melmedex.Rsm.TestingClients.Tests
{
    public class TestJobControllerTests
    {
        /// <summary>
        /// Every controller here is a Normal one-core job with exit code 0 and default file
        /// handlers, so only action, timing and cleanup vary.
        /// </summary>
        private static TestJobController Controller(TestJobAction action, TestJobActionTiming timing, TestJobCleanupOption cleanup = TestJobCleanupOption.AfterSuccess)
        {
            return new TestJobController(TestJobType.Normal, 1, 0, new TestFileHandler(), new TestFileHandler(), action, timing, cleanup);
        }

        [Theory]
        [InlineData(TestJobAction.None, TestJobActionTiming.AfterSubmit)]
        [InlineData(TestJobAction.Inquire, TestJobActionTiming.AfterSubmit)]
        [InlineData(TestJobAction.Interrupt, TestJobActionTiming.DuringSubmit)]
        public void InvalidActionTimingThrows(TestJobAction action, TestJobActionTiming timing)
        {
            // The check runs in the constructor, so building the controller is enough to throw.
            Assert.Throws<InvalidDataException>(() => Controller(action, timing));
        }

        [Theory]
        [InlineData(TestJobAction.Inquire, TestJobActionTiming.AfterRunning, 2, 1202)]
        [InlineData(TestJobAction.Abort, TestJobActionTiming.AfterSubmit, 0, 1200)]
        [InlineData(TestJobAction.None, TestJobActionTiming.None, 0, 0)]
        public void ActionsSetTheWaitAndTheSolverSleep(TestJobAction action, TestJobActionTiming timing, int clientWait, int solverSleep)
        {
            // Among these rows, only Inquire after running gives the client a wait. Abort after
            // submit sets only a solver sleep, and no action sets neither.
            TestJobController controller = Controller(action, timing);

            Assert.Equal(clientWait, controller.ClientAfterRunningTime);
            Assert.Equal(solverSleep, controller.SolverSleepTime);
        }

        /// <summary>
        /// Always cleans up even after a failure, Never does not clean up even after success, and
        /// AfterSuccess follows the success flag.
        /// </summary>
        [Theory]
        [InlineData(TestJobCleanupOption.Always, false, true)]
        [InlineData(TestJobCleanupOption.AfterSuccess, true, true)]
        [InlineData(TestJobCleanupOption.AfterSuccess, false, false)]
        [InlineData(TestJobCleanupOption.Never, true, false)]
        public void CleanupFollowsTheOption(TestJobCleanupOption option, bool success, bool expected)
        {
            Assert.Equal(expected, Controller(TestJobAction.None, TestJobActionTiming.None, option).ShouldCleanupClientDirectory(success));
        }

        /// <summary>
        /// Each action sets only its own flag, and None sets all three to false; comparing the
        /// tuples checks all three at once.
        /// </summary>
        [Theory]
        [InlineData(TestJobAction.None, TestJobActionTiming.None, false, false, false)]
        [InlineData(TestJobAction.Inquire, TestJobActionTiming.AfterRunning, true, false, false)]
        [InlineData(TestJobAction.Interrupt, TestJobActionTiming.AfterRunning, false, true, false)]
        [InlineData(TestJobAction.Abort, TestJobActionTiming.DuringSubmit, false, false, true)]
        public void OperationOptionsAsBooleans(TestJobAction action, TestJobActionTiming timing, bool inquire, bool interrupt, bool cancel)
        {
            Controller(action, timing).GetOperationOptionsAsBooleans(out bool isInquire, out bool isInterrupt, out bool isCancel);

            Assert.Equal((inquire, interrupt, cancel), (isInquire, isInterrupt, isCancel));
        }
    }
}
