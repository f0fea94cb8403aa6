/*
 * Provides the extension methods that the rest of the program chains in a fluent style.
 * Conditional helpers pick between handlers, in synchronous and asynchronous variants, and task
 * helpers sequence work after an awaited result, merging two OperationResult values where both
 * exist. The string and JSON helpers mostly forward to Tools, and some of them turn a missing
 * value into an OperationError of ErrorTypes.ParseError that carries the request, the stock id and
 * an optional image. The rest cover collections, Guid text forms, date truncation and MD5 hex
 * hashing. The class keeps no state, but AddProperty, AddEntry and AddValues change the object
 * passed in and return that same object so calls can be chained.
 */
#nullable enable
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StockSubmitter.Net;
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.XPath;
#nullable disable
namespace StockSubmitter.Common
{
    /// <summary>
    /// General tools and helpers for functional programming (lambdas) and some other occurring situations
    /// </summary>
    internal static class FunctionalHelpers
    {
        /// <summary>
        /// Returns the incoming object if the predicate matches, otherwise the result of the calculation to get a replacement object.
        /// </summary>
        public static T If<T>(this T obj, Func<T, bool> predicate, Func<T, T> truehandler)
        {
            // Only one of the two outcomes is evaluated: truehandler runs just when the predicate
            // holds, otherwise the original object is returned untouched.
            if (predicate(obj))
                return truehandler(obj);
            return obj;
        }

        /// <summary>
        /// The predicate picks exactly one handler, and only that handler is invoked. Both handlers
        /// map T to U, so the result type can differ from the input type.
        /// </summary>
        public static U IfElse<T, U>(this T obj, Func<T, bool> predicate,
            Func<T, U> truehandler, Func<T, U> falsehandler)
        {
            if (predicate(obj))
                return truehandler(obj);
            return falsehandler(obj);
        }

        public static U IfNull<T, U>(this T obj, Func<T, U> calculator, Func<T, U> nullhandler)
        {
            // The calculator always runs; nullhandler runs only if that result is null. If U is a
            // non-nullable value type, the result is never null, so nullhandler never runs.
            return calculator(obj) ?? nullhandler(obj);
        }

        /// <summary>
        /// Returns the calculation with the incoming object as Source if its result is not null, otherwise returns the incoming object.
        /// Useful to chain into other extensions
        /// </summary>
        public static T IfNotNull<T>(this T obj, Func<T, T> calculator)
        {
            // A null from the calculator falls back to the original object, so the chain keeps a
            // usable value instead of null.
            return calculator(obj) ?? obj;
        }

        /// <summary>
        /// Returns the result of the asynchronous handler if the asynchronous predicate matches, otherwise the incoming object.
        /// </summary>
        public static async Task<T> IfAsync<T>(this T obj, Func<T, Task<bool>> predicate, Func<T, Task<T>> truehandler)
        {
            // ConfigureAwait(false) here and throughout means the continuations do not resume on a
            // captured synchronization context. When the predicate is false, truehandler is never
            // called.
            if (await predicate(obj).ConfigureAwait(false))
                return await truehandler(obj).ConfigureAwait(false);
            return obj;
        }

        /// <summary>
        /// Each IfElseAsync overload mixes a synchronous or asynchronous predicate with synchronous
        /// or asynchronous handlers. Only the handler the predicate selects is awaited or called.
        /// </summary>
        public static async Task<U> IfElseAsync<T, U>(this T obj, Func<T, Task<bool>> predicate,
            Func<T, Task<U>> truehandler, Func<T, Task<U>> falsehandler)
        {
            if (await predicate(obj).ConfigureAwait(false))
                return await truehandler(obj).ConfigureAwait(false);
            return await falsehandler(obj).ConfigureAwait(false);
        }

        public static async Task<U> IfElseAsync<T, U>(this T obj, Func<T, Task<bool>> predicate,
            Func<T, U> truehandler, Func<T, U> falsehandler)
        {
            // The predicate is awaited first, and then a synchronous handler computes the value
            // directly.
            return await predicate(obj).ConfigureAwait(false)
                ? truehandler(obj)
                : falsehandler(obj);
        }

        public static async Task<U> IfElseAsync<T, U>(this T obj, Func<T, Task<bool>> predicate,
            Func<T, U> truehandler, Func<T, Task<U>> falsehandler)
        {
            if (await predicate(obj).ConfigureAwait(false))
                return truehandler(obj);
            return await falsehandler(obj).ConfigureAwait(false);
        }

