using System;
using System.Net;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SyncLib.Debug;
using StockSubmitter.Common;

namespace StockSubmitter.Net
{
    /// A class to hold cookies and build the Cookie header for a request from them.
    public class CookieHolder
    {
        /// Remembers, per request host, which cookies with a wrong domain were already logged,
        /// so each of them is logged only once.
        private static readonly Dictionary<string, Dictionary<string, bool>> wrongdomainmsgcache = new Dictionary<string, Dictionary<string, bool>>();

        /// The cookies held, grouped by cookie name.
        private readonly Dictionary<string, List<Cookie>> cookies;

        /// Instantiate a cookie holder that internally manages its own cookies.
        public CookieHolder()
        {
            cookies = new Dictionary<string, List<Cookie>>();
        }

        /// Instantiate a cookie holder with some collection or array of cookies.
        public CookieHolder(IEnumerable<Cookie> cookies)
        {
            this.cookies = new Dictionary<string, List<Cookie>>();
            AddRange(cookies);
        }

        /// Instantiate a cookie holder with a content of another CookieHolder
        public CookieHolder(CookieHolder copyfrom)
        {
            // Each list is copied, so adding to or removing from either holder does not affect the
            // other. The Cookie objects themselves are shared.
            lock (copyfrom.cookies) cookies = new Dictionary<string, List<Cookie>>(copyfrom.cookies.Keys.Select(key => new KeyValuePair<string, List<Cookie>>(key, copyfrom.cookies[key].ToList())));
        }

        /// Instantiate a cookie holder and fill it up with cookies deserializing the input dump string,
        /// one cookie per line in the format produced by GetCookiesDump()
        public CookieHolder(string dump)
        {
            // Columns are domain|flag|path|secure|expires|name|value, and the flag column is
            // ignored. A line with any other column count, such as a value containing '|', is
            // dropped, as is domain ".". Expires "0" means a session cookie, otherwise seconds
            // since the Unix epoch. Duplicates are kept, because Add is not used.
            cookies = new Dictionary<string, List<Cookie>>(dump.Split('\n').Select(line => line.Trim().Split('|'))
                .Where(cols => cols.Length == 7 && cols[0] != ".")
                .Select(cols => new Cookie(cols[5], cols[6], cols[2], cols[0]) { Secure = cols[3] == "TRUE", Expires = cols[4] == "0" ? DateTime.MinValue : DateTime.Parse("Jan 1, 1970 00:00:00 GMT", CultureInfo.InvariantCulture).AddSeconds(Convert.ToInt64(cols[4], CultureInfo.InvariantCulture)) })
                .GroupBy((Cookie c) => c.Name)
                .Select(grp => new KeyValuePair<string, List<Cookie>>(grp.Key, grp.ToList())));
        }

        /// Instantiate a new cookie holder by parsing a JSON array of cookie objects
        public CookieHolder(JArray arr)
        {
            // Rejects the whole array before any cookie is built.
            if (arr.Any(tkn => tkn.Type != JTokenType.Object))
            {
                throw new JsonFormatException("One of the items in the source JSON array is not an object.");
            }

            // Items with domain "." are dropped, and the rest are grouped by name without the path
            // and domain matching that Add does.
            cookies = new Dictionary<string, List<Cookie>>(arr
                .Select((tkn, idx) =>
                {
                    string idxpath = "cookies JSON item #" + idx.ToString(CultureInfo.InvariantCulture);
                    if (tkn.Type != JTokenType.Object)
                    {
                        throw new JsonFormatException(idxpath + " is not an object");
                    }

                    var obj = (JObject)tkn;
                    // "0" marks a session cookie. Any other text is parsed with the invariant
                    // culture, which matches what GetCookiesDumpJSON writes.
                    string expires = Tools.QueryJObjectField<string>(obj, "expires", JTokenType.String, idxpath, false);
                    return new Cookie(Tools.QueryJObjectField<string>(obj, "name", JTokenType.String, idxpath, false),
                        Tools.QueryJObjectField<string>(obj, "value", new[] { JTokenType.Date, JTokenType.String }, idxpath, false),
                        Tools.QueryJObjectField<string>(obj, "path", JTokenType.String, idxpath, false),
                        Tools.QueryJObjectField<string>(obj, "domain", JTokenType.String, idxpath, false))
                    {
                        Secure = Tools.QueryJObjectField<bool>(obj, "secure", JTokenType.Boolean, idxpath, false),
                        Expires = expires == "0" ? DateTime.MinValue : DateTime.Parse(expires, CultureInfo.InvariantCulture)
                    };
                })
                .Where(c => c.Domain != ".")
                .GroupBy(c => c.Name)
                .Select(grp => new KeyValuePair<string, List<Cookie>>(grp.Key, grp.ToList())));
        }

