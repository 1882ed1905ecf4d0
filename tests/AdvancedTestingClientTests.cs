/*
 * xUnit tests that run AdvancedTestingClient jobs on the localhost queue and check the result, the
 * client's messages and what is left under the test root. Controller turns each theory row into a
 * TestJobController, and AssertPasses runs it, waits and fails with the full message log. Tests
 * then read Messages or AsyncResults from the returned client, or check that the root is empty.
 */
using System;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Client.Core.Data;
using Xunit;

namespace Melmedex.Rsm.TestingClients.Tests
{
    public class AdvancedTestingClientTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own root and the
        /// directory checks see only that test's files.
        /// </summary>
        private readonly string _root = TestSetup.NewRoot();

        /// <summary>
        /// Fixed caller identity; CallersContextIsUsed expects these two values to appear as
        /// tester@gateway in the first message.
        /// </summary>
        private sealed class UserContext : IUserContext
        {
            public string UserIdentifier => "tester";

            public string ServiceHost => "gateway";
        }

        /// <summary>
        /// A Parallel type overrides both filtering arguments with GlobMatch, so the caller's
        /// filtering values are dropped for it. The input handler always gets Small size, output
        /// size comes from outputSize, and cleanup is always AfterSuccess.
        /// </summary>
        private static TestJobController Controller(TestJobType type, TestJobAction action = TestJobAction.None,
            TestJobActionTiming timing = TestJobActionTiming.None, int exitCode = 0, TestJobFileFiltering outputFiltering = TestJobFileFiltering.Automatic,
            TestJobFileCreationFlags flags = TestJobFileCreationFlags.None, TestJobFileFiltering inputFiltering = TestJobFileFiltering.Automatic,
            int cores = 1, TestJobFileSize outputSize = TestJobFileSize.Small)
        {
            if (type == TestJobType.Parallel)
            {
                inputFiltering = outputFiltering = TestJobFileFiltering.GlobMatch;
            }
            return new TestJobController(type, cores, exitCode, new TestFileHandler(TestJobFileSize.Small, flags, inputFiltering),
                new TestFileHandler(outputSize, flags, outputFiltering), action, timing, TestJobCleanupOption.AfterSuccess);
        }

        /// <summary>
        /// The failure text is every client message joined by newlines. A run that reports success
        /// but logged an ++ERROR++ line still fails. The same client is returned so callers can
        /// inspect Messages and AsyncResults.
        /// </summary>
        private static AdvancedTestingClient AssertPasses(AdvancedTestingClient client, string root, TestJobController controller)
        {
            bool passed = client.BasicTestAsync("localhost", root, controller).WaitForCompletion();
            Assert.True(passed, string.Join(Environment.NewLine, client.Messages));
            Assert.DoesNotContain(client.Messages, m => m.Contains("++ERROR++"));
            return client;
        }

        [Fact]
        public void ServerAndBigFileTestsRunThroughStorage()
        {
            ITestingClient client = new AdvancedTestingClient();
            // With the flag set to true, both this run and the big-file run must remove what they
            // created, so the root ends empty.
            Assert.True(client.BasicTestAndWait("localhost", _root, true));
            Assert.True(new AdvancedTestingClient().BigFileTestAndWait("localhost", _root, true, 1));
            Assert.Empty(Directory.GetFileSystemEntries(_root));
        }

