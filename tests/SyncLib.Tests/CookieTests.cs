/*
 * Covers CookieHolder and CookieJar: parsing a combined Set-Cookie header, choosing which cookies
 * a URL receives, per-id .dat files that a new jar reloads, Netscape export, JSON dump and import,
 * copying and dropping. The Header helper asks for cookie id "id" under stock id "test".
 */
using System.Net;
using Newtonsoft.Json.Linq;
using StockSubmitter.Common;
using StockSubmitter.Net;

namespace SyncLib.Tests;

public class CookieTests
{
    public CookieTests() => Engine.Init();

    static string Header(CookieHolder holder, string url) => holder.GetCookieHeader("test", "id", new Uri(url));

    [Fact]
    public void SetCookieHeaderIsParsedIntoDomainPathExpiryAndSecure()
    {
        var holder = new CookieHolder();
        // One header holds three cookies separated by ", ", even though the Expires dates contain
        // commas. The test expects exactly a, b and old.
        holder.ApplySetCookieHeader("a=1; Path=/x/y; Expires=Thu, 01 Jan 2099 00:00:00 GMT, b=2; Domain=.example.com; Secure; Max-Age=60, old=3; Expires=Thu, 01 Jan 1998 00:00:00 GMT", "www.example.com");

        var a = holder.GetCookie("a");
        // a has no Domain, so the host becomes its domain. The test expects Path=/x/y to be stored
        // as "/".
        Assert.Equal(("www.example.com", "/", 2099), (a.Domain, a.Path, a.Expires.ToUniversalTime().Year));
        var b = holder.GetCookie("b");
        Assert.True(b.Secure);
        // Max-Age=60 must give an expiry about one minute from now, within a ten-second window
        // either way.
        Assert.InRange(b.Expires, DateTime.Now.AddSeconds(50), DateTime.Now.AddSeconds(70));
        Assert.Equal("a=1", Header(holder, "http://www.example.com/"));
        // b is Secure, so plain http gets only a. b's .example.com domain also matches
        // shop.example.com, where the host-only a does not. old expired in 1998 and never appears.
        Assert.Equal("a=1; b=2", Header(holder, "https://www.example.com/"));
        Assert.Equal("b=2", Header(holder, "https://shop.example.com/"));
    }

    [Fact]
    public void CookieHeaderKeepsOneCookiePerNameAndSkipsDeleted()
    {
        var holder = new CookieHolder(new[]
        {
            new Cookie("s", "short", "/", "example.com"),
            new Cookie("s", "long", "/", "www.example.com"),
            new Cookie("gone", "deleted", "/", "example.com"),
            new Cookie("other", "1", "/", "other.com")
        });

        Assert.Equal("s=long", Header(holder, "http://www.example.com/"));
        var nulled = new CookieHolder(new[] { new Cookie("n", "1", "/", "ss") });
        Assert.Equal("", Header(nulled, "http://a.ss/"));
        // The dump fields are separated by "|" (domain, flag, path, secure, expiry, name, value),
        // and the domain field comes out empty here.
        Assert.Equal("|FALSE|/|FALSE|0|n|1", nulled.GetCookiesDump());
    }

    [Fact]
    public void SavedJarIsLoadedByANewJar()
    {
        var dir = Engine.TempDir();
        var jar = new CookieJar(dir);
        jar.ApplySetCookieHeader("acc", "sid=abc; Path=/; Expires=Thu, 01 Jan 2099 00:00:00 GMT, tmp=1", "example.com");
        // Each cookie id gets its own file, here acc.dat.
        jar.SaveData();

        var loaded = new CookieJar(dir).GetCookieCollection("acc");

        Assert.True(File.Exists(Path.Combine(dir, "acc.dat")));
        Assert.Equal(2099, loaded.GetCookie("sid").Expires.ToUniversalTime().Year);
        // A cookie without Expires is saved and reloads with DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, loaded.GetCookie("tmp").Expires);
        Assert.Equal("sid=abc; tmp=1", loaded.GetCookieHeader("test", "acc", new Uri("http://example.com/")));
    }

    [Fact]
    public void ExportWritesTheNetscapeFormat()
    {
        var dir = Engine.TempDir();
        var jar = new CookieJar(dir);
        jar.PutCookieCollection("acc", new CookieHolder(new[] { new Cookie("sid", "abc", "/a/b", "example.com") { Secure = true }, new Cookie("d", "1", "/c/d", ".shop.example.com") }));

        jar.ExportData("acc", Path.Combine(dir, "cookies.txt"));

        // Expects three header lines, a blank line, then the cookies. The domain gets a leading
        // dot and TRUE, the path is cut to its parent with a trailing slash (/a/b gives /a/), and
        // expiry 0 means none.
        var lines = File.ReadAllLines(Path.Combine(dir, "cookies.txt"));
        Assert.Equal("# Netscape HTTP Cookie File", lines[0]);
        Assert.Equal("", lines[3]);
        Assert.Equal(".example.com\tTRUE\t/a/\tTRUE\t0\tsid\tabc", lines[4]);
        Assert.Equal(".shop.example.com\tTRUE\t/c/\tFALSE\t0\td\t1", lines[5]);
    }

    [Fact]
    public void JsonDumpImportsBackAndAMalformedArrayKeepsTheCollection()
    {
        var jar = new CookieJar(Engine.TempDir());
        jar.PutCookieCollection("src", new CookieHolder(new[] { new Cookie("sid", "abc", "/", "example.com") { Expires = new DateTime(2099, 1, 2, 3, 4, 5) } }));

        var dump = jar.DumpCookiesJSON("src");
        jar.ImportCookiesJSON("dst", dump, true);
        // Importing an array whose object lacks fields leaves dst as the first import made it. The
        // CookieHolder constructor, by contrast, throws for a non-object element.
        jar.ImportCookiesJSON("dst", new JArray(new JObject { ["name"] = "x" }), true);

        var cookie = jar.GetCookieCollection("dst").GetCookie("sid");
        Assert.Equal(("abc", "example.com", new DateTime(2099, 1, 2, 3, 4, 5)), (cookie.Value, cookie.Domain, cookie.Expires));
        Assert.Throws<JsonFormatException>(() => new CookieHolder(new JArray(1)));
    }

    [Fact]
    public void CopyMergesIntoTheTargetAndDropRemovesTheFile()
    {
        var dir = Engine.TempDir();
        var jar = new CookieJar(dir);
        jar.PutCookieCollection("a", new CookieHolder(new[] { new Cookie("x", "1", "/", "example.com") }));
        jar.PutCookieCollection("b", new CookieHolder(new[] { new Cookie("y", "2", "/", "example.com") }));
        jar.SaveData();

        // With false, a's cookies are added after b's, and the values dump uses ";" with no space.
        // Copying from a missing id with true empties b and deletes b.dat.
        jar.CopyCookies("a", "b", false);
        Assert.Equal("y=2;x=1", jar.DumpCookiesOnlyValues("b"));
        jar.CopyCookies("missing", "b", true);
        Assert.Null(jar.GetCookieCollection("b"));
        Assert.False(File.Exists(Path.Combine(dir, "b.dat")));
    }
}