        /// Adds a cookie to the collection, or updates it if it's already there
        public void Add(Cookie cookie)
        {
            lock (cookies)
            {
                if (!cookies.ContainsKey(cookie.Name))
                    cookies[cookie.Name] = new List<Cookie>();
                // Name, path and domain together identify a cookie, compared case-sensitively. A
                // match is replaced in its existing slot, so the list order does not change.
                var idx = cookies[cookie.Name].FindIndex((Cookie c) => c.Path == cookie.Path && c.Domain == cookie.Domain);
                if (idx == -1)
                    cookies[cookie.Name].Add(cookie);
                else
                    cookies[cookie.Name][idx] = cookie;
            }
        }

        /// Adds a collection of cookies to this CookieHolder's internal cookie collection:
        /// Will update preexisting equivalent (IE may overwrite some of them)
        public void AddRange(IEnumerable<Cookie> cookies)
        {
            DTrace.Log("Cookie", "Appending cookies collection...");
            foreach (Cookie cookie in cookies)
                Add(cookie);
            DTrace.Log("Cookie", "Appending cookies collection done");
        }

        /// Adds a collection of cookies to this CookieHolder's internal cookie collection:
        /// Will update preexisting equivalent (IE may overwrite some of them)
        public void AddCollection(CookieHolder coll)
        {
            AddRange(coll.GetCookies());
        }

        /// Removed a cookie with the specified name from the collection, if it exists.
        /// Name of the cookie to remove.
        /// When true removes all cookies matching the name
        public void RemoveCookie(string name, bool all)
        {
            DTrace.Log("Cookie", "Locking cookies to remove");
            try
            {
                lock (cookies)
                {
                    if (!cookies.ContainsKey(name))
                    {
                        // GetCookies locks the same dictionary again; Monitor locks are
                        // re-entrant, so this does not block.
                        DTrace.Log("Cookie", "Cannot find and remove cookie named '" + name + "' in the list: " + string.Join(";", GetCookies().Select(c => c.Name)));
                        return;
                    }

                    // Without all, only the first cookie in the name's list is removed and the
                    // rest stay.
                    if (all || cookies[name].Count == 1)
                    {
                        DTrace.Log("Cookie", "Removed cookies [" + string.Join("], [", cookies[name].Select(c => c.Name)) + "]");
                        cookies.Remove(name);
                    }
                    else
                    {
                        DTrace.Log("Cookie", "Removed first cookie [" + cookies[name].First().Name + "]");
                        cookies[name] = cookies[name].Skip(1).ToList();
                    }
                }
            }
            finally
            {
                DTrace.Log("Cookie", "Cookies unlocked after remove");
                // Runs after the lock is released; GetCookies takes the lock again on its own.
                DTrace.Log("Cookie", "After removal the cookie collection looks like this:\n" + string.Join(";", GetCookies().Select(c => c.Name)));
            }
        }

        /// Returns a copy of this CookieHolder's cookie collection
        /// Entire collection of cookies as a standard C# object array.
        public Cookie[] GetCookies()
        {
            try
            {
                DTrace.Log("Cookie", "Getting cookies...");
                lock (cookies)
                    return cookies.Values.SelectMany(list => list).ToArray();
            }
            finally
            {
                DTrace.Log("Cookie", "Getting cookies completed");
            }
        }

