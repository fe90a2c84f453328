using System.Threading.Tasks;

namespace DepthTransformer.WindowHelper
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Logs the exception of a faulted fire-and-forget task, which would otherwise go unseen.
        /// </summary>
        public static Task LogExceptions(this Task task)
        {
            return task.ContinueWith(t => NLogService.WriteLog("Task failed: " + t.Exception?.GetBaseException()),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
