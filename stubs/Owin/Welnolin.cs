// Stand-in for the maker's shared library (namespace Welnolin), which is not served here.
// It holds only the extension that the connector calls.
using System.Threading.Tasks;

namespace Welnolin
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on without waiting for it, and observes its fault.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
