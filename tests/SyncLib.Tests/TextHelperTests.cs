/*
 * Unit tests that pin the behaviour of the shared text, encoding, hashing and time helpers by
 * feeding fixed inputs and comparing exact outputs. Several tests run the `Tools` class from both
 * namespaces through the same assertions, so the two sets of helpers must keep matching. Other
 * tests pass a `ref` cursor or error string from one call to the next, which makes their order of
 * assertions matter.
 */
using System.Text;
using System.Xml.Linq;
using StockSubmitter.Common;
using StockSubmitter.Net;

namespace SyncLib.Tests;

public class TextHelperTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so `Engine.Init` runs before every test.
    /// </summary>
    public TextHelperTests() => Engine.Init();

    /// <summary>
    /// Quoted multiword phrases keep their case and inner spaces, and comma, semicolon and slash
    /// all separate keywords. Without the multiword flag, phrases are dropped. With splitting on,
    /// phrases break into words, and the case-insensitive repeat "Big Wave" and the word "The" are
    /// removed. "café" and "a&amp;b" show that non-ASCII letters and symbols are stripped.
    /// </summary>
    [Theory]
    [InlineData("sky, the Blue sky; sea/ocean, big wave", true, true, false, "sky|\"the Blue sky\"|sea|ocean|\"big wave\"")]
    [InlineData("sky, the Blue sky; sea/ocean, big wave", false, false, false, "sky|sea|ocean")]
    [InlineData("red green blue sky sea", true, true, false, "red|green|blue|sky|sea")]
    [InlineData("big wave, Big Wave, sea, The", false, true, true, "big|wave|sea")]
    [InlineData("café, a&b", false, true, false, "caf|ab")]
    public void KeywordsAreSplitFilteredAndDeduplicated(string keywords, bool quotes, bool multiword, bool split, string expected) =>
        Assert.Equal(expected, string.Join("|", Tools.ProcessKeywords(keywords, quotes, multiword, true, split)));

    /// <summary>
    /// A two-word limit also collapses the double space. A nine-character limit cuts back to a
    /// whole word, and a single word longer than the limit is cut mid-word.
    /// </summary>
    [Theory]
    [InlineData("one  two three four", 2, 100, "one two")]
    [InlineData("one two three four", 10, 9, "one two")]
    [InlineData("abcdefghij", 10, 4, "abcd")]
    public void WordsAreCutToTheWordAndByteLimits(string value, int words, int chars, string expected) =>
        Assert.Equal(expected, Tools.CutRedunantWords(value, words, chars));

    [Fact]
    public void UrlEncodingIsFormStyleInBothCopies()
    {
        const string text = "a b'~+ä";
        // The same cases run through both `Tools` classes, so their encoders must agree.
        foreach (var (encode, decode) in new (Func<string, string>, Func<string, string>)[] { (s => Tools.URLEncode(s), Tools.URLDecode), (s => SyncLib.Submit.Tools.URLEncode(s), SyncLib.Submit.Tools.URLDecode) })
        {
            // A space becomes '+', the apostrophe, tilde and plus are percent-escaped, and 'ä'
            // becomes its two UTF-8 bytes.
            Assert.Equal("a+b%27%7E%2B%C3%A4", encode(text));
            Assert.Equal(text, decode(encode(text)));
            // An input of more than 65000 characters must come back whole.
            Assert.Equal(new string('x', 65001), encode(new string('x', 65001)));
        }
    }

    [Fact]
    public void SubstringsAreFoundFromMarkers()
    {
        // The cursor is shared across both implementations: after "a[bc]" it points at index 5,
        // just past the ']', so the next call finds "ef".
        int from = 0;
        Assert.Equal("bc", Tools.ParseSubstring("a[bc]d[ef]", "[", "]", ref from));
        Assert.Equal(5, from);
        Assert.Equal("ef", SyncLib.Submit.Tools.ParseSubstring("a[bc]d[ef]", "[", "]", ref from));
        from = 0;
        // When the closing marker is missing, the result is null.
        Assert.Null(Tools.ParseSubstring("a[bc", "[", "]", ref from));
        Assert.Equal("ef", "a[bc]d[ef]".ParseLastSubstring("[", "]"));
        Assert.Equal("d[ef]", "a[bc]d[ef]".ParseSubstring("]"));
        var defs = new[] { new SubstringDefinition("<", ">"), new SubstringDefinition("[", "]"), new SubstringDefinition("(", ")") };
        // Each definition is searched on its own, and any marker pair that is not found gives
        // null.
        Assert.Equal(new[] { null, "bc", null }, "a[bc]".ParseSubstrings(defs));
        from = 0;
        // The three definitions read in sequence with one cursor, so the third finds nothing after
        // "[ef]" and yields null.
        Assert.Equal(new[] { "bc", "ef", null }, Tools.ParseSubstrings("[bc][ef]", new[] { defs[1], defs[1], defs[1] }, ref from));
        Assert.Equal("bc", "a[bc]".ParseAnySubstring(defs, null, "test", "field").ResultData);
        // When no definition matches, the error message is built from the field name.
        Assert.Equal("Unable to find field", "abc".ParseAnySubstring(defs, null, "test", "field").Error.ErrorMessage);
    }

    [Fact]
    public void Base16RoundTripsAndRejectsBadInput()
    {
        // Each nibble maps to a letter from 'a' (0) to 'p' (15): 0x1f becomes "bp" and 0xff
        // becomes "pp".
        var encoded = Tools.Base16Encode(new byte[] { 0x00, 0x1f, 0xff });
        string err = null;

        Assert.Equal("aabppp", encoded);
        Assert.Equal(new byte[] { 0x00, 0x1f, 0xff }, Tools.Base16Decode(encoded, ref err));
        // An odd length or a character outside 'a'..'p' gives null and sets `err`; 'z' is reported
        // at zero-based position 1.
        Assert.Null(Tools.Base16Decode("abc", ref err));
        Assert.Contains("length is not even", err);
        Assert.Null(Tools.Base16Decode("az", ref err));
        Assert.Contains("character 1", err);
    }

    /// <summary>
    /// Milliseconds are required once a time is given, a bare date parses as midnight, and a
    /// non-numeric month throws.
    /// </summary>
    [Theory]
    [InlineData("2020-05-06T07:08:09.123Z", "2020-05-06 07:08:09.123")]
    [InlineData("2020-05-06", "2020-05-06 00:00:00.000")]
    [InlineData("2020-05-06T07:08:09Z", null)]
    [InlineData("2020-xx-06T07:08:09.123Z", null)]
    public void RfcDatesNeedAllTheirParts(string s, string expected)
    {
        if (expected == null)
            Assert.Throws<RFCDateFormatException>(() => Tools.ParseRFCDateString(s));
        else
            Assert.Equal(expected, Tools.ParseRFCDateString(s).ToString("yyyy-MM-dd HH:mm:ss.fff"));
    }

    [Fact]
    public void GzipHeldInAStringIsDecompressed()
    {
        using var ms = new MemoryStream();
        // Disposing the gzip stream before `ToArray` writes the gzip trailer; without it the data
        // would be incomplete.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest))
            gz.Write("héllo"u8);
        // Latin-1 maps each byte to one char, so the string carries the raw compressed bytes, and
        // both decompressors must read them back as UTF-8.
        var gzip = Encoding.Latin1.GetString(ms.ToArray());

        Assert.Equal(("héllo", "héllo"), (Tools.GzipDecompress(gzip), SyncAPI.GzipDecompress(gzip)));
    }

    [Fact]
    public void CookieAndCustomVariableStringsKeepEveryPart()
    {
        string err = null;

        // The path, domain and expires attributes are dropped, the comma inside an expires date
        // does not split cookies, and an empty value is kept.
        Assert.Equal(new Dictionary<string, string> { ["DSID"] = "", ["aam"] = "1" },
            Tools.ParseCookieString("DSID=; path=/evil; domain=.reuters.com; expires=Thu, 01-Jan-70 00:00:10 GMT, aam=1; path=/; domain=reuters.com; expires=Thu, 14-Apr-16 15:14:00 GMT"));
        // Parts are trimmed and unquoted, joined with '=', and the space is escaped as %20; `err`
        // stays null.
        Assert.Equal("1=2", Tools.ParseGACCustomVariable("1, 2 ", ref err));
        Assert.Equal("a=b%20c", Tools.ParseGACCustomVariable("'a', \"b c\"", ref err));
        Assert.Null(err);
    }

    [Fact]
    public void ShuffleKeepsEveryElement()
    {
        // The duplicate makes the sorted comparison check that no element is lost or doubled by
        // the in-place shuffle.
        var arr = new[] { 1, 1, 2 };

        Tools.Shuffle(arr);

        Assert.Equal(new[] { 1, 1, 2 }, arr.Order());
    }

    [Fact]
    public void SoapValuesFollowTheirReferences()
    {
        // Children become name/value pairs, an `href` resolves to the element with the matching
        // id, `typeof_` names are skipped, and an unresolved `href` is dropped.
        var doc = XDocument.Parse("<Envelope><Body><ConfigurationManager><name>abc</name><ref href=\"#id1\"/><typeof_x>skip</typeof_x><lost href=\"#none\"/></ConfigurationManager><item id=\"id1\">referenced</item></Body></Envelope>");

        Assert.Equal(new Dictionary<string, string> { ["name"] = "abc", ["ref"] = "referenced" }, Tools.ParseSoapXML(doc));
    }

    [Fact]
    public void TextIsReplacedOnlyAsWholeWords()
    {
        const string s = "A cat, a catalog. Cat";
        int count = 0;

        // Whole-word, case-insensitive replacement changes "cat" and "Cat" but leaves "catalog"
        // alone.
        Assert.Equal("A dog, a catalog. dog", Tools.ReplaceStringInText(s, Tools.PrepareWordsForSearch(s), " cat ", "dog", true, true, ref count));
        // Plain case-sensitive replacement also hits "catalog" but not "Cat"; `count` adds up
        // across both calls, 2 + 2 = 4.
        Assert.Equal("A dog, a dogalog. Cat", Tools.ReplaceStringInText(s, s, "cat", "dog", false, false, ref count));
        Assert.Equal(4, count);
    }

    [Fact]
    public void MarkupAndForbiddenWordsAreCut()
    {
        Assert.Equal("Hello big world", Tools.CleanHtmlTagsFromMessage("<p>Hello <b class=\"x\">big</b> <i>world</i></p>", null));
        // A word that contains a forbidden fragment is removed whole, leaving its two spaces.
        Assert.Equal("A great  here", Tools.CutForbiddenWords("A great stockphoto here", new[] { "photo" }));
    }

    [Fact]
    public void BinaryFragmentsAreReplacedOnceUnlessRepeatsAreAllowed()
    {
        var src = new MemoryStream(Encoding.ASCII.GetBytes("%!PS\n%%Title: (old.eps)\n<rdf:li xml:lang=\"x-default\">old</rdf:li>\n<rdf:li xml:lang=\"x-default\">old2</rdf:li>\n%%Title: x.eps\n"));
        var dst = new MemoryStream();

        // Each fragment form is rewritten only at its first occurrence, so the second `rdf:li`
        // keeps "old2". The bare title line is a separate form and changes too, while parentheses
        // are escaped only inside the PostScript string.
        Tools.ChangeEPSTitle(src, dst, "New (1)");

        Assert.Equal("%!PS\n%%Title: (New \\(1\\).eps)\n<rdf:li xml:lang=\"x-default\">New (1)</rdf:li>\n<rdf:li xml:lang=\"x-default\">old2</rdf:li>\n%%Title: New (1).eps\n",
            Encoding.ASCII.GetString(dst.ToArray()));
    }

    [Fact]
    public void HashesMatchKnownDigests()
    {
        var abc = Encoding.ASCII.GetBytes("abc");

        // These are the standard "abc" digests: `GetMD5` gives uppercase hex, the SHA-256 helper
        // lowercase hex, and the Base64 variant is URL-safe without padding.
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Tools.GetMD5("abc"));
        Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", Tools.GetMD5Base64(abc));
        Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Tools.GetSHA1("abc"));
        Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Tools.CalculateSHA1("abc", Encoding.ASCII));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Tools.GetSHA256(abc));
        Assert.Equal("ungWv48Bz_pBQUDeXa4iI7ADYaOWF3qctBD-YfIAFa0", Tools.GetSHA256Base64(abc));
        Assert.Equal("f7bc83f430538424b13298e6aa6fb143ef4d59a14946175997479dbc2d1a3cd8", Tools.GetHMACSHA256StrKey("The quick brown fox jumps over the lazy dog", "key"));
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", System.Security.Cryptography.MD5.Create().CalcHashAsync("abc", CancellationToken.None, true).Result.ResultData);
    }

    [Fact]
    public void TimesAndGuidsConvert()
    {
        var t = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        var guid = Guid.NewGuid();

        // 2021-03-04 05:06:07 UTC is 1614834367 s, times 1000 for JavaScript milliseconds; results
        // are compared after `ToUniversalTime`.
        Assert.Equal(1614834367000, t.ToJavaScriptTime());
        Assert.Equal(t, Tools.FromJavaScriptTime(1614834367000).ToUniversalTime());
        Assert.Equal(1614834367, Tools.ToUnixTime(t));
        Assert.Equal(t, Tools.FromUnixTime(1614834367).ToUniversalTime());
        // 16 bytes give 24 Base64 characters; dropping the "==" padding leaves 22. Input that
        // cannot be parsed returns `Guid.Empty`.
        Assert.Equal(22, guid.ToBase64().Length);
        Assert.Equal(guid, FunctionalHelpers.GuidFromBase64(guid.ToBase64()));
        Assert.Equal(Guid.Empty, FunctionalHelpers.GuidFromBase64("not a guid"));
    }
}