        public static async Task<U> IfElseAsync<T, U>(this T obj, Func<T, Task<bool>> predicate,
            Func<T, Task<U>> truehandler, Func<T, U> falsehandler)
        {
            if (await predicate(obj).ConfigureAwait(false))
                return await truehandler(obj).ConfigureAwait(false);
            return falsehandler(obj);
        }

        public static async Task<U> IfElseAsync<T, U>(this T obj, Func<T, bool> predicate,
            Func<T, Task<U>> truehandler, Func<T, Task<U>> falsehandler)
        {
            if (predicate(obj))
                return await truehandler(obj).ConfigureAwait(false);
            return await falsehandler(obj).ConfigureAwait(false);
        }

        public static Task<U> IfElseAsync<T, U>(this T obj, Func<T, bool> predicate,
            Func<T, U> truehandler, Func<T, U> falsehandler)
        {
            // This method is not async, so an exception from the predicate or a handler is thrown
            // straight out of the call instead of being stored in the returned task. The task it
            // returns has already completed.
            return Task.FromResult(predicate(obj) ? truehandler(obj) : falsehandler(obj));
        }

        public static async Task<U> IfElseAsync<T, U>(this T obj, Func<T, bool> predicate,
            Func<T, U> truehandler, Func<T, Task<U>> falsehandler)
        {
            if (predicate(obj))
                return truehandler(obj);
            return await falsehandler(obj).ConfigureAwait(false);
        }

        public static async Task<U> IfElseAsync<T, U>(this T obj, Func<T, bool> predicate,
            Func<T, Task<U>> truehandler, Func<T, U> falsehandler)
        {
            if (predicate(obj))
                return await truehandler(obj).ConfigureAwait(false);
            return falsehandler(obj);
        }

