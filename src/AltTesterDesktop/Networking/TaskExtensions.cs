/*
 * Adds a timeout to any task: it throws TimeoutException if the delay finishes first, and
 * otherwise returns the task's own result.
 */
using System;
using System.Threading.Tasks;

namespace AltTesterDesktop.Networking
{
    public static class TaskExtensions
    {
        public static async Task<TResult> WithTimeout<TResult>(this Task<TResult> task, TimeSpan timeout)
        {
            Task completedTask = await Task.WhenAny(task, Task.Delay(timeout));

            // WhenAny does not cancel the losing task, so the wrapped task keeps running after a
            // timeout.
            if (task != completedTask)
            {
                throw new TimeoutException();
            }

            return await task; // This raises the exception if the object threw one
        }
    }
}
