using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ComponentPro.Shell
{
    /// <summary>
    /// Runs one method of a component (chosen by methodId) with the given arguments.
    /// </summary>
    internal delegate object AsyncMethodExecutor(object instance, AsyncOperation asyncOperation, int methodId, params object[] args);

    /// <summary>
    /// The helper every *Async method goes through. The caller checks its arguments first; the work
    /// then runs on a worker thread, and the callback gets an AsyncCompletedEventArgs (Error, UserState)
    /// through an AsyncOperation made on the caller's thread, so a form gets it on its UI thread.
    /// </summary>
    internal static class AsyncMethodRunner
    {
        internal static Task Start(object instance, AsyncCompletedEventHandler callback, object userState,
            AsyncMethodExecutor executor, int methodId, object[] args)
        {
            AsyncOperation asyncOperation = AsyncOperationManager.CreateOperation(userState);
            return Task.Factory.StartNew(delegate
            {
                Exception error = null;
                try
                {
                    executor(instance, asyncOperation, methodId, args);
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                asyncOperation.PostOperationCompleted(delegate
                {
                    if (callback != null)
                        callback(instance, new AsyncCompletedEventArgs(error, false, userState));
                }, null);
            }, TaskCreationOptions.LongRunning);
        }
    }
}
