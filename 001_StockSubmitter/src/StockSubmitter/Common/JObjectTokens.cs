/*
 * Reads named properties from a JSON object into separate typed lookup tables (strings, ints,
 * longs, doubles, bools, DateTimes, nested objects, arrays, and keys that must be null), so
 * callers get each value with its real C# type. ParseJSON runs one typed check per key array, in a
 * fixed order, and stops at the first failure, returning that error. If every check passes, it can
 * also reject properties that no array names. The constructor fills the tables, substituting a
 * shared empty dictionary for each table that was not requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using StockSubmitter.Net;

namespace StockSubmitter.Common
{
	//this class exists to solve the problem that there is no standard way to pass a type
	//to another class along with its C#-level type information, meaning code that works for
	//strings will not work for DateTimes, etc, which is a real problem for our code
	internal class JObjectTokens
	{	
		/// <summary>
		/// Each of these static empty dictionaries is shared by every instance built without that
		/// kind of key, so its table has no entries rather than being null.
		/// </summary>
		static readonly Dictionary<string, string> emptysvalues = new Dictionary<string, string>();
		public IReadOnlyDictionary<string, string> StringValues { get; }

		static readonly Dictionary<string, int> emptyivalues = new Dictionary<string, int>();
		public IReadOnlyDictionary<string, int> IntValues { get; }
		
		static readonly Dictionary<string, long> emptylvalues = new Dictionary<string, long>();
		public IReadOnlyDictionary<string, long> LongValues { get; }
		
		static readonly Dictionary<string, double> emptydvalues = new Dictionary<string, double>();
		public IReadOnlyDictionary<string, double> DoubleValues { get; }
		
		static readonly Dictionary<string, bool> emptybvalues = new Dictionary<string, bool>();
		public IReadOnlyDictionary<string, bool> BoolValues { get; }
		
		static readonly Dictionary<string, DateTime> emptydtvalues = new Dictionary<string, DateTime>();
		public IReadOnlyDictionary<string, DateTime> DateTimeValues { get; }
		
		static readonly Dictionary<string, JObject> emptyovalues = new Dictionary<string, JObject>();
		public IReadOnlyDictionary<string, JObject> ObjectValues { get; }

		static readonly Dictionary<string, JArray> emptyavalues = new Dictionary<string, JArray>();
		public IReadOnlyDictionary<string, JArray> ArrayValues { get; }
		
		static readonly Dictionary<string, bool> emptynvalues = new Dictionary<string, bool>();
		public IReadOnlyDictionary<string, bool> NullValues { get; }

		/// <summary>
		/// Any argument may be null; it is then replaced by the matching empty table, so every
		/// property is non-null.
		/// </summary>
		public JObjectTokens(Dictionary<string, string>? svalues, Dictionary<string, int>? ivalues, Dictionary<string, long>? lvalues, Dictionary<string, double>? dvalues,
			Dictionary<string, bool>? bvalues, Dictionary<string, DateTime>? dtvalues, Dictionary<string, JObject>? ovalues, Dictionary<string, JArray>? avalues, Dictionary<string, bool>? nvalues)
		{
			StringValues = svalues ?? emptysvalues;
			IntValues = ivalues ?? emptyivalues;
			LongValues = lvalues ?? emptylvalues;
			DoubleValues = dvalues ?? emptydvalues;
			BoolValues = bvalues ?? emptybvalues;
			DateTimeValues = dtvalues ?? emptydtvalues;
			ObjectValues = ovalues ?? emptyovalues;
            ArrayValues = avalues ?? emptyavalues;
            NullValues = nvalues ?? emptynvalues;
		}

        /// <summary>
        /// Each key array selects the typed table it fills. Passing null for an array skips that
        /// check entirely. The loc, stockid, r and img arguments are passed to each check and used
        /// in every error built here.
        /// </summary>
        public static OperationResult<JObjectTokens> ParseJSON(JObject obj, HTTPRequest r, string stockid, string loc, bool exact, string[]? skeys = null, string[]? ikeys = null, string[]? lkeys = null, string[]? dkeys = null,
            string[]? bkeys = null, string[]? dtkeys = null, string[]? okeys = null, string[]? akeys = null, string[]? nkeys = null, IOperationImage? img = null, bool allownullvalues = false,
            IReadOnlySet<string>? optional = null, IReadOnlySet < string >? canbenull = null)
        {
            // A failure here returns at once, so the later type checks do not run.
            var sr = skeys == null ? emptysvalues.ToOperationResult() : obj.CheckTokens<string>(skeys, loc, stockid, r, img, allownullvalues, optional, canbenull);
            if (!sr.Success)
                return sr.Error;

            var ir = ikeys == null ? emptyivalues.ToOperationResult() : obj.CheckTokens<int>(ikeys, loc, stockid, r, img, allownullvalues, optional, canbenull);
            if (!ir.Success)
                return ir.Error;

            var lr = lkeys == null ? emptylvalues.ToOperationResult() : obj.CheckTokens<long>(lkeys, loc, stockid, r, img, allownullvalues, optional, canbenull);
            if (!lr.Success)
                return lr.Error;

            var dr = dkeys == null ? emptydvalues.ToOperationResult() : obj.CheckTokens<double>(dkeys, loc, stockid, r, img, allownullvalues, optional, canbenull);
            if (!dr.Success)
                return dr.Error;

            var br = bkeys == null ? emptybvalues.ToOperationResult() : obj.CheckTokens<bool>(bkeys, loc, stockid, r, img, allownullvalues, optional, canbenull);
            if (!br.Success)
                return br.Error;

            var dtr = dtkeys == null ? emptydtvalues.ToOperationResult() : obj.CheckTokens<DateTime>(dtkeys, loc, stockid, r, img, allownullvalues, optional, canbenull);
            if (!dtr.Success)
                return dtr.Error;

            var or = okeys == null ? emptyovalues.ToOperationResult() : obj.CheckTokens<JObject>(okeys, loc, stockid, r, img, allownullvalues, optional, canbenull);
            if (!or.Success)
                return or.Error;

            var ar = akeys == null ? emptyavalues.ToOperationResult() : obj.CheckTokens<JArray>(akeys, loc, stockid, r, img, allownullvalues, optional, canbenull);
            if (!ar.Success)
                return ar.Error;

			// With no nkeys the null table stays empty. Otherwise it maps each accepted key to
			// true.
			var nr = emptynvalues.ToOperationResult();

			if (nkeys != null)
			{
                // A key listed in optional whose token is absent is dropped. Any other key must
                // resolve to a token of JSON null type. For example, with nkeys ["a"], {"a":null}
                // yields {a: true}, {"a":1} yields "is not equal to null", and {} yields "Missing
                // token" unless "a" is optional.
                nr = nkeys.Where(key => optional?.Contains(key) != true || obj.SelectToken(key) != null).Select(key => obj.SelectToken(key) == null ?
                    new OperationError(ErrorTypes.ParseError, $"Missing token {obj.Path}.{key} in {loc}", r, stockid, img) :
                    obj.SelectToken(key)!.Type != JTokenType.Null ?
                    new OperationError(ErrorTypes.ParseError, $"{obj.Path}.{key} is not equal to null in {loc}", r, stockid, img) : key.ToOperationResult()).MergeResults()
					.Next((keys) => new Dictionary<string, bool>(keys.Select(key => new KeyValuePair<string, bool>(key, true))).ToOperationResult());
                if (!nr.Success)
                    return nr.Error;
            }

			// Exact mode rejects any top-level property of obj whose name is not listed in any key
			// array. The check compares against property names, not token paths.
			if (exact)
			{
				// Merges every requested key into one lookup; arrays passed as null count as
				// empty.
				var allkeys = new Dictionary<string, bool>(new[] { skeys, ikeys, lkeys, dkeys, bkeys, dtkeys, okeys, akeys, nkeys }.SelectMany(keys => keys ?? Array.Empty<string>()).Select(key => new KeyValuePair<string, bool>(key, true)));
				// Collects all unlisted property names, so a single error can report every one of
				// them.
				var locked = obj.Properties().Where(p => !allkeys.ContainsKey(p.Name)).Select(p => p.Name).ToArray();
				if (locked.Length != 0)
					return new OperationError(ErrorTypes.ParseError, $"Unknown properties [{FunctionalHelpers.JoinStrings(locked, ", ")}] of {obj.Path} at {loc}", r, stockid, img);
            }

			// Each table comes from its check's result, so it holds only the keys that check
			// accepted.
			return new JObjectTokens(sr.ResultData, ir.ResultData, lr.ResultData, dr.ResultData, br.ResultData, dtr.ResultData, or.ResultData, ar.ResultData, nr.ResultData).ToOperationResult();
        }
	}
}
