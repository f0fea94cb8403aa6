/*
 * Awaits the given result tasks under a semaphore so that at most maxthreads are awaited at once,
 * and returns their results in input order. An exception from a task is turned into an
 * InternalError result in that task's slot instead of failing the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StockSubmitter.Net;

namespace SyncLib
{
    internal class ParallelTaskExecutor
    {
        public static async Task<OperationResult<T>[]> RunTasks<T>(Task<OperationResult<T>>[] tasks, int maxthreads)
        {
            var results=new Dictionary<Task, OperationResult<T>>();
            // maxthreads must be at least 1, because with 0 no waiter ever enters the semaphore.
            using (var semaphore=new SemaphoreSlim(maxthreads))
            {
                await Task.WhenAll(tasks.Select(t => Task.Run(async () => {
                    await semaphore.WaitAsync();
                    try {
                        var value = await t.ConfigureAwait(true);
                        lock (results) results[t] = value;
                    }
                    catch (Exception e)
                    {
                        lock (results) results[t] = new OperationError(ErrorTypes.InternalError, "Task exception: " + e.Message);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                })).ToArray());
            }

            // Results are keyed by task object, so the output follows the input order however the
            // tasks finish.
            return tasks.Select(t=>results[t]).ToArray();
        }
    }
}
