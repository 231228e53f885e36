// Stand-in for the Windows Runtime: System.WindowsRuntimeSystemExtensions (System.Runtime.WindowsRuntime.dll),
// the AsTask bridge from an IAsyncOperation to a Task, as src/ calls it.
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>The Task that completes with the operation.</summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return AsTask(source, CancellationToken.None);
        }

        /// <summary>
        /// The Task that completes with the operation; cancelling the token before the operation has
        /// finished cancels the Task.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            var operation = source as AsyncOperation<TResult>;
            if (operation == null) throw new ArgumentException("Not an operation of the Windows Runtime.", nameof(source));
            var task = operation.Task;
            if (task.IsCompleted || !cancellationToken.CanBeCanceled) return task;
            if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<TResult>(cancellationToken);
            var result = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = cancellationToken.Register(() => result.TrySetCanceled(cancellationToken));
            task.ContinueWith(t =>
            {
                registration.Dispose();
                if (t.IsFaulted) result.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled) result.TrySetCanceled();
                else result.TrySetResult(t.Result);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return result.Task;
        }
    }
}
