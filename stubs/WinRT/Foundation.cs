// Stand-in for the Windows Runtime (Windows.Foundation): the types that src/ uses, for a build without
// the Windows SDK. Every asynchronous operation here is a Task underneath; on this PC each has its answer
// at once (there is nothing to wait for), so each is complete when returned.
using System.Threading.Tasks;

namespace Windows.Foundation
{
    /// <summary>An asynchronous operation that yields a result; reached through <c>AsTask</c>.</summary>
    public interface IAsyncOperation<TResult>
    {
    }

    /// <summary>The handler type of the Windows Runtime's events.</summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>The Windows Runtime's size; src/ names it only in a <c>using</c> alias, so it has no member here.</summary>
    public struct Size
    {
    }

    /// <summary>The one implementation of <see cref="IAsyncOperation{TResult}"/>: a Task.</summary>
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal AsyncOperation(Task<TResult> task) { Task = task; }

        internal Task<TResult> Task { get; }
    }

    /// <summary>Builds the operations that the stand-in's members return.</summary>
    internal static class AsyncOperation
    {
        internal static IAsyncOperation<TResult> FromResult<TResult>(TResult result)
        {
            return new AsyncOperation<TResult>(global::System.Threading.Tasks.Task.FromResult(result));
        }
    }
}

namespace Windows.Foundation.Collections
{
    // src/Tests.Music.cs imports this namespace without using a type from it; a namespace exists only
    // through a type, so this one holds nothing else.
    internal static class NamespaceAnchor
    {
    }
}