        public static async Task<U> IfNullAsync<T, U>(this T obj, Func<T, Task<U>> calculator,
            Func<T, Task<U>> nullhandler)
        {
            // The awaited calculator result is used unless it is null; only then is nullhandler
            // called and awaited.
            return await calculator(obj).ConfigureAwait(false) ?? await nullhandler(obj).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the asynchronous calculation with the incoming object as Source if its result is not null, otherwise returns the incoming object.
        /// </summary>
        public static async Task<T> IfNotNull<T>(this T obj, Func<T, Task<T>> calculator)
        {
            // If the asynchronous calculator produces null, the incoming object is returned
            // instead.
            return await calculator(obj).ConfigureAwait(false) ?? obj;
        }

        /// <summary>
        /// Passes the result from the Task into the asynchronous evaluator and returns its result
        /// </summary>
        public static async Task<TResult> MapAsync<TSource, TResult>(this Task<TSource> task,
            Func<TSource, Task<TResult>> evaluator)
        {
            // The source task is awaited before the evaluator is called, so the evaluator never
            // sees an unfinished value.
            Func<TSource, Task<TResult>> func = evaluator;
            var result = await task.ConfigureAwait(false);
            return await func(result).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs an action after the task has completed. The result from the task will be returned unchanged (pass-through)
        /// </summary>
        public static async Task<T> NextAlways<T>(this Task<T> task, Action action)
        {
            // The action runs only if the task completes without throwing. An exception from the
            // task propagates before the action is called.
            T obj = await task.ConfigureAwait(false);
            action();
            return obj;
        }

        /// <summary>
        /// Runs an asynchronous action after the task has completed. The result from the task will be returned unchanged (pass-through)
        /// </summary>
        public static async Task<T> NextAlwaysAsync<T>(this Task<T> task, Func<Task> action)
        {
            // The result is held while the asynchronous action is awaited, and it is returned only
            // after that action finishes.
            T result = await task.ConfigureAwait(false);
            await action().ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Runs an asynchronous action after the task has completed. The result from the task will be passed through if the action succeeds, otherwise the error of the action will be returned
        /// </summary>
        public static async Task<OperationResult> NextAlwaysAsync<T>(this Task<OperationResult> task,
            Func<Task<OperationResult>> action)
        {
            // Both results are always computed, in this order. A failure of the second result
            // takes precedence; otherwise the first is returned as it is, even if it failed
            // itself. For example, first failed and second succeeded returns the first failure,
            // while first succeeded and second failed returns the second failure.
            OperationResult first = await task.ConfigureAwait(false);
            OperationResult second = await action().ConfigureAwait(false);
            if (!second.Success)
                return second;
            return first;
        }

        /// <summary>
        /// Runs an asynchronous action after the task has completed. The result from the task will be passed through if the action succeeds, otherwise the error of the action will be returned
        /// </summary>
        public static async Task<OperationResult<T>> NextAlwaysAsync<T>(this Task<OperationResult<T>> task,
            Func<Task<OperationResult>> action)
        {
            // The same precedence applies as in the non-generic overload, but a failed second
            // result is rewrapped as OperationResult<T> so that the return type matches.
            OperationResult<T> first = await task.ConfigureAwait(false);
            OperationResult second = await action().ConfigureAwait(false);
            if (!second.Success)
                return new OperationResult<T>(second);
            return first;
        }

        /// <summary>
        /// Wraps a Task execution between a prolog and an epilog action.
        /// </summary>
        public static async Task<TResult> Wrapped<TResult>(this Task<TResult> task, Action<bool> wrapper)
        {
            // The wrapper gets true before the task is awaited and false after it completes, fails
            // or is cancelled.
            wrapper(true);
            // The wrapper receives true when Wrapped is invoked. The task is handed in already
            // created, so it may already be running at that point.
            try
            {
                TResult result = await task.ConfigureAwait(false);
                return result;
            }
            finally
            {
                // Because this call sits in finally, the wrapper receives false whether the await
                // returns, throws or is cancelled.
                wrapper(false);
            }
        }

        #region String Helpers

        public static string ParseSubstring(this string s, string begin, string end)
        {
            // The updated search position is written to a discarded local, so callers of this
            // overload cannot see where the match ended.
            int temp = 0;
            return ParseSubstring(s, begin, end, ref temp);
        }

        /// <summary>
        /// The position is passed by reference, so after the call the caller's from holds whatever
        /// value Tools.ParseSubstring leaves in it.
        /// </summary>
        public static string ParseSubstring(this string s, string begin, string end, ref int from)
        {
            return Tools.ParseSubstring(s, begin, end, ref from);
        }

        public static string ParseSubstring(this string s, string begin)
        {
            // The search starts at position 0.
            return ParseSubstring(s, begin, 0);
        }

        public static string ParseSubstring(this string s, string begin, int from)
        {
            return Tools.ParseSubstring(s, begin, from);
        }

        public static OperationResult<string> ParseSubstring(this string s, string begin, string end, HTTPRequest r,
            string stockid, string info, ref int from, IOperationImage? img = null)
        {
            // If the parse returns null, the ?. operator skips ToOperationResult, and ?? then
            // produces a ParseError whose message is "Unable to find " followed by info. The from
            // value passed in is still advanced by the inner call.
            return s.ParseSubstring(begin, end, ref from)?.ToOperationResult() ??
                   (OperationResult<string>) new OperationError(ErrorTypes.ParseError,
                       "Unable to find " + info, r, stockid, img);
        }

        public static OperationResult<string> ParseSubstring(this string s, string begin, string end, HTTPRequest r,
            string stockid, string info, IOperationImage? img = null)
        {
            // This variant matches the ref overload but always searches from the start of the
            // string.
            return s.ParseSubstring(begin, end)?.ToOperationResult() ??
                   (OperationResult<string>) new OperationError(ErrorTypes.ParseError,
                       "Unable to find " + info, r, stockid, img);
        }

        public static OperationResult<string> ParseSubstring(this string s, string begin,
            HTTPRequest r, string stockid, string info, IOperationImage? img = null)
        {
            // This variant takes only a begin marker and turns a null result into the same
            // ParseError as the other overloads.
            return s.ParseSubstring(begin)?.ToOperationResult() ??
                   (OperationResult<string>) new OperationError(ErrorTypes.ParseError,
                       "Unable to find " + info, r, stockid, img);
        }

        /// <summary>
        /// Search for an arbitrary substring given a provided list of substring definitions, returning the first result.
        /// </summary>
        /// <param name="s">String to parse</param>
        /// <param name="defs">Substring definitions to search for</param>
        public static OperationResult<string> ParseAnySubstring(this string s, SubstringDefinition[] defs,
            HTTPRequest r, string stockid, string info, IOperationImage? img = null, int ofs = 0)
        {
            // The method tries defs[ofs]; on an error the lambda either returns that error, when
            // ofs is the last index, or recurses with ofs + 1. With three definitions it tries
            // indexes 0, 1 and 2 in turn, and the error from index 2 is the one returned. An empty
            // array throws at defs[0].
            return s.ParseSubstring(defs[ofs].Begin, defs[ofs].End, r, stockid, info, img).NextOnError(err =>
                ofs >= defs.Length - 1 ? err : ParseAnySubstring(s, defs, r, stockid, info, img, ofs + 1));
        }

        public static string ParseLastSubstring(this string s, string begin, string end)
        {
            // Delegates to Tools.ParseLastSubstring, which the name and the other overloads tie to
            // the last occurrence of the begin and end markers.
            return Tools.ParseLastSubstring(s, begin, end);
        }

        public static string ParseLastSubstring(this string s, string begin, string end, int from)
        {
            return Tools.ParseLastSubstring(s, begin, end, from);
        }

        public static OperationResult<string> ParseLastSubstring(this string s, string begin, string end, HTTPRequest r,
            string stockid, string info)
        {
            // A null result from the last-occurrence parse becomes a ParseError. Unlike the other
            // overloads, this error carries no image.
            return s.ParseLastSubstring(begin, end)?.ToOperationResult() ??
                   (OperationResult<string>) new OperationError(ErrorTypes.ParseError,
                       "Unable to find " + info, r, stockid);
        }

        public static string[] ParseSubstrings(this string s, SubstringDefinition[] defs)
        {
            // Each definition in defs is matched against the string by Tools, and the result is
            // one string per entry.
            return Tools.ParseSubstrings(s, defs);
        }

        public static string URLEncode(this string s)
        {
            // The encoding and decoding rules come from Tools, and these two methods only expose
            // them as extension calls.
            return Tools.URLEncode(s);
        }

        public static string URLDecode(this string s)
        {
            return Tools.URLDecode(s);
        }

        /// <summary>
        /// Joins the entries in an enumerable together
        /// </summary>
        public static string JoinStrings(this IEnumerable<string> strings, string separator)
        {
            // string.Join treats null entries as empty strings; an empty sequence gives an empty
            // string.
            return string.Join(separator, strings);
        }

        #endregion String Helpers

        #region JSON Helpers

        public static T QueryJObjectField<T>(this JObject obj, string path, JTokenType[] allowedtypes,
            string location)
        {
            // These query helpers forward to Tools. The allowed token types, given singly or as an
            // array, limit which JTokenType the field or array item at path or index may have. The
            // location text is passed along for Tools' error reporting.
            return Tools.QueryJObjectField<T>(obj, path, allowedtypes, location);
        }

        public static T QueryJObjectField<T>(this JObject obj, string path, JTokenType allowedtype,
            string location)
        {
            return Tools.QueryJObjectField<T>(obj, path, allowedtype, location);
        }

        public static T QueryJArrayItem<T>(this JArray arr, int index, JTokenType[] allowedtypes, string location)
        {
            return Tools.QueryJArrayItem<T>(arr, index, allowedtypes, location);
        }

        public static T QueryJArrayItem<T>(this JArray arr, int index, JTokenType allowedtype, string location)
        {
            return Tools.QueryJArrayItem<T>(arr, index, allowedtype, location);
        }

        public static bool DoesTokenExist(this JToken obj, string token)
        {
            // Whether the named token exists under obj is decided by Tools.DoesTokenExist.
            return Tools.DoesTokenExist(obj, token);
        }

        public static OperationResult<Dictionary<string, T>> CheckTokens<T>(this JObject obj, string[] tokens,
            string info, string stockid, HTTPRequest r, IOperationImage? img = null, bool allownullvalues = false,
            IReadOnlySet<string> optional = null, IReadOnlySet<string> canbenull = null)
        {
            // The optional and canbenull sets are passed through unchanged to Tools.CheckTokens,
            // which builds the dictionary of checked values.
            return Tools.CheckTokens<T>(obj, tokens, info, stockid, r, img, allownullvalues, optional, canbenull);
        }

        public static OperationResult<T> CheckToken<T>(this JObject obj, string token,
            string info, string stockid, HTTPRequest r, IOperationImage? img = null, bool allownullvalue = false)
        {
            return Tools.CheckToken<T>((JToken) obj, token, info, stockid, r, img, allownullvalue);
        }

        public static OperationResult<T[]> CheckTokenArray<T>(this JObject obj, string token,
            string info, string stockid, HTTPRequest r, IOperationImage? img = null, bool allownullvalue = false)
        {
            // The token is first required to be a JArray. Each element is then type-checked as T
            // with an info text such as "index #2 at " plus info, and MergeResults combines the
            // per-element results into the T[] result.
            return CheckToken<JArray>(obj, token, info, stockid, r, img, allownullvalue)
                .Next(jArr => jArr.Select((jt, i) =>
                    CheckTokenType<T>(jt, "index #" + i.ToStringInvariant() + " at " + info, stockid, r, img)).MergeResults());
        }

        public static OperationResult<T> CheckTokenAllowMissing<T>(this JObject obj, string token, T defvalue,
            string info, string stockid, HTTPRequest r, IOperationImage? img = null)
        {
            // Tools receives defvalue for the case where the token is absent.
            return Tools.CheckTokenAllowMissing<T>(obj, token, defvalue, info, stockid, r, img);
        }

        public static OperationResult<T> CheckTokenType<T>(this JToken token, string info, string stockid, HTTPRequest r,
            IOperationImage? img = null)
        {
            return Tools.CheckTokenType<T>(token, info, stockid, r, img);
        }

        public static OperationResult<KeyValuePair<string, T>> ToKeyValuePair<T>(this JProperty prop, string info,
            string stockid, HTTPRequest r, IOperationImage? img = null)
        {
            // The property's value is type-checked as T first, and only a successful check is
            // paired with the property name.
            return prop.Value.CheckTokenType<T>(info, stockid, r, img)
                .Next(val => new KeyValuePair<string, T>(prop.Name, val).ToOperationResult());
        }

        #endregion JSON Helpers

        #region Enumerable helpers

        public static IEnumerable<T> AppendLimited<T>(this IEnumerable<T> list, IEnumerable<T>? append, int limit)
        {
            // If append is empty, the list comes back unchanged whatever the limit.
            if (!append.Any())
                return list;
            // The method keeps the first limit minus count items of the list, then adds append.
            // For example, 10 items, 3 to append and a limit of 8 give 5 plus 3. If append alone
            // reaches the limit, Take gets zero or less and yields nothing. Note that append is
            // enumerated by Any, by Count and again by Concat.
            return list.Take(limit - append.Count()).Concat(append);
        }

        public static OperationResult<T[]> ParseUniform<T>(this JArray arr, string info, string stockid, HTTPRequest r)
        {
            // No image is passed to Tools for this array check.
            return Tools.ParseUniformJArray<T>(arr, info, stockid, r, null);
        }

        public static JArray ToJArray(this IEnumerable<string> arr)
        {
            return Tools.ConvertArrayToJArray(arr);
        }

        public static OperationResult<Dictionary<string, string>> ToStringDictionary(this JObject obj, string stockid,
            HTTPRequest r, string loc)
        {
            return Tools.ConvertJObjectToDictionary(stockid, r, obj, loc);
        }

        public static JObject AddProperty(this JObject obj, string key, JToken token)
        {
            // The indexer adds the key or overwrites any existing value under it.
            obj[key] = token;
            return obj;
        }

        public static JObject AddPropertyIf(this JObject obj, Func<bool> predicate, string key, JToken token)
        {
            // The already built token is wrapped in a lambda so that the lazy overload handles
            // both cases.
            return obj.AddPropertyIf(predicate, key, () => token);
        }

        public static JObject AddPropertyIf(this JObject obj, Func<bool> predicate, string key, Func<JToken> evaluator)
        {
            // The evaluator is called only when the predicate holds, so a costly token is never
            // built for a skipped property.
            if (!predicate())
                return obj;
            return obj.AddProperty(key, evaluator());
        }

        #endregion

        #region Async helpers

        public static ValueTask<T> AsValueTask<T>(this Task<T> task)
        {
            // The ValueTask wraps the same Task instance, and awaiting it awaits that task.
            return new ValueTask<T>(task);
        }

        public static ValueTask AsValueTask(this Task task)
        {
            return new ValueTask(task);
        }

        #endregion Async helpers

        #region Dictionary helpers

        public static IReadOnlyDictionary<TKey, TValue> ToReadOnly<TKey, TValue>(this IDictionary<TKey, TValue> dict)
        {
            // This is a cast, not a copy, so the view reflects later changes to dict. It throws
            // InvalidCastException for an IDictionary implementation that does not also implement
            // IReadOnlyDictionary.
            return (IReadOnlyDictionary<TKey, TValue>) dict;
        }

        public static Dictionary<TKey, TValue> AddEntry<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key,
            TValue value)
        {
            // The indexer overwrites an existing key instead of throwing as Dictionary.Add would.
            dict[key] = value;
            return dict;
        }

        /// <summary>
        /// Merges values in the given enumerable into the provided hashset
        /// </summary>
        public static HashSet<T> AddValues<T>(this HashSet<T> set, IEnumerable<T>? values)
        {
            // HashSet.Add ignores values already present, so duplicates are merged silently.
            foreach (T val in values)
                set.Add(val);
            return set;
        }

        /// <summary>
        /// Merges values in the given array into the provided hashset
        /// </summary>
        public static HashSet<T> AddValues<T>(this HashSet<T> set, T[]? values)
        {
            // Array variant of the merge above, indexing directly instead of using an enumerator.
            int length = values.Length;
            for (int index = 0; index < length; ++index)
                set.Add(values[index]);
            return set;
        }

        public static TValue TryGetValue<TKey, TValue>(this Dictionary<TKey, TValue> idx, TKey key)
            where TValue : class
        {
            // A missing key returns default, which is null because of the class constraint. The
            // key is looked up twice, once by ContainsKey and once by the indexer.
            return !idx.ContainsKey(key) ? default : idx[key];
        }

        public static TValue TryGetValue<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> idx, TKey key)
            where TValue : class
        {
            return !idx.ContainsKey(key) ? default : idx[key];
        }

        public static string Dump<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> idx)
        {
            // The output reads "[k1] = v1; [k2] = v2" in the dictionary's key enumeration order.
            return idx.Keys.Select(key => $"[{key}] = {idx[key]}").JoinStrings("; ");
        }

