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
            return ((AsyncOperation<TResult>)source).Task;
        }

        /// <summary>
        /// The Task that completes with the operation, or is cancelled when the token is cancelled first.
        /// Every operation of the stand-in is complete when returned, so the token never comes first.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            return ((AsyncOperation<TResult>)source).Task;
        }
    }
}
