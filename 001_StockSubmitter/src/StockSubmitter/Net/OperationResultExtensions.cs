/*
 * Extension methods that chain OperationResult values, plain or wrapped in tasks, into pipelines,
 * delay them, and merge sequences of them into one result. Each task overload hands a lambda to
 * MapAsync: synchronous steps wrap their output with Task.FromResult, and async steps return the
 * inner task directly. The MergeResults overloads collect values in order and stop at the first
 * failed result. The async overloads report a canceled result separately from an error.
 * Cancellation is signalled by a result built with the constructor argument true, and the delay
 * helpers and async merges use that form for it.
 */
using StockSubmitter.Common;
using SyncLib.Debug;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace StockSubmitter.Net
{
    /// <summary>
    /// The debugger steps over these helpers, so stepping through a chain goes straight into the
    /// caller's lambdas.
    /// </summary>
    [DebuggerStepThrough]
    internal static class OperationResultExtensions
    {
        public static Task<OperationResult> Next<T>(this Task<OperationResult<T>> task, Func<T, OperationResult> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return Task.FromResult(result.Next(evaluator));
            });
        }

        public static Task<OperationResult<TResult>> Next<T, TResult>(this Task<OperationResult<T>> task, Func<T, OperationResult<TResult>> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return Task.FromResult(result.Next(evaluator));
            });
        }

        public static Task<OperationResult> Next(this Task<OperationResult> task, Func<OperationResult> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return Task.FromResult(result.Next(evaluator));
            });
        }

        public static Task<OperationResult<TResult>> Next<TResult>(this Task<OperationResult> task, Func<OperationResult<TResult>> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return Task.FromResult(result.Next(evaluator));
            });
        }

        /// <summary>
        /// The action runs inside the mapping with no check of result.Success, and the incoming
        /// result is passed on unchanged.
        /// </summary>
        public static Task<OperationResult> Next(this Task<OperationResult> task, Action evaluator)
        {
            return task.MapAsync((result) =>
            {
                evaluator();
                return Task.FromResult(result);
            });
        }

        public static Task<OperationResult<T>> Next<T>(this Task<OperationResult<T>> task, Action evaluator)
        {
            return task.MapAsync((result) =>
            {
                evaluator();
                return Task.FromResult(result);
            });
        }

        public static Task<OperationResult> NextAsync<T>(this Task<OperationResult<T>> task, Func<T, Task<OperationResult>> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return result.NextAsync(evaluator);
            });
        }

        public static Task<OperationResult<TResult>> NextAsync<T, TResult>(this Task<OperationResult<T>> task, Func<T, Task<OperationResult<TResult>>> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return result.NextAsync(evaluator);
            });
        }

        public static Task<OperationResult> NextAsync(this Task<OperationResult> task, Func<Task<OperationResult>> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return result.NextAsync(evaluator);
            });
        }

        public static Task<OperationResult<TResult>> NextAsync<TResult>(this Task<OperationResult> task, Func<Task<OperationResult<TResult>>> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return result.NextAsync(evaluator);
            });
        }

        public static Task<OperationResult<T>> NextOnError<T>(this Task<OperationResult<T>> task, Func<OperationError, OperationResult<T>> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return Task.FromResult(result.NextOnError(evaluator));
            });
        }

        public static Task<OperationResult<T>> NextOnErrorAsync<T>(this Task<OperationResult<T>> task, Func<OperationError, Task<OperationResult<T>>> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return result.NextOnErrorAsync(evaluator);
            });
        }

        public static Task<OperationResult> NextOnErrorAsync(this Task<OperationResult> task, Func<OperationError, Task<OperationResult>> evaluator)
        {
            return task.MapAsync((result) =>
            {
                return result.NextOnErrorAsync(evaluator);
            });
        }

        /// <summary>
        /// The predicate sees the whole result, so a caller can, for example, delay only after
        /// failures. If the token cancels the wait, the original result is dropped and a canceled
        /// result is returned instead.
        /// </summary>
        public static Task<OperationResult<T>> DelayIf<T>(this Task<OperationResult<T>> task, int milliseconds, Func<OperationResult<T>, bool> predicate, CancellationToken token)
        {
            return task.MapAsync(async (result) =>
            {
                try
                {
                    if (predicate(result))
                    {
                        await Task.Delay(milliseconds, token).ConfigureAwait(false);
                    }

                    return result;
                }
                catch (TaskCanceledException)
                {
                    return new OperationResult<T>(true);
                }
            });
        }

        public static Task<OperationResult> DelayIf(this Task<OperationResult> task, int milliseconds, Func<OperationResult, bool> predicate, CancellationToken token)
        {
            return task.MapAsync(async (result) =>
            {
                try
                {
                    if (predicate(result))
                    {
                        await Task.Delay(milliseconds, token).ConfigureAwait(false);
                    }

                    return result;
                }
                catch (TaskCanceledException)
                {
                    return new OperationResult(true);
                }
            });
        }

        /// <summary>
        /// Same as DelayIf with a predicate that is always true. The non-generic overload below
        /// repeats this logic inline rather than delegating.
        /// </summary>
        public static Task<OperationResult<T>> Delay<T>(this Task<OperationResult<T>> task, int milliseconds, CancellationToken token)
        {
            return DelayIf(task, milliseconds, (_) => true, token);
        }

        public static Task<OperationResult> Delay(this Task<OperationResult> task, int milliseconds, CancellationToken token)
        {
            return task.MapAsync(async (result) =>
            {
                try
                {
                    await Task.Delay(milliseconds, token).ConfigureAwait(false);
                    return result;
                }
                catch (TaskCanceledException)
                {
                    return new OperationResult(true);
                }
            });
        }

        /// <summary>
        /// The value is rebuilt from whatever val.DTraceLog returns. messagefunc is called only
        /// inside Next, so it is called only when Next invokes its lambda.
        /// </summary>
        public static OperationResult<T> DTraceLog<T>(this OperationResult<T> result, string section, Func<T, string> messagefunc)
        {
            return result.Next((val) => new OperationResult<T>(val.DTraceLog(section, messagefunc(val))));
        }

        public static Task<OperationResult<T>> DTraceLog<T>(this Task<OperationResult<T>> task, string section, Func<T, string> messagefunc)
        {
            return task.MapAsync((result) =>
            {
                return Task.FromResult(result.Next((val) => new OperationResult<T>(val.DTraceLog(section, messagefunc(val)))));
            });

        }

        public static OperationResult<T> ToOperationResult<T>(this T data)
        {
            return new OperationResult<T>(data);
        }

        public static Task<OperationResult<T>> ToGeneric<T>(this Task<OperationResult> task)
        {
            return task.MapAsync((result) =>
            {
                return Task.FromResult(result.ToGeneric<T>());
            });
        }

        /// <summary>
        /// The fallback sequence.First() is evaluated before FirstOrDefault runs, so an empty
        /// sequence throws InvalidOperationException even though the search itself would not. The
        /// sequence is also enumerated twice. Example: [fail A, ok B] gives B, and [fail A, fail C]
        /// gives A.
        /// </summary>
        public static OperationResult<T> FirstSuccessful<T>(this IEnumerable<OperationResult<T>> sequence)
        {
            return sequence.FirstOrDefault((entry) => entry.Success, sequence.First());
        }

        /// <summary>
        /// Order of preference: the first success whose data passes the verifier, then the first
        /// failure, then the first element. Example: [ok x (verifier false), fail e] gives e, and
        /// [ok x (verifier false)] alone gives ok x. Empty input throws, because First() is
        /// evaluated eagerly.
        /// </summary>
        public static OperationResult<T> FirstSuccessful<T>(this IEnumerable<OperationResult<T>> sequence, Func<T, bool> verifier)
        {
            return sequence.FirstOrDefault((entry) => entry.Success && verifier(entry.ResultData), sequence.FirstOrDefault((entry) => !entry.Success, sequence.First()));
        }

        public static OperationResult<T[]> MergeResults<T>(this IEnumerable<OperationResult<T>> sequence)
        {
            OperationError error = null;

            // TakeWhile stops at the first failure and records its error, so later items are never
            // enumerated or evaluated. Example: [ok 1, ok 2, fail e, ok 3] returns e, and 3 is
            // never examined.
            var array = sequence
                .TakeWhile((result) =>
                {
                    if (!result.Success)
                    {
                        error = result.Error;
                    }

                    return result.Success;
                })
                .Select((result) => result.ResultData)
                .ToArray();

            if (error != null)
            {
                // Relies on a conversion from OperationError to OperationResult<T[]>. An empty
                // sequence leaves error null and yields a successful empty array.
                return error;
            }

            return array.ToOperationResult();
        }

        public static async Task<OperationResult<T[]>> MergeResults<T>(this IAsyncEnumerable<OperationResult<T>> sequence, CancellationToken token)
        {
            // Both flags are set by the predicate closure as items stream through, and they are
            // read only after the whole chain has been awaited.
            bool canceled = false;
            OperationError error = null;
            try
            {
                var array = await sequence
                    .TakeWhileAwait((result) =>
                    {
                        if (!result.Success)
                        {
                            // A canceled result is kept apart from a real error, so cancellation
                            // is reported as canceled rather than as a failure.
                            if (result.Canceled)
                            {
                                canceled = true;
                            }
                            else
                            {
                                error = result.Error;
                            }
                        }

                        return new ValueTask<bool>(result.Success);
                    })
                    .ToArrayAsync(token)
                    .AsTask()
                    .MapAsync((results) =>
                    {
                        return Task.FromResult(
                            results
                            .Select((r) => r.ResultData)
                            .ToArray());
                    })
                    .ConfigureAwait(false);

                // Cancellation is checked before the error. Since enumeration stops at the first
                // failure, at most one of the two is ever set.
                if (canceled)
                {
                    return new OperationResult<T[]>(true);
                }

                if (error != null)
                {
                    return error.ToResult<T[]>();
                }

                return array.ToOperationResult();
            }
            catch (OperationCanceledException)
            {
                return new OperationResult<T[]>(true);
            }
        }

        /// <summary>
        /// Non-generic twin of the method above. It keeps the same stop-at-first-failure and
        /// cancel-before-error rules but discards the collected array and returns SuccessResult
        /// when every item succeeded.
        /// </summary>
        public static async Task<OperationResult> MergeResults(this IAsyncEnumerable<OperationResult> sequence, CancellationToken token)
        {
            bool canceled = false;
            OperationError error = null;
            try
            {
                await sequence
                    .TakeWhileAwait((result) =>
                    {
                        if (!result.Success)
                        {
                            if (result.Canceled)
                            {
                                canceled = true;
                            }
                            else
                            {
                                error = result.Error;
                            }
                        }

                        return new ValueTask<bool>(result.Success);
                    })
                    .ToArrayAsync(token)
                    .ConfigureAwait(false);

                if (canceled)
                {
                    return new OperationResult(true);
                }

                if (error != null)
                {
                    return error.ToResult();
                }

                return OperationResult.SuccessResult;
            }
            catch (OperationCanceledException)
            {
                return new OperationResult(true);
            }
        }

        /// <summary>
        /// Flattens the results produced for every source item into one stream, then applies the
        /// synchronous merge. The first failure across all items wins, and later items are not
        /// evaluated.
        /// </summary>
        public static OperationResult<TResult[]> SelectMany<TSource, TResult>(this IEnumerable<TSource> src, Func<TSource, IEnumerable<OperationResult<TResult>>> evaluator)
        {
            return Enumerable.SelectMany(src, item => evaluator(item)).MergeResults();
        }

        /// <summary>
        /// Awaits the tasks one at a time in sequence order. If the sequence is lazy, such as a
        /// Select that starts work, tasks after the first failure are never created.
        /// </summary>
        public static Task<OperationResult> MergeResults(this IEnumerable<Task<OperationResult>> sequence, CancellationToken token, int delay = 0)
        {
            return ToAsync(sequence, delay).MergeResults(token);
        }

        public static Task<OperationResult<T[]>> MergeResults<T>(this IEnumerable<Task<OperationResult<T>>> sequence, CancellationToken token, int delay = 0)
        {
            return ToAsync(sequence, delay).MergeResults(token);
        }

        /// <summary>
        /// The delay is inserted only between items, never before the first. Example: three tasks
        /// with delay 100 add two 100 ms waits. This wait takes no cancellation token.
        /// </summary>
        static async IAsyncEnumerable<T> ToAsync<T>(IEnumerable<Task<T>> sequence, int delay = 0)
        {
            bool first = true;
            foreach (var item in sequence)
            {
                if (!first && (delay != 0))
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }

                first = false;
                // ConfigureAwait(false) lets each continuation run without returning to the
                // captured context. Awaiting here also means a task that throws ends enumeration
                // with that exception.
                yield return await item.ConfigureAwait(false);
            }
        }
    }
}