        public static string Dump<TKey, TValue>(this Dictionary<TKey, TValue> idx)
        {
            // The cast selects the IReadOnlyDictionary overload. Without it, idx.Dump() would bind
            // back to this method and recurse forever.
            return ((IReadOnlyDictionary<TKey, TValue>) idx).Dump();
        }

        public static bool HasNonNullValue<TKey, TValue>(this Dictionary<TKey, TValue> idx, TKey key)
        {
            // The result is false for a missing key and for a key mapped to null. When TValue is a
            // non-nullable value type, it reduces to ContainsKey.
            return idx.ContainsKey(key) && idx[key] != null;
        }

        public static bool HasNonNullValue<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> idx, TKey key)
        {
            return idx.ContainsKey(key) && idx[key] != null;
        }

        #endregion Dictionary helpers

        public static T[] FilterNulls<T>(this T[] arr)
            where T : class
        {
            // The throw in Select is never reached, because Where has already dropped every null
            // entry.
            return arr.Where(entry => entry != null)
                .Select(entry => entry ?? throw new NullReferenceException()).ToArray();
        }

        /// <summary>
        /// Gets the guid from its URL-safe base64 form, or an empty guid if the string cannot be decoded
        /// </summary>
        /// <param name="base64"></param>
        /// <returns></returns>
        public static Guid GuidFromBase64(string base64)
        {
            try
            {
                // The character swaps undo those made by ToBase64, and "==" restores the padding
                // that was stripped. A 16-byte Guid encodes to 24 characters ending in "==", so 22
                // characters come in. Any decoding or length failure yields Guid.Empty.
                return new Guid(Convert.FromBase64String(base64.Replace("-", "/").Replace("_", "+") + "=="));
            }
            catch
            {
                return new Guid();
            }
        }

