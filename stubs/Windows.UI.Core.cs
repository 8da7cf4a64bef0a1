// Stand-in for the Windows Runtime's Windows.UI.Core: a dispatcher with no window, which runs the
// handlers given to it one at a time, in the order given, on the thread pool.
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.Core
{
    public delegate void DispatchedHandler();

    public enum CoreDispatcherPriority { Low, Normal }

    public class CoreDispatcher
    {
        readonly object gate = new object();
        Task last = Task.CompletedTask;

        public AsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            lock (gate)
            {
                last = last.ContinueWith(_ => agileCallback(), TaskScheduler.Default);
                return new AsyncAction(last);
            }
        }
    }
}