        /// Returns only one cookie from this holder's cookie collection by name
        /// Name of the cookie to be retrieved, matching is case-sensitive
        /// A Cookie object with the specified name or null if not found
        public Cookie GetCookie(string name)
        {
            try
            {
                DTrace.Log("Cookie", $"Getting cookie by name ('{name}')...");
                // Returns the last entry, the latest appended under that name. A replaced cookie
                // keeps its earlier slot.
                lock (cookies) return !cookies.ContainsKey(name) ? null : cookies[name].Last();
            }
            finally
            {
                DTrace.Log("Cookie", $"Getting cookie by name ('{name}') done.");
            }
        }

        /// Gets the cookies by name.
        /// The cookies list.
        /// Name.
        public Cookie[] GetCookiesByName(string name)
        {
            try
            {
                DTrace.Log("Cookie", $"Getting cookies by name ('{name}')...");
                lock (cookies)
                {
                    return cookies.ContainsKey(name) ? cookies[name].ToArray() : Array.Empty<Cookie>();
                }
            }
            finally
            {
                DTrace.Log("Cookie", $"Getting cookies by name ('{name}') done.");
            }
        }

        /// Completely serializes this cookie collection into a string, one cookie per line.
        /// Can be fed into the Constructor for CookieHolder to recreate its state.
        /// string containing cookies data.
        public string GetCookiesDump()
        {
            return string.Join('\n', GetCookies().Select(cookie =>
            {
                string path = cookie.Path;
                // A path not ending in '/' is cut back to its parent directory. For "/a/b" the
                // segments are "/", "a/", "b", and the last is dropped to give "/a/".
                if (path.Length == 0) path = "/";
                if (!path.EndsWith('/'))
                {
                    string[] mypathsegm, pathsegm;
                    // Leading and trailing dots are trimmed so the domain forms a valid Uri host.
                    try { pathsegm = new Uri("http://" + cookie.Domain.Trim().Trim('.') + path).Segments; }
                    catch (UriFormatException ex) { DTrace.Log("Cookie", "Got an UriFormatException (" + ex.Message + ") for cookie domain '" + cookie.Domain + "' (trimmed '" + cookie.Domain.Trim().Trim('.') + "') path '" + path + "'"); throw; }
                    mypathsegm = new string[pathsegm.Length - 1];
                    Array.Copy(pathsegm, mypathsegm, pathsegm.Length - 1);
                    path = string.Join("", mypathsegm);
                }
                // The flag column is TRUE when the domain starts with '.'. Expires at
                // DateTime.MinValue has zero ticks and is written as 0, which the dump constructor
                // reads back as a session cookie.
                return string.Join('|', cookie.Domain, cookie.Domain.StartsWith('.') ? "TRUE" : "FALSE", path, cookie.Secure ? "TRUE" : "FALSE", cookie.Expires.Ticks == 0 ? 0 : Math.Round(cookie.Expires.Subtract(DateTime.Parse("Jan 1, 1970 00:00:00 GMT", CultureInfo.InvariantCulture)).TotalSeconds), cookie.Name, cookie.Value);
            }));
        }

        /// Serializes all cookies in this cookie collection in Netscape/Mozilla cookies.txt file format
        /// A string object containing every single cookie in Netscape cookie format
        public string GetCookiesDumpInNetscapeFormat()
        {
            return string.Join('\n', GetCookies().Select(cookie =>
            {
                string path, domain;
                if (cookie.Path.EndsWith('/'))
                {
                    path = cookie.Path;
                }
                else
                {
                    string[] mypathsegm, pathsegm = new Uri("http://" + cookie.Domain.Trim().Trim('.') + cookie.Path).Segments;
                    mypathsegm = new string[pathsegm.Length - 1];
                    Array.Copy(pathsegm, mypathsegm, pathsegm.Length - 1);
                    path = string.Join("", mypathsegm);
                }

                // Every domain is written with a leading '.', so the include-subdomains column is
                // always TRUE.
                if (cookie.Domain.StartsWith('.'))
                {
                    domain = cookie.Domain;
                }
                else
                {
                    domain = "." + cookie.Domain;
                }

                return string.Join('\t', domain, "TRUE", path, cookie.Secure ? "TRUE" : "FALSE", cookie.Expires.Ticks == 0 ? 0 : Math.Round(cookie.Expires.Subtract(DateTime.Parse("Jan 1, 1970 00:00:00 GMT", CultureInfo.InvariantCulture)).TotalSeconds), cookie.Name, cookie.Value);
            }));
        }


