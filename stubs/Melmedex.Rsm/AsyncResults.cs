// Stand-in for the RSM client API's asynchronous results: an operation runs as a task and the caller waits on it.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melmedex.Rsm.Client.Core
{
    public interface IClientAsyncResult<TResult> : IDisposable
    {
        /// <summary>
        /// Waits for the end of the operation and gives its result; an exception of the operation is thrown here.
        /// </summary>
        TResult WaitForCompletion();

        /// <summary>
        /// Waits for the end of the operation or for the handle, whichever comes first; true at the end.
        /// </summary>
        bool WaitForCompletion(WaitHandle cancelHandle, out TResult result);

        /// <summary>
        /// Waits up to the timeout; true, with the result, when the operation has ended.
        /// </summary>
        bool WaitForCompletion(int millisecondsTimeout, ref TResult result);
    }

    /// <summary>
    /// Base of the asynchronous results: <see cref="BeginTask"/> runs <see cref="DoTaskOperation"/> on its own thread.
    /// </summary>
    public abstract class TaskBasedClientAsyncResult<TResult, TTaskResult> : IClientAsyncResult<TResult>
    {
        protected CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();

        protected abstract Task<TTaskResult> OperationTask { get; }

        protected abstract TTaskResult DoTaskOperation();

        protected abstract TResult CreateFinalResultFromTaskResult(TTaskResult taskResult);

        protected Task<TTaskResult> BeginTask()
        {
            return Task.Factory.StartNew(DoTaskOperation, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public TResult WaitForCompletion()
        {
            return CreateFinalResultFromTaskResult(OperationTask.GetAwaiter().GetResult());
        }

        public bool WaitForCompletion(WaitHandle cancelHandle, out TResult result)
        {
            result = default(TResult);
            if (WaitHandle.WaitAny(new[] { ((IAsyncResult)OperationTask).AsyncWaitHandle, cancelHandle }) != 0)
            {
                return false;
            }
            result = WaitForCompletion();
            return true;
        }

        public bool WaitForCompletion(int millisecondsTimeout, ref TResult result)
        {
            if (!((IAsyncResult)OperationTask).AsyncWaitHandle.WaitOne(millisecondsTimeout))
            {
                return false;
            }
            result = WaitForCompletion();
            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// The stand-in's own results: the operation is a function, started at once.
    /// </summary>
    internal class DelegateAsyncResult<T> : TaskBasedClientAsyncResult<T, T>
    {
        private readonly Func<CancellationToken, T> _operation;
        private readonly Task<T> _task;

        internal DelegateAsyncResult(Func<CancellationToken, T> operation)
        {
            _operation = operation;
            _task = BeginTask();
        }

        protected override Task<T> OperationTask => _task;

        protected override T DoTaskOperation()
        {
            return _operation(CancellationTokenSource.Token);
        }

        protected override T CreateFinalResultFromTaskResult(T taskResult)
        {
            return taskResult;
        }
    }
}