        public static string ToBase64(this Guid guid)
        {
            // A Guid's 16 bytes give 24 Base64 characters ending in "==". After the "/" and "+"
            // swaps and the removal of "=", 22 characters remain, which GuidFromBase64 accepts.
            return Convert.ToBase64String(guid.ToByteArray()).Replace("/", "-").Replace("+", "_").Replace("=", "");
        }

        public static JValue ToJValue(this string? s)
        {
            // A null string becomes an explicit JSON null instead of a JValue holding a null
            // string.
            return s != null ? new JValue(s) : JValue.CreateNull();
        }

        public static JValue ToJValue(this int i)
        {
            return new JValue(i);
        }

        public static DateTime ToMonthYear(this DateTime d)
        {
            // The time of day is dropped and the day is set to 1, so day 17 at 14:30 becomes day 1
            // at 00:00. The DateTime constructor used here gives a Kind of Unspecified.
            return new DateTime(d.Year, d.Month, 1);
        }

        public static DateTime ToYear(this DateTime d)
        {
            // The result is the first of January of the same year at midnight, with a Kind of
            // Unspecified.
            return new DateTime(d.Year, 1, 1);
        }

        /// <summary>
        /// Get the DateTime of the BEGINNING of the day of any given date in UTC
        /// </summary>
        /// <param name="t">DateTime to get the date from</param>
        /// <returns>the same Date but with time 0:00:00, in the UTC time zone</returns>
        public static DateTime ToBeginningOfDayUTC(this DateTime t)
        {
            // Unlike ToMonthYear and ToYear, the conversion to UTC is done by Tools.
            return Tools.GetBeginningOfDayUTC(t);
        }