        /// Serializes all cookies in this cookie collection in a JArray. Reviving the cookie collection from a JArray is possible if its format is correct
        /// as follows:
        /// [{ domain, path, secure, expires, name, value }, ...]
        public JArray GetCookiesDumpJSON()
        {
            // Expires uses the invariant culture, or "0" for a session cookie, so the JArray
            // constructor can read it back.
            return new JArray(GetCookies().Select(c => new JObject() { ["domain"] = new JValue(c.Domain), ["path"] = new JValue(c.Path), ["secure"] = new JValue(c.Secure), ["expires"] = new JValue(c.Expires.Ticks == 0 ? "0" : c.Expires.ToString(CultureInfo.InvariantCulture)), ["name"] = new JValue(c.Name), ["value"] = new JValue(c.Value) }));
        }

        /// Serializes all cookies stored inside this CookieHolder into a single string of domain|name=value pairs separated by semicolons
        /// The dump for recaptcha.
        public string GetCookiesDumpForRecaptcha()
        {
            // '%' is encoded before ';' so the "%3B" that is added is not encoded again. For
            // example, "a;b%" becomes "a%3Bb%25".
            return string.Join(';', GetCookies().Select(c => c.Domain + "|" + c.Name.Replace("%", "%25", StringComparison.Ordinal).Replace(";", "%3B", StringComparison.Ordinal) + "=" + c.Value.Replace("%", "%25", StringComparison.Ordinal).Replace(";", "%3B", StringComparison.Ordinal)));
        }

        /// Serializes a single string listing all cookies name-value pairs separated by semicolons
        /// The cookies dump only values.
        public string GetCookiesDumpOnlyValues()
        {
            return string.Join(';', GetCookies().Select(c => c.Name.Replace("%", "%25", StringComparison.Ordinal).Replace(";", "%3B", StringComparison.Ordinal) + "=" + c.Value.Replace("%", "%25", StringComparison.Ordinal).Replace(";", "%3B", StringComparison.Ordinal)));
        }

