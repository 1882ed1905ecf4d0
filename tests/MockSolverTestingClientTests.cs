/*
 * xUnit tests for MockSolverTestingClient on the localhost queue. Job turns a row name into a
 * TestJobController, and AssertJobPasses runs it and checks the messages. Both are internal so
 * that MockSolverStorageModeTests can reuse them with a fresh root for each run. Other tests pass
 * their own action, cleanup and validation delegates, run a custom application instead of the
 * solver, or check the testbench log, result tracking through Dispose and argument errors.
 */
using System;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Xunit;

namespace Melmedex.Rsm.TestingClients.Tests
{
    public class MockSolverTestingClientTests
    {
        private readonly string _root = TestSetup.NewRoot();

        /// <summary>
        /// File handlers that are not given become new TestFileHandler instances. The job type is
        /// always Normal and cleanup is always AfterSuccess.
        /// </summary>
        internal static TestJobController Controller(TestJobAction action = TestJobAction.None, TestJobActionTiming timing = TestJobActionTiming.None,
            int cores = 1, int exitCode = 0, TestFileHandler input = null, TestFileHandler output = null)
        {
            return new TestJobController(TestJobType.Normal, cores, exitCode, input ?? new TestFileHandler(), output ?? new TestFileHandler(),
                action, timing, TestJobCleanupOption.AfterSuccess);
        }

        /// <summary>
        /// Maps a theory row name to its controller, and an unknown name throws ArgumentException
        /// with the name as message. small and globs are built on every call, whether or not the
        /// chosen case uses them.
        /// </summary>
        internal static TestJobController Job(string name)
        {
            var small = new TestFileHandler(TestJobFileSize.Small, TestJobFileCreationFlags.None, TestJobFileFiltering.Automatic);
            // Turns on subdirectories, capitalization and spaces together, with GlobMatch
            // filtering, for use as both input and output.
            var globs = new TestFileHandler(TestJobFileSize.Small, TestJobFileCreationFlags.UseSubdirectory | TestJobFileCreationFlags.HasCapitalization
                | TestJobFileCreationFlags.HasSpaces, TestJobFileFiltering.GlobMatch);
            switch (name)
            {
                case "default":
                    return new TestJobController();
                case "2 cores, subfolders and globs":
                    return Controller(cores: 2, input: globs, output: globs);
                case "3 cores, special characters, explicit":
                    var special = new TestFileHandler(TestJobFileSize.Small, TestJobFileCreationFlags.HasSpecialCharacters, TestJobFileFiltering.Explicit);
                    return Controller(cores: 3, input: special, output: special);
                case "medium output, explicit, 2 cores":
                    return Controller(cores: 2, output: new TestFileHandler(0, 1, 0, TestJobFileCreationFlags.None, TestJobFileFiltering.Explicit));
                case "exit code 3":
                    return Controller(exitCode: 3);
                case "transfer files":
                    return Controller(input: new TestFileHandler(3, 0, 0, TestJobFileCreationFlags.None, TestJobFileFiltering.Automatic),
                        output: new TestFileHandler(0, 1, 0, TestJobFileCreationFlags.None, TestJobFileFiltering.Automatic));
                case "inquire":
                    return Controller(TestJobAction.Inquire, TestJobActionTiming.AfterRunning, input: small, output: small);
                case "inquire by glob":
                    return Controller(TestJobAction.Inquire, TestJobActionTiming.AfterRunning, input: small,
                        output: new TestFileHandler(TestJobFileSize.Small, TestJobFileCreationFlags.None, TestJobFileFiltering.GlobMatch));
                case "interrupt":
                    return Controller(TestJobAction.Interrupt, TestJobActionTiming.AfterRunning);
                case "interrupt with spaces":
                    var spaces = new TestFileHandler(TestJobFileSize.Small, TestJobFileCreationFlags.HasSpaces, TestJobFileFiltering.Automatic);
                    return Controller(TestJobAction.Interrupt, TestJobActionTiming.AfterRunning, input: spaces, output: spaces);
                case "abort during submit":
                    return Controller(TestJobAction.Abort, TestJobActionTiming.DuringSubmit);
                case "abort after submit":
                    return Controller(TestJobAction.Abort, TestJobActionTiming.AfterSubmit);
                case "abort after running":
                    return Controller(TestJobAction.Abort, TestJobActionTiming.AfterRunning);
                default:
                    throw new ArgumentException(name);
            }
        }

        /// <summary>
        /// The client is disposed after each run. Besides passing with no ++ERROR++ line, the run
        /// must report either the output file count check or a completed cancel during submit. The
        /// second message lets the abort-during-submit row pass the same check.
        /// </summary>
        internal static void AssertJobPasses(TestJobController controller, string root)
        {
            using (var client = new MockSolverTestingClient())
            {
                ITestingClientAsyncResult result = client.BasicTestAsync("localhost", root, controller);
                bool passed = result.WaitForCompletion();
                Assert.True(passed, string.Join(Environment.NewLine, result.Messages));
                Assert.DoesNotContain(result.Messages, m => m.Contains("++ERROR++"));
                Assert.Contains(result.Messages, m => m.Contains("Successfully Validated output file count") || m.Contains("Cancel during submit was completed."));
            }
        }

        [Theory]
        [InlineData("default")]
        [InlineData("2 cores, subfolders and globs")]
        [InlineData("3 cores, special characters, explicit")]
        [InlineData("medium output, explicit, 2 cores")]
        [InlineData("exit code 3")]
        [InlineData("transfer files")]
        public void MockSolverJobPasses(string job)
        {
            AssertJobPasses(Job(job), _root);
        }

