using Melmedex.Rsm.Client.Core.Data.Runtime;
using System.Collections.Generic;

namespace Melmedex.Rsm.TestingClients
{
    public interface ITestingClientAsyncResult : Client.Core.IClientAsyncResult<bool>
    {
        int ClientSleepTimeAfterAction { get; set; }

        List<ITestingClientAsyncResult> AsyncResults { get; }

        IPersistableId PersistableId { get; }

        bool IsActive { get; }

        IJobStatus CurrentJobStatus { get; }

        string TaskId { get; set; }

        void WriteMessage(ITestingClientAsyncResult result, bool error, int indentLevel, bool addPrefix, string messageFormat, params object[] parameters);
    }
}