        /// Returns a Cookie object from a string containing cookie properties and parameters like that
        /// of an HTTP reponse's "Set-Cookie:" header: name=value; expires=date; path=path; domain=domain; secure
        /// string containing cookie properties in the Set-Cookie notation as a collection
        /// The default domain to use if none is set in the Set-Cookie header string
        /// Cookie created from that string
        private static Cookie ParseCookieString(string cookie, string domain)
        {
            Cookie C = new Cookie();
            DateTime T;
            string[] NVP = cookie.Split(';');
            for (int i = 0; i < NVP.Length; i++)
            {
                NVP[i] = NVP[i].Trim();

                int delimpos = NVP[i].IndexOf('=', StringComparison.Ordinal);
                string N;
                string V;

                // Without a '=' it is a standalone flag (like "Secure"), otherwise a key=value pair
                if (delimpos == -1)
                {
                    N = NVP[i];
                    V = "";
                }
                else
                {
                    N = NVP[i].Substring(0, delimpos).Trim();
                    V = NVP[i].Substring(delimpos + 1).Trim();
                }

                // The first pair is always the cookie's name and value. Later attribute names are
                // compared uppercased, so their case does not matter.
                if (i == 0)
                {
                    C.Name = N;
                    C.Value = V;
                }
                else
                {
                    N = N.ToUpperInvariant();
                    if (N == "PATH")
                    {
                        C.Path = V;
                    }
                    else if (N == "DOMAIN")
                    {
                        C.Domain = V;
                    }
                    else if (N == "EXPIRES")
                    {
                        // TryParse uses the invariant culture, so an unreadable date leaves Expires
                        // unset.
                        if (DateTime.TryParse(V, CultureInfo.InvariantCulture, DateTimeStyles.None, out T)) C.Expires = T; else DTrace.Log("Cookie", "Warning! Unable to parse expiration date string: " + V);
                    }
                    else if (N == "SECURE")
                    {
                        C.Secure = true;
                    }
                    else if (N == "MAX-AGE")
                    {
                        if (long.TryParse(V, out long AGE))
                        {
                            T = DateTime.Now.AddSeconds(AGE);
                            // Max-Age is applied only when no expiry is set yet or when it is
                            // sooner, and it is counted from local time. An Expires attribute that
                            // comes after it still overwrites it.
                            if (C.Expires == DateTime.MinValue || T < C.Expires)
                            {
                                DTrace.Log("Cookie", "Cookie " + C.Name + " has Max-Age: " + AGE.ToString() + "; Old Expires = " + C.Expires.ToString(CultureInfo.InvariantCulture) + "; Setting Expires to " + T.ToString(CultureInfo.InvariantCulture));
                                C.Expires = T;
                            }
                        }
                    }
                    else if (N != "HTTPONLY")
                    {
                        DTrace.Log("Cookie", "Warning! Unknown cookie attribute: '" + N + "' = '" + V + "'");
                    }
                }
            }
            if (C.Domain == ".") return null;
            if (string.IsNullOrEmpty(C.Domain) || C.Domain == ".") C.Domain = domain;
            // A path that does not end in '/' becomes "/", so "/a/b" turns into "/" while "/a/" is
            // kept.
            if (string.IsNullOrEmpty(C.Path)) C.Path = "/"; else if (!C.Path.EndsWith('/')) C.Path = "/";
            return C;
        }

        /// Reads all the directives in an HTTP response's "Set-Cookie:" header, building new Cookie objects
        /// and adding them to this holder's cookie collection
        /// Value of the "Set-Cookie:" header in the response
        /// Default domain if none is specified in the Set-Cookie header
        public void ApplySetCookieHeader(string header, string domain)
        {
            // Sadly we can't obtain multiple headers as an IEnumerable/Array so we only get one string
            // where multiple values are separated by a comma. Since commas can appear in both the Expires
            // cookie parameter and the Set-Cookie string, parsing all such directives requires care
            string[] rawdirectives = header.Split(',');
            List<Cookie> cookies = new List<Cookie>();
            for (int i = 0, count = rawdirectives.Length; i < count; i++)
            {
                rawdirectives[i] = rawdirectives[i].Trim();
                int len = rawdirectives[i].Length;
                // If the entry ends with Expires= it means the comma was used for that
                if (i < count - 1 && rawdirectives[i].Substring(0, Math.Max(len - 3, 0)).Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant().EndsWith("EXPIRES=", StringComparison.Ordinal))
                {
                    // Puts back the comma the split removed and skips the next piece, since it has
                    // been used here.
                    cookies.Add(ParseCookieString(rawdirectives[i] + "," + rawdirectives[i + 1], domain));
                    i++;
                }
                else
                {
                    cookies.Add(ParseCookieString(rawdirectives[i], domain));
                }
            }

            // ParseCookieString returns null for a cookie whose domain is exactly ".", and this
            // filter drops those.
            AddRange(cookies.Where(c => c != null));
        }

        private static bool VerifyCookie(Cookie cookie, ref string errmsg)
        {
            try
            {
                // CookieContainer.Add throws CookieException for a name or value it rejects, and
                // ArgumentException for an empty domain, so a throwaway container is used as the
                // validity test.
                CookieContainer testContainer = new CookieContainer();
                testContainer.Add(cookie);
                return true;
            }
            catch (Exception ex) when (ex is CookieException || ex is ArgumentException)
            {
                errmsg = ex.Message;
                return false;
            }
        }