        public static OperationResult<DateTime> TryParseDateTime(this string dstr, HTTPRequest r, string stockid,
            string loc, IOperationImage? img = null)
        {
            // This forwards to Tools, passing the request, stock id, location and image along for
            // error reporting.
            return Tools.TryParseDateTime(dstr, r, stockid, loc, img);
        }

        #region EnumerableHelpermemes

        /// <summary>
        /// The method runs eagerly: every element is visited at once in enumeration order, unlike a
        /// lazy LINQ projection.
        /// </summary>
        public static void ApplyToEach<T>(this IEnumerable<T> arr, Action<T> action)
        {
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var entry in arr)
                action(entry);
        }

        // ReSharper disable once InconsistentNaming
        // For some reason the built-in MD5 class and its async methods do not support simply hashing a string, so we need an extension to do it nicely 
        public static Task<OperationResult<string>> CalcHashAsync(this MD5 md5, string s,
            CancellationToken token, bool toLower = false,
            Encoding encoding = null)
        {
            // A null encoding falls back to UTF-8. The chosen encoding decides the bytes, and so
            // the hash, for any non-ASCII text.
            byte[] toBeHashed = encoding?.GetBytes(s) ?? Encoding.UTF8.GetBytes(s);
            return md5.CalcHashAsync(toBeHashed, token, toLower);
        }

        public static async Task<OperationResult<string>> CalcHashAsync(this MD5 md5, byte[] data,
            CancellationToken token, bool toLower = false)
        {
            // The byte array is wrapped in a stream because ComputeHashAsync reads from a Stream.
            // await using disposes that stream asynchronously when the method ends.
            await using var ms = new MemoryStream(data);
            try
            {
                // BitConverter.ToString writes the 16 hash bytes as 47 characters of uppercase hex
                // pairs joined by hyphens. Removing the hyphens leaves 32 uppercase characters,
                // which toLower lowercases.
                string hash = BitConverter.ToString(await md5.ComputeHashAsync(ms, token).ConfigureAwait(false)).Replace("-", "");
                return (toLower ? hash.ToLowerInvariant() : hash).ToOperationResult();
            }
            catch (TaskCanceledException)
            {
                // Only TaskCanceledException is caught. In that case a result built from true is
                // returned in place of a hash, and any other exception propagates.
                return new OperationResult<string>(true);
            }
        }

        public static async Task<OperationResult<string>> CalcHashAsync(this MD5 md5, Stream data,
            CancellationToken token, bool toLower = false)
        {
            try
            {
                // Hashing reads the stream from its current position, and the stream is left open
                // for the caller to dispose.
                string hash = BitConverter.ToString(await md5.ComputeHashAsync(data, token).ConfigureAwait(false)).Replace("-", "");
                return (toLower ? hash.ToLowerInvariant() : hash).ToOperationResult();
            }
            catch (TaskCanceledException)
            {
                // A TaskCanceledException is mapped to the same result as in the byte overload.
                return new OperationResult<string>(true);
            }
        }

        #endregion
    }
}
