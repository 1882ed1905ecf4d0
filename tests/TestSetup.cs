using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Rsm.TestingClients.Tests
{
    /// <summary>
    /// Settings the clients read once per process, set before any test runs.
    /// </summary>
    internal static class TestSetup
    {
        /// <summary>
        /// One testbench directory per process. Initialize points TB_WORKING_DIR at it, so the
        /// testbench log can be found there.
        /// </summary>
        internal static readonly string TestbenchDirectory = Directory.CreateTempSubdirectory("rsm-testbench").FullName;

        /// <summary>
        /// Only the exact string "true" turns storage mode on.
        /// </summary>
        internal static bool StorageMode => Environment.GetEnvironmentVariable("EnableTestingClientUseStorage") == "true";

        /// <summary>
        /// A module initializer runs when the assembly loads, before any test, so these variables
        /// are set before a client reads them.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("MockSolverTestingClientRunningDelaySeconds", "2");
            Environment.SetEnvironmentVariable("TESTBENCH_RUN", "1");
            Environment.SetEnvironmentVariable("TB_WORKING_DIR", TestbenchDirectory);
        }

        internal static string NewRoot()
        {
            // Every call makes a new, uniquely named folder, so no two tests share a root.
            return Directory.CreateTempSubdirectory("rsm-test").FullName;
        }
    }

    /// <summary>
    /// A test of the storage mode, which the setting EnableTestingClientUseStorage=true turns on for the whole
    /// process: it runs in the README's second test run and is skipped in the first.
    /// </summary>
    public sealed class StorageModeTheoryAttribute : TheoryAttribute
    {
        public StorageModeTheoryAttribute()
        {
            // Checked from the environment when the attribute is built, so in a normal run storage
            // tests show as skipped rather than failed.
            if (!TestSetup.StorageMode)
            {
                Skip = "runs with EnableTestingClientUseStorage=true";
            }
        }
    }
}