        private static bool VerifyCookieDomain(string stockid, Uri requesturi, Cookie cookie)
        {
            string uridomain = "." + requesturi.Host;
            string cookiedomain = "." + cookie.Domain.TrimStart('.');

            if (cookiedomain.Length < 2 || !uridomain.EndsWith(cookiedomain, StringComparison.OrdinalIgnoreCase))
            {
                // The cache is static and shared by all holders, so each wrong-domain cookie name
                // is logged once per host for the life of the process.
                lock (wrongdomainmsgcache)
                {
                    if (!wrongdomainmsgcache.ContainsKey(uridomain))
                        wrongdomainmsgcache[uridomain] = new Dictionary<string, bool>();
                    if (!wrongdomainmsgcache[uridomain].ContainsKey(cookie.Name))
                    {
                        wrongdomainmsgcache[uridomain][cookie.Name] = true;
                        DTrace.Log(stockid, "[Cookie] Ignoring cookie " + cookie.Name + " with a wrong domain: " + cookie.Domain + "; url host = " + uridomain);
                    }
                }
                return false;
            }

            // This changes the held cookie itself, because GetCookies returns the same Cookie
            // objects. Later GetCookieHeader calls skip it as having an empty domain.
            if (cookie.Domain.Length < 3) cookie.Domain = null; // Some sites send random nonsense like .ss and it screws up everything badly with a 403, nulling it helps there
            return true;
        }

        /// Used to generate the contents of a cookie header for a certain URL. Skips deleted, expired
        /// and invalid cookies and keeps a single cookie per name and secure flag
        /// A string object containing a Cookie: header's value, matching the input URI (IE cookie domains/paths vs. the URI)
        public string GetCookieHeader(string stockid, string cookieid, Uri requesturi)
        {
            Dictionary<string, Cookie> cookiesdict = new Dictionary<string, Cookie>();

            // A value of "deleted" counts as removed. Secure cookies are sent only to https
            // addresses.
            var cookienames = GetCookies()
                .Where(c => c.Value != "deleted" && 
                    !string.IsNullOrEmpty(c.Domain) && 
                    !c.Expired && 
                    (!c.Secure || string.Equals(requesturi.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) &&
                    VerifyCookieDomain(stockid, requesturi, c)
                )
                // Then verify the cookies are ok
                .Where(c =>
                {
                    string invalidmsg = null;
                    // If the cookie's format is illegal CookieContainer won't Add() it
                    if (!VerifyCookie(c, ref invalidmsg))
                    {
                        // Tries to automatically fix the problem by url-encoding the value, that works sometimes
                        c.Value = Tools.URLEncode(Tools.URLDecode(c.Value), null);
                        // The re-encoded value stays on the held cookie even when this second
                        // check fails.
                        if (!VerifyCookie(c, ref invalidmsg))
                        {
                            DTrace.Log(stockid, "[Cookie] Warning! Exception when trying to add request (" + cookieid + ") corrected cookie '" + c.Name + "' : " + invalidmsg);
                            return false;
                        }
                    }
                    return true;
                })
                // Filter like this or strange conflicts
                // will arise as cookies with the same name but with different paths or domains can get added!
                .Where(c =>
                {
                    // The key is name plus secure flag, so one name can appear twice in the
                    // header, once secure and once not.
                    string newk = c.Name + "|" + c.Secure.ToString(CultureInfo.InvariantCulture);
                    if (cookiesdict.ContainsKey(newk))
                    {
                        // Some sites send two cookies with the same name, one global and one explicitly for their own domain:
                        // the one with the longer domain wins
                        if (cookiesdict[newk].Domain.Length < c.Domain.Length)
                            cookiesdict[newk] = c;
                        return false;
                    }
                    cookiesdict[newk] = c;
                    return true;
                })
                .Select(c => c.Name + "|" + c.Secure.ToString(CultureInfo.InvariantCulture)).ToArray();

            // Runs only after ToArray has finished the lazy filters above, so each key gives the
            // cookie that finally won for that name and secure flag. The header keeps the order in
            // which each key was first seen.
            var cookienameslookup = cookienames.Select(key => cookiesdict[key]);
                
            // Build the cookie header and return it
            return string.Join("; ", cookienameslookup.Select(c => c.Name + "=" + c.Value));
        }

    }
}