        [Theory]
        [InlineData("inquire")]
        [InlineData("inquire by glob")]
        [InlineData("interrupt")]
        [InlineData("abort during submit")]
        [InlineData("abort after submit")]
        [InlineData("abort after running")]
        public void ActionJobPasses(string job)
        {
            AssertJobPasses(Job(job), _root);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CallersValidationDecides(bool verdict)
        {
            IJobStatus seen = null;
            string clientDirectory = Path.Combine(_root, "client");
            using (var client = new MockSolverTestingClient())
            {
                // This overload takes the three delegates before the controller and is given a
                // client directory that is not created first. The validation delegate records the
                // status it receives and returns the row's verdict.
                ITestingClientAsyncResult result = client.BasicTestAsync("localhost", clientDirectory, MockSolverTestingClient.NoIntermediateActionOrValidation,
                    MockSolverTestingClient.NoCleanupAction, (directory, download, status, controller) => { seen = status; return verdict; }, new TestJobController());

                // The verdict alone decides the result, even though the job itself succeeds.
                Assert.Equal(verdict, result.WaitForCompletion());
            }
            Assert.True(seen.Successful);
            // With the default controller, the client directory is removed after a true verdict
            // and kept after a false one.
            Assert.Equal(!verdict, Directory.Exists(clientDirectory));
        }

        [Fact]
        public void CustomApplicationRunsWithItsArguments()
        {
            string clientDirectory = Directory.CreateDirectory(Path.Combine(_root, "client")).FullName;
            using (var client = new MockSolverTestingClient())
            {
                Assert.True(client.BasicTestAsync("localhost", clientDirectory, 2, "cp", "testing.in " + Path.Combine(_root, "copied.in")).WaitForCompletion());
            }
            Assert.Equal("0 1\n1 2\n", File.ReadAllText(Path.Combine(_root, "copied.in")));
        }

        [Fact]
        public void TestbenchLogIsWritten()
        {
            string log = Path.Combine(TestSetup.TestbenchDirectory, "testbench.log");
            // The log is removed first so the check below reads only what this run writes;
            // File.Delete does not throw when the file is absent.
            File.Delete(log);

            AssertJobPasses(new TestJobController(), _root);

            Assert.Contains("<RESULT>PASSED</RESULT>", File.ReadAllText(log));
        }

        [Fact]
        public void ResultsAreTrackedAndDisposed()
        {
            var client = new MockSolverTestingClient();
            // Both runs use the same root at once and are awaited together.
            ITestingClientAsyncResult first = client.BasicTestAsync("localhost", _root, new TestJobController());
            ITestingClientAsyncResult second = client.BasicTestAsync("localhost", _root, new TestJobController());
            Assert.True(first.WaitForCompletion() && second.WaitForCompletion());

            // After Dispose, Results must still list both runs in start order, and first must be
            // disposed, so reading its PersistableId throws.
            client.Dispose();

            Assert.Equal(new[] { first, second }, client.Results);
            Assert.Throws<ObjectDisposedException>(() => first.PersistableId);
        }

        [Fact]
        public void BadArgumentsThrow()
        {
            var client = new MockSolverTestingClient();

            // The controller overload rejects a missing client directory, unlike the delegate
            // overload used above.
            Assert.Throws<DirectoryNotFoundException>(() => client.BasicTestAsync("localhost", Path.Combine(_root, "missing"), new TestJobController()));
            Assert.Throws<InvalidOperationException>(() => client.BasicTestAsync("nosuchqueue", _root, new TestJobController()));
        }
    }

    /// <summary>
    /// Reruns a subset of the named jobs in storage mode, and the trait lets a test run select or
    /// skip them by category. Each run takes a new root from TestSetup.NewRoot because this class
    /// keeps no root field.
    /// </summary>
    public class MockSolverStorageModeTests
    {
        [StorageModeTheory]
        [Trait("Category", "StorageMode")]
        [InlineData("default")]
        [InlineData("2 cores, subfolders and globs")]
        [InlineData("inquire")]
        [InlineData("interrupt")]
        [InlineData("interrupt with spaces")]
        [InlineData("abort after submit")]
        [InlineData("abort after running")]
        public void StorageJobPasses(string job)
        {
            MockSolverTestingClientTests.AssertJobPasses(MockSolverTestingClientTests.Job(job), TestSetup.NewRoot());
        }

        [StorageModeTheory]
        [Trait("Category", "StorageMode")]
        [InlineData(TestJobCleanupOption.Always)]
        public void FailedJobIsCleanedUp(TestJobCleanupOption cleanup)
        {
            string clientDirectory = Path.Combine(TestSetup.NewRoot(), "client");
            var controller = new TestJobController(TestJobType.Normal, 1, 0, new TestFileHandler(), new TestFileHandler(), TestJobAction.None,
                TestJobActionTiming.None, cleanup);
            using (var client = new MockSolverTestingClient())
            {
                // The cleanup delegate always throws, and the run must then report failure. With
                // cleanup set to Always, the client directory still has to be gone afterwards.
                ITestingClientAsyncResult result = client.BasicTestAsync("localhost", clientDirectory, MockSolverTestingClient.NoIntermediateActionOrValidation,
                    (directory, info) => throw new IOException("cleanup failed"), MockSolverTestingClient.NoValidateResult, controller);

                Assert.False(result.WaitForCompletion());
            }
            Assert.False(Directory.Exists(clientDirectory));
        }
    }
}
