/*
 * Helpers for the submit code: form-style URL encoding and decoding, marker-based substring
 * extraction, and typed reads of JSON fields through Newtonsoft.Json's JObject and JArray. It also
 * labels an HTTP reply produced by a captive portal, router page, blocking page or proxy instead
 * of the real server. CheckForBadProxy uses ParseSubstring for its last test, and the JSON readers
 * put the caller's location text into every exception they throw.
 */
using System;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;

using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace SyncLib.Submit
{
	internal static class Tools
	{
		/// <summary>
		/// Escapes with Uri.EscapeDataString, then turns %20 into + and forces ' and ~ into percent
		/// form, e.g. "a b~" becomes "a+b%7E"; name is only used to log a null input.
		/// </summary>
		public static string URLEncode(string s,string name=null)
		{
            if ((s==null)&&(name!=null))
                Debug.DTrace.Log("Submit","URLEncode is called with a null parameter. Name = "+name);
            var len=s.Length;
            // Longer inputs are escaped slice by slice, so no single EscapeDataString call gets
            // more than 65000 characters, and the escaped slices are concatenated.
            if (len > 65000)
            {
                var sb=new StringBuilder();
                for (int i = 0, n; i < len; i+=n)
                {
                    // A slice never ends between the two halves of a surrogate pair.
                    n = (i + 65000 < len && char.IsHighSurrogate(s[i + 64999])) ? 64999 : 65000;
                    sb.Append(Uri.EscapeDataString((i + n < len) ? s.Substring(i, n) : s.Substring(i)).Replace("%20", "+").Replace("'", "%27").Replace("~", "%7E"));
                }
                return sb.ToString();
            }
			return Uri.EscapeDataString(s).Replace("%20", "+").Replace("'", "%27").Replace("~", "%7E");
		}
		/// <summary>
		/// Reverses URLEncode: + becomes %20 before unescaping, so only spaces sent as + turn into
		/// spaces while an escaped plus (%2B) decodes to a literal plus.
		/// </summary>
		public static string URLDecode(string s)
		{
			return Uri.UnescapeDataString(s.Replace("%7E","~").Replace("%27","'").Replace("+","%20"));
		}
        /// <summary>
        /// Returns the text between the first begin at or after from and the next end after it,
        /// moving from to one past the start of that end marker so repeated calls walk forward.
        /// E.g. "x[ab]y[cd]" with "[" and "]" gives "ab" and from 5, then "cd" and from 10. If
        /// either marker is missing it returns null and leaves from unchanged.
        /// </summary>
        public static string ParseSubstring(string s,string begin,string end,ref int from)
        {
            var i=s.IndexOf(begin,from);
            if (i == -1)
                return null;
            i += begin.Length;
            var j=s.IndexOf(end,i);
            if (j == -1)
                return null;
            from = j+1;
            return s.Substring(i, j - i);
        }

        /// <summary>
        /// Returns a short label for the first known marker found, or null when none match. Header
        /// markers are tested before body markers, each in the order written, so the earliest test
        /// wins when several appear; a null header or body is skipped.
        /// </summary>
        public static string CheckForBadProxy(StockSubmitter.Net.HTTPRequest r)
        {
            // Search start for ParseSubstring; the value it is moved to is not read afterwards.
            int i = 0;
            if (r.Header != null)
            {
                if (r.Header.IndexOf("uproxy-") != -1)
                    return "uproxy";
                if (r.Header.IndexOf("html/russia/connect_prot") != -1)
                    return "wifi-router-gateway";
                if (r.Header.IndexOf("Server: wanduck") != -1)
                    return "wanduck";
                if (r.Header.IndexOf("Location: http://data.smartfren.com/") != -1)
                    return "smartfren";
                if (r.Header.IndexOf("Location: http://82.207.79.129:88") != -1)
                    return "Ukrtelekom not active";
                if (r.Header.IndexOf("Location: http://hlife.truecorp.co.th") != -1)
                    return "hlife.truecorp";
                if ((r.Header.IndexOf("/wpwarn/wpcbt_res")!=-1)||(r.Header.IndexOf("/wpwarn/hard")!=-1))
                    return "3BB not paid";
                if (r.Header.IndexOf("Location: http://retrk.ru")!=-1)
                    return "retrk";
                if (r.Header.IndexOf("Location: http://internet.tri.co.id/")!=-1)
                    return "internet.tri.co.id";
                if (r.Header.IndexOf("Location: http://redir.ksu42.ru") != -1)
                    return "KuzbassSvyazUgol not paid";
                if (r.Header.IndexOf("Location: http://frontend.citydom.ru/") != -1)
                    return "CityDom not paid";
                if (r.Header.IndexOf("Location: http://10.200.247.2") != -1)
                    return "Internet not paid";
                if (r.Header.IndexOf("Location: http://portal3.balticom.lv/notice/debt") != -1)
                    return "Balticom not paid";
                if (r.Header.IndexOf(".volia.com/sleep.html")!=-1)
                    return "Volia not paid";
                if (r.Header.IndexOf("Location: http://sowkip.org")!=-1)
                    return "ubar (probably a virus)";
                if (r.Header.IndexOf("eawywsyzjt")!=-1)
                    return "eawywsyzjt (probably a virus)";
             
            }
            if (r.Response != null)
            {
                if (r.Response.IndexOf("block.vash-net.ru") != -1)
                    return "block.vash-net.ru";
                if (r.Response.IndexOf("webadmin/deny/") != -1)
                    return "Airtel Filtering System";
                if (r.Response.IndexOf("Astrill Error") != -1)
                    return "Astrill";
                if (r.Response.IndexOf("Privoxy")!=-1)
                    return "Privoxy";
                if (r.Response.IndexOf("D-LINK CORPORATION, INC") != -1)
                    return "D-Link Router";
                if (r.Response.IndexOf("URL=http://62.112.112.115") != -1)
                    return "MGTS";
                if (r.Response.IndexOf("https://dobrofiles.ru/win_new.php") != -1)
                    return "dobrofiles";
                if (r.Response.IndexOf("\"StarInet\"") != -1)
                    return "StarInet";
                if (r.Response.IndexOf("D-Link Corporation Inc.") != -1)
                    return "D-Link Router: No Internet";
                if (r.Response.IndexOf("//block.inetvl.ru/") != -1)
                    return "Alliance Telecom";
                if (r.Response.IndexOf("/autoIndex.asp')")!=-1)
                    return "Local router or modem";
                if (r.Response.IndexOf("URL=http://82.209.230.24/") != -1)
                    return "Beltelekom";
                if (r.Response.IndexOf("http://nfemo.com/") != -1)
                    return "nfemo.com";
                // Last check: a one-second meta refresh whose URL begins with the prefix in the
                // pattern; the label joins that prefix with the captured rest of the URL up to the
                // closing quote and bracket.
                var s=ParseSubstring(r.Response,"<meta http-equiv=\"Refresh\" content=\"1; URL=http://10.200.","\">",ref i);
                if (s!=null)
                {
                    return "Redirection to 10.200."+s;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks the field up with SelectToken, so path may be a JSON path, and accepts it only if
        /// its token type is in allowedtypes before converting with Value&lt;T&gt;. A missing field
        /// throws Exception, a wrong type InvalidCastException, both naming path and location; an
        /// empty allowedtypes rejects every field.
        /// </summary>
        public static T QueryJObjectField<T>(Newtonsoft.Json.Linq.JObject obj,string path,Newtonsoft.Json.Linq.JTokenType[] allowedtypes,string location)
        {
            var len = allowedtypes.Length;
            var o = obj.SelectToken(path);
            if (o == null)
                throw new Exception("Missing field " + path + " in " + location);
            int j;
            for (j = 0; j < len; j++)
                if (allowedtypes[j] == o.Type)
                    break;
            if (j == len)
                throw new InvalidCastException("Invalid type field " + path + " in " + location + " : " + o.Type.ToString());
            return (o.Value<T>());
        }
        /// <summary>
        /// Same lookup with a single allowed type; it also rejects a null obj up front with an
        /// Exception naming location.
        /// </summary>
        public static T QueryJObjectField<T>(Newtonsoft.Json.Linq.JObject obj,string path,Newtonsoft.Json.Linq.JTokenType allowedtype,string location)
        {
            if (obj == null)
                throw new Exception("Attempting to query field "+path+" of a null object ("+location+")");
            var o = obj.SelectToken(path);
            if (o == null)
                throw new Exception("Missing field " + path + " in " + location);
            if (o.Type != allowedtype)
                throw new InvalidCastException("Invalid type field " + path + " in " + location + " : " + o.Type.ToString());
            return (o.Value<T>());
        }
        /// <summary>
        /// Checks the item at index against allowedtypes and converts it with Value&lt;T&gt;; an
        /// item holding JSON null has type Null and passes only if Null is allowed.
        /// </summary>
        public static T QueryJArrayItem<T>(Newtonsoft.Json.Linq.JArray arr, int index, Newtonsoft.Json.Linq.JTokenType[] allowedtypes, string location)
        {
            var len = allowedtypes.Length;
            var o = arr[index];
            int j;
            for (j = 0; j < len; j++)
                if (allowedtypes[j] == o.Type)
                    break;
            if (j == len)
                throw new InvalidCastException("Invalid type item " + index + " in " + location + " : " + o.Type.ToString());
            return (o.Value<T>());
        }
        /// <summary>
        /// Single-type form of the item check.
        /// </summary>
        public static T QueryJArrayItem<T>(Newtonsoft.Json.Linq.JArray arr, int index, Newtonsoft.Json.Linq.JTokenType allowedtype, string location)
        {
            var o = arr[index];
            if (o.Type != allowedtype)
                throw new InvalidCastException("Invalid type item " + index + " in " + location + " : " + o.Type.ToString());
            return (o.Value<T>());
        }
	}

}
