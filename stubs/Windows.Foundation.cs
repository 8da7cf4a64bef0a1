// Stand-in for the Windows Runtime's Windows.Foundation: the event handler and the awaitable async
// operation and action types, each over a Task; AsTask(token) lets the token cancel the wait.
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public class AsyncOperation<TResult>
    {
        readonly Task<TResult> task;

        public AsyncOperation(Task<TResult> task)
        {
            this.task = task;
        }

        public Task<TResult> AsTask() => task;
        public Task<TResult> AsTask(CancellationToken token) => task.WaitAsync(token);
        public TaskAwaiter<TResult> GetAwaiter() => task.GetAwaiter();
    }

    public class AsyncAction
    {
        readonly Task task;

        public AsyncAction(Task task)
        {
            this.task = task;
        }

        public Task AsTask() => task;
        public Task AsTask(CancellationToken token) => task.WaitAsync(token);
        public TaskAwaiter GetAwaiter() => task.GetAwaiter();
    }
}

namespace Windows
{
    /// <summary>
    /// Starts the stand-ins' storage work on the thread pool, as the Windows Runtime runs it off
    /// the caller's thread.
    /// </summary>
    static class Async
    {
        public static Foundation.AsyncOperation<T> Run<T>(System.Func<T> work) => new Foundation.AsyncOperation<T>(Task.Run(work));
        public static Foundation.AsyncAction Run(System.Action work) => new Foundation.AsyncAction(Task.Run(work));
    }
}
