// Runs RSM test jobs on the queue "localhost" and prints what came back.
using System;
using System.IO;
using Melmedex.Rsm.TestingClients;

public static class Program
{
    public static int Main()
    {
        // Both tests get the same newly created, uniquely named folder under the system temp path.
        string root = Directory.CreateTempSubdirectory("rsm-example").FullName;

        bool serverTest = new BasicTestingClient().BasicTestAndWait("localhost", root, true);
        Console.WriteLine("Server test: " + serverTest);

        // The job is disposed first and then the client, even when the return inside the block
        // exits.
        using (var client = new MockSolverTestingClient())
        using (ITestingClientAsyncResult job = client.BasicTestAsync("localhost", root, new TestJobController()))
        {
            bool mockSolverTest = job.WaitForCompletion();
            job.Messages.ForEach(Console.WriteLine);
            Console.WriteLine("Mock solver test: " + mockSolverTest);
            // Exit code is 0 only when both tests returned true; for example, true and false gives
            // 1.
            return serverTest && mockSolverTest ? 0 : 1;
        }
    }
}
