/*
 * xUnit tests for BasicTestingClient covering server tests and big-file tests on the localhost
 * queue, jobs submitted from a commands.xml in a job folder, and argument checks. The boolean
 * passed to the test calls decides what is left behind. True leaves the root empty, while false
 * leaves exactly one client directory whose outputs are then read.
 */
using System;
using System.IO;
using Melmedex.Rsm.GeneralUtilities;
using Xunit;

namespace Melmedex.Rsm.TestingClients.Tests
{
    public class BasicTestingClientTests
    {
        private readonly string _root = TestSetup.NewRoot();

        [Fact]
        public void ServerTestRunsAndCleansUp()
        {
            Assert.True(new BasicTestingClient().BasicTestAndWait("localhost", _root, true));
            Assert.Empty(Directory.GetFileSystemEntries(_root));
        }

        [Fact]
        public void ServerTestCanLeaveTheClientFolder()
        {
            using (ITestingClientAsyncResult result = new BasicTestingClient().BasicTestAsync("localhost", _root, false))
            {
                Assert.True(result.WaitForCompletion());
            }
            string clientDirectory = Assert.Single(Directory.GetDirectories(_root));
            string input = "This file is input for an RSM server test";
            // The expected output is the input line written three times in a row.
            Assert.Equal(input + input + input, File.ReadAllText(Path.Combine(clientDirectory, "test.out")));
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(3, false)]
        [InlineData(1, true)]
        public void BigFileTestCopiesTheWholeFile(long megabytes, bool rootFromVariable)
        {
            // The variable is set for every row so that the %RSM_TEST_ROOT% form can be expanded
            // by the client; the other rows pass the plain path.
            Environment.SetEnvironmentVariable("RSM_TEST_ROOT", _root);
            Assert.True(new BasicTestingClient().BigFileTestAndWait("localhost", rootFromVariable ? "%RSM_TEST_ROOT%" : _root, false, megabytes));
            string clientDirectory = Assert.Single(Directory.GetDirectories(_root));
            // A megabyte here counts as 1,000,000 bytes, so the row with 3 expects a copy of
            // 3,000,000 bytes.
            Assert.Equal(megabytes * 1000000, new FileInfo(Path.Combine(clientDirectory, "copy.out")).Length);
        }

        [Theory]
        [InlineData("echo done > test.out", true)]
        [InlineData("echo done > test.out; exit 4", false)]
        [InlineData("echo done > other.out", false)]
        public void SubmitJobReportsTheJobsResult(string command, bool expected)
        {
            string folder = Directory.CreateDirectory(Path.Combine(_root, "job")).FullName;
            // The job runs sh -c with the row's command. As the three rows show, it counts as
            // passed only when the command exits with 0 and writes test.out.
            File.WriteAllText(Path.Combine(folder, "commands.xml"), "<commands><application>sh</application><argument>-c '" + command + "'</argument></commands>");

            Assert.Equal(expected, new BasicTestingClient().SubmitJobAndWait("My Job", "SERVERTEST", "localhost", folder, "SERVERTEST"));
        }

        [Fact]
        public void ServerTestCommandFailsWhenAnInputIsMissing()
        {
            // Creating job/testdir also creates job, and the path of job itself is kept.
            string folder = Directory.CreateDirectory(Path.Combine(_root, "job", "testdir")).Parent.FullName;
            File.Copy(Path.Combine(ApplicationConfiguration.RsmXmlDirectoryPath, "serverTestCommands.xml"), Path.Combine(folder, "commands.xml"));
            // Only mixed-case tEsT.in files are given, one at top level and one in testdir, and
            // the job is expected to fail with them.
            File.WriteAllText(Path.Combine(folder, "tEsT.in"), "input");
            File.WriteAllText(Path.Combine(folder, "testdir", "tEsT.in"), "input");

            Assert.False(new BasicTestingClient().SubmitJobAndWait("My Job", "SERVERTEST", "localhost", folder, "SERVERTEST"));
        }

        [Fact]
        public void BadArgumentsThrow()
        {
            var client = new BasicTestingClient();

            Assert.Throws<ArgumentNullException>(() => client.BasicTestAsync(null, _root));
            // An empty queue name is rejected with the same exception as null.
            Assert.Throws<ArgumentNullException>(() => client.BasicTestAsync(string.Empty, _root));
            Assert.Throws<DirectoryNotFoundException>(() => client.BasicTestAsync("localhost", Path.Combine(_root, "missing")));
            Assert.Throws<InvalidOperationException>(() => client.BasicTestAndWait("nosuchqueue", _root));
        }
    }
}
