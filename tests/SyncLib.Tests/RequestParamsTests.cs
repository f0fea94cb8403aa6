using System.Net.Http;
using System.Text;
using StockSubmitter.Net;
using SyncLib.FS;

namespace SyncLib.Tests;

public class RequestParamsTests
{
    const string url = "https://www.example.com:8443/a/b?q=1";

    public RequestParamsTests() => Engine.Init();

    public static TheoryData<HTTPRequestParams, string> Methods => new()
    {
        { new HTTPRequestParams(url, "", false, false, 0, 0), "OPTIONS" },
        { new HTTPRequestParams(url, "", true, true, 0, 0), "DELETE" },
        { new HTTPRequestParams(url, "", false, true, 0, 0), "HEAD" },
        { new HTTPRequestParams(url, "x=1", "", true, 0, 0, false, true), "DELETE" },
        { new HTTPRequestParams(url, "x=1", "", false, 0, 0, false, true), "PATCH" },
        { new HTTPRequestParams(url, new MemoryStream(), "", false, 0, 0, false, false), "POST" },
        { new HTTPRequestParams(url, new Dictionary<string, object>(), false, "", 0, 0), "GET" },
        { new HTTPRequestParams(url, new byte[1], false, "", 0, 0), "PUT" }
    };

    [Theory]
    [MemberData(nameof(Methods))]
    public void MethodFollowsTheFlagsInOrder(HTTPRequestParams p, string method) =>
        Assert.Equal((method, method), (p.Method.Method, new HTTPRequestParams(p).Method.Method));

    [Fact]
    public void FormFieldsAreJoinedWithAndWithoutTheTrailingAmpersand()
    {
        var p = new HTTPRequestParams(url, new Dictionary<string, object> { ["a"] = "1", ["tags"] = new[] { "x" }, ["b"] = "2" }, false, "", 0, 0);

        Assert.Equal("a=1&b=2&", Encoding.UTF8.GetString(p.Post));
        Assert.Equal("a=1&b=2", p.GetPostURLEncoded());
        Assert.Equal("a=1&b=2", p.GetPostForReport());
        Assert.Equal("application/x-www-form-urlencoded", p.ContentType);
    }

    [Fact]
    public void CopyRebuildsTheMultipartBodyAndSharesHeaders()
    {
        var fields = new Dictionary<string, object> { ["title"] = "Sky", ["file"] = new HTTPRequestFile("f.jpg", "unused", "image/jpeg", true) };
        var p = new HTTPRequestParams(url, fields, true, "", 0, 0).AddCustomHeader("X-A", "1");

        var copy = new HTTPRequestParams(p);
        copy.AddCustomHeader("X-B", "2");

        var boundary = p.ContentType.Substring("multipart/form-data; boundary=".Length);
        Assert.Equal("--" + boundary + "\r\nContent-Disposition: form-data; name=\"title\"\r\n\r\nSky\r\n--" + boundary
            + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"f.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n\r\n--" + boundary + "--\r\n",
            Encoding.UTF8.GetString(p.MultipartPost.GetData()));
        Assert.Equal(p.MultipartPost.Length, copy.MultipartPost.Length);
        Assert.Equal("title\nSky\n===\nfile\nfile(f.jpg, unused) [fake]\n", copy.GetPostForReport().Replace("\r", ""));
        Assert.Equal("2", p.CustomHeaders["X-B"]);
    }

    [Theory]
    [InlineData("https://www.example.com/x", true, true)]
    [InlineData("https://shop.example.com/x", false, true)]
    [InlineData("http://www.example.com/x", false, false)]
    [InlineData("https://www.other.com/x", false, false)]
    public void OriginAndSiteCompareSchemeAndHost(string other, bool sameorigin, bool samesite)
    {
        var p = HTTP.GetParams(url, "");

        Assert.Equal((sameorigin, samesite), (p.IsSameOrigin(other), p.IsSameSite(other)));
    }

    [Theory]
    [InlineData("/c", "https://www.example.com:8443/c")]
    [InlineData("//cdn.example.com/c", "https://cdn.example.com/c")]
    [InlineData("c?d=1", "https://www.example.com:8443/a/c?d=1")]
    [InlineData("http://other.com/", "http://other.com/")]
    public void RelativeUrlsResolveAgainstTheRequest(string location, string expected) =>
        Assert.Equal(expected, HTTP.GetParams(url, "").ApplyRelativeURL(location));

    [Fact]
    public void RedirectedFromCarriesTheBrowserHeaders()
    {
        var prev = HTTP.GetRequest(url, "").SetExtraParams(p =>
        {
            p.SetCustomHeader("Accept", "text/html").AddCustomHeader("DNT", "1").AllowDecompression(false);
            p.Referer = "https://ref.example.com/";
            p.UserAgent = "Agent";
        });

        var next = HTTP.GetParams("https://www.example.com/next", "").RedirectedFrom(prev);

        Assert.Equal(("text/html", "https://ref.example.com/", "Agent", "gzip, deflate"), (next.Accept, next.Referer, next.UserAgent, next.CustomHeaders["Accept-Encoding"]));
        Assert.Equal(new[] { "DNT: 1", "Accept-Encoding: gzip, deflate", "Accept: text/html" }, next.CustomHeaderStrings);
        prev.Parameters.AddCustomHeader("Authorization", "Bearer t");
        Assert.Equal("Bearer t", HTTP.GetParams(url, "").RedirectedFrom(prev).CustomHeaders["Authorization"]);
        Assert.Equal(new[] { "DNT", "Accept-Encoding" }, HTTP.GetParams("https://other.com/", "").RedirectedFrom(prev).CustomHeaders.Keys);
    }

    [Theory]
    [InlineData(ReqFetchMode.UserNavigate, null, "document|navigate|none||?1")]
    [InlineData(ReqFetchMode.Navigate, "https://shop.example.com/", "document|navigate|same-site||")]
    [InlineData(ReqFetchMode.CORS, "https://www.example.com/", "empty|cors|same-origin|https://www.example.com|")]
    [InlineData(ReqFetchMode.NoCORS, "https://other.com/", "empty|no-cors|cross-site||")]
    public void SecFetchHeadersFollowTheMode(ReqFetchMode mode, string origin, string expected)
    {
        var p = HTTP.GetParams(url, "").SetSecurityData(origin == null ? null : HTTP.GetRequest(origin, ""), mode);

        string H(string name) => p.CustomHeaders.GetValueOrDefault(name, "");
        Assert.Equal(expected, string.Join("|", H("Sec-Fetch-Dest"), H("Sec-Fetch-Mode"), H("Sec-Fetch-Site"), H("Origin"), H("Sec-Fetch-User")));
    }

    [Fact]
    public void MultipartReadSpansChunks()
    {
        var post = new HTTPRequestMultipartPost();
        post.Write(Encoding.ASCII.GetBytes("0123"));
        post.Write(Encoding.ASCII.GetBytes("456789"), 0, 6);
        post.Write(new FileAccessor(new MemoryStream(Encoding.ASCII.GetBytes("abcdefghij"))));
        post.Write(Encoding.ASCII.GetBytes("XYZ"));
        post.Flush();
        var buffer = new byte[10];

        Assert.True(post.Read(buffer, 5, 10));
        Assert.Equal("56789abcde", Encoding.ASCII.GetString(buffer));
        Assert.Equal("0123456789abcdefghijXYZ", Encoding.ASCII.GetString(post.GetData()));
    }
}