        /// <summary>
        /// Rows leave out trailing arguments, which then take the method's defaults. The exit code
        /// 3 row must still pass, since 3 is handed to the controller as its exit code.
        /// </summary>
        [Theory]
        [InlineData(TestJobAction.None, TestJobActionTiming.None, 0, TestJobFileFiltering.Automatic)]
        [InlineData(TestJobAction.None, TestJobActionTiming.None, 3, TestJobFileFiltering.Automatic)]
        [InlineData(TestJobAction.Inquire, TestJobActionTiming.AfterRunning, 0, TestJobFileFiltering.Automatic)]
        [InlineData(TestJobAction.Inquire, TestJobActionTiming.AfterRunning, 0, TestJobFileFiltering.GlobMatch)]
        [InlineData(TestJobAction.Interrupt, TestJobActionTiming.AfterRunning, 0, TestJobFileFiltering.Automatic)]
        [InlineData(TestJobAction.Abort, TestJobActionTiming.AfterRunning, 0, TestJobFileFiltering.Automatic)]
        [InlineData(TestJobAction.Interrupt, TestJobActionTiming.AfterRunning, 0, TestJobFileFiltering.Automatic, TestJobFileCreationFlags.HasSpaces)]
        [InlineData(TestJobAction.Inquire, TestJobActionTiming.AfterRunning, 0, TestJobFileFiltering.Automatic, TestJobFileCreationFlags.HasCapitalization)]
        [InlineData(TestJobAction.None, TestJobActionTiming.None, 0, TestJobFileFiltering.Explicit, TestJobFileCreationFlags.UseSubdirectory,
            TestJobFileFiltering.Explicit)]
        [InlineData(TestJobAction.None, TestJobActionTiming.None, 0, TestJobFileFiltering.GlobMatch,
            TestJobFileCreationFlags.UseSubdirectory | TestJobFileCreationFlags.HasCapitalization, TestJobFileFiltering.GlobMatch)]
        [InlineData(TestJobAction.None, TestJobActionTiming.None, 0, TestJobFileFiltering.Explicit, TestJobFileCreationFlags.None,
            TestJobFileFiltering.Automatic, 2, TestJobFileSize.Medium)]
        public void NormalJobPasses(TestJobAction action, TestJobActionTiming timing, int exitCode, TestJobFileFiltering outputFiltering,
            TestJobFileCreationFlags flags = TestJobFileCreationFlags.None, TestJobFileFiltering inputFiltering = TestJobFileFiltering.Automatic,
            int cores = 1, TestJobFileSize outputSize = TestJobFileSize.Small)
        {
            AssertPasses(new AdvancedTestingClient(), _root, Controller(TestJobType.Normal, action, timing, exitCode, outputFiltering, flags, inputFiltering,
                cores, outputSize));
        }

        [Theory]
        [InlineData(TestJobFileCreationFlags.None)]
        [InlineData(TestJobFileCreationFlags.UseSubdirectory)]
        public void ParallelJobsShareAStorage(TestJobFileCreationFlags flags)
        {
            // Controller forces GlobMatch for the Parallel type, so only the creation flags vary
            // between rows.
            AdvancedTestingClient client = AssertPasses(new AdvancedTestingClient(), _root, Controller(TestJobType.Parallel, flags: flags));

            // Two jobs run side by side, and each gives one async result and one final validation
            // message.
            Assert.Equal(2, client.AsyncResults.Count);
            Assert.Equal(2, client.Messages.Count(m => m.EndsWith("Validated final results: True")));
        }

        [Fact]
        public void TransferTestPasses()
        {
            AssertPasses(new AdvancedTestingClient(), _root, Controller(TestJobType.Transfer));
        }

        [Fact]
        public void PreviewRunsNoJob()
        {
            // The second constructor argument turns on preview. The job line shows queue, action,
            // timing, input filtering and output filtering in that order, but nothing is submitted
            // and nothing is written under the root.
            AdvancedTestingClient client = AssertPasses(new AdvancedTestingClient(null, true), _root, Controller(TestJobType.Normal));

            Assert.Contains(client.Messages, m => m.EndsWith("localhost None None input-Automatic output-Automatic Test Job"));
            Assert.Contains(client.Messages, m => m.EndsWith("    file: *"));
            Assert.DoesNotContain(client.Messages, m => m.Contains("Job is being submitted"));
            Assert.Empty(Directory.GetFileSystemEntries(_root));
        }

        [Fact]
        public void CustomApplicationRuns()
        {
            string folder = Directory.CreateDirectory(Path.Combine(_root, "client")).FullName;

            // cp runs in place of a solver on one core, copying the generated testing.in out of
            // the client folder so its content can be read afterwards.
            Assert.True(new AdvancedTestingClient().BasicTestAsync("localhost", folder, 1, "cp", "testing.in " + Path.Combine(_root, "copied.in")).WaitForCompletion());
            Assert.Equal("0 1\n", File.ReadAllText(Path.Combine(_root, "copied.in")));
        }

        [Fact]
        public void CallersContextIsUsed()
        {
            AdvancedTestingClient client = AssertPasses(new AdvancedTestingClient(new UserContext(), false), _root, Controller(TestJobType.Normal));

            Assert.Contains("***** DCG MODE: tester@gateway *****", client.Messages[0]);
        }

        [Fact]
        public void UnknownQueueThrows()
        {
            // The queue is checked during the call itself, so the exception comes from
            // BasicTestAsync and not from waiting.
            Assert.Throws<InvalidOperationException>(() => new AdvancedTestingClient().BasicTestAsync("nosuchqueue", _root, Controller(TestJobType.Normal)));
        }
    }
}
