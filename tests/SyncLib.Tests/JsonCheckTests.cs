using Newtonsoft.Json.Linq;
using StockSubmitter.Common;
using StockSubmitter.Net;

namespace SyncLib.Tests;

#nullable enable
public class JsonRecord
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? Alias { get; set; }
    [JsonNotRequired] public string Note { get; set; } = "";
}
#nullable disable

public class JsonCheckTests
{
    static readonly JObject obj = JObject.Parse("{\"s\":\"text\",\"i\":5,\"big\":12345678901,\"d\":1.5,\"b\":true,\"t\":\"2020-01-02T03:04:05Z\",\"o\":{\"x\":1},\"a\":[1,2],\"n\":null}");

    public JsonCheckTests() => Engine.Init();

    [Fact]
    public void ParseJsonSortsTokensByTypeAndChecksExactAndOptionalKeys()
    {
        var r = JObjectTokens.ParseJSON(obj, null, "test", "loc", true, new[] { "s" }, new[] { "i" }, new[] { "big" }, new[] { "d", "d2" }, new[] { "b" },
            new[] { "t" }, new[] { "o" }, new[] { "a" }, new[] { "n", "n2" }, optional: new HashSet<string> { "d2", "n2" });

        Assert.True(r.Success);
        var t = r.ResultData;
        Assert.Equal(("text", 5, 12345678901L, 1.5, true, 2020, 1, 2), (t.StringValues["s"], t.IntValues["i"], t.LongValues["big"], t.DoubleValues["d"], t.BoolValues["b"], t.DateTimeValues["t"].Year, t.ObjectValues["o"].Count, t.ArrayValues["a"].Count));
        Assert.Equal(new[] { "n" }, t.NullValues.Keys);
        Assert.Contains("Unknown properties [s, i, big, d, b, t, o, a, n]", JObjectTokens.ParseJSON(obj, null, "test", "loc", true).Error.ErrorMessage);
        Assert.Contains("is not equal to null", JObjectTokens.ParseJSON(obj, null, "test", "loc", false, nkeys: new[] { "s" }).Error.ErrorMessage);
    }

    [Theory]
    [InlineData("i", typeof(double), true)]
    [InlineData("d", typeof(int), false)]
    [InlineData("big", typeof(int), false)]
    [InlineData("s", typeof(long), false)]
    [InlineData("o", typeof(JToken), true)]
    [InlineData("n", typeof(string), false)]
    [InlineData("missing", typeof(string), false)]
    public void CheckTokenAcceptsOnlyFittingTypes(string key, Type type, bool ok)
    {
        var check = typeof(Tools).GetMethods().Single(m => m.Name == "CheckToken" && m.ReturnType.IsGenericType).MakeGenericMethod(type);

        var r = (OperationResult)check.Invoke(null, new object[] { obj, key, "loc", "test", null, null, false });

        Assert.Equal(ok, r.Success);
        Assert.True(ok || r.Error.ErrorType == ErrorTypes.ParseError);
    }

    [Fact]
    public void NullsAndMissingTokensFollowTheirFlags()
    {
        Assert.True(Tools.CheckToken<string>(obj, "n", "loc", "test", null, allownullvalue: true).Success);
        Assert.Equal(7, Tools.CheckTokenAllowMissing(obj, "missing", 7, "loc", "test", null).ResultData);
        Assert.Equal(7, Tools.CheckTokenAllowMissing(obj, "n", 7, "loc", "test", null).ResultData);
        Assert.False(Tools.CheckTokenAllowMissing(obj, "s", 7, "loc", "test", null).Success);
        var tokens = obj.CheckTokens<int>(new[] { "i", "x" }, "loc", "test", null, optional: new HashSet<string> { "x" });
        Assert.Equal(new[] { "i" }, tokens.ResultData.Keys);
        Assert.Equal(ErrorTypes.ParseError, Tools.ParseJObject("test", null, "[1]", "loc").Error.ErrorType);
    }

    [Fact]
    public void DeserializeRequiresPropertiesThatAreNotMarkedOptional()
    {
        Assert.Equal("a", Tools.DeserializeJSON<JsonRecord>("{\"Name\":\"a\",\"Kind\":\"k\"}", "loc", "test", null).ResultData.Name);
        Assert.Contains("Kind", Tools.DeserializeJSON<JsonRecord>("{\"Name\":\"a\"}", "loc", "test", null).Error.ErrorMessage);
    }

    [Fact]
    public void QueriesCheckTheTokenTypeInBothCopies()
    {
        var arr = (JArray)obj["a"];

        Assert.Equal(1.5, Tools.QueryJObjectField<double>(obj, "d", new[] { JTokenType.Float }, "loc"));
        Assert.Equal(5.0, Tools.QueryJObjectField<double>(obj, "i", JTokenType.Float, "loc"));
        Assert.Equal(1, Tools.QueryJObjectField<int>(obj, "O.X", JTokenType.Integer, "loc", true));
        Assert.Throws<JsonFormatException>(() => Tools.QueryJObjectField<string>(obj, "i", JTokenType.String, "loc"));
        Assert.Equal(2, Tools.QueryJArrayItem<int>(arr, 1, JTokenType.Integer, "loc"));
        Assert.Throws<JsonFormatException>(() => Tools.QueryJArrayItem<int>(arr, 0, new[] { JTokenType.String }, "loc"));
        Assert.Equal("text", SyncLib.Submit.Tools.QueryJObjectField<string>(obj, "s", new[] { JTokenType.String }, "loc"));
        Assert.Throws<InvalidCastException>(() => SyncLib.Submit.Tools.QueryJObjectField<double>(obj, "i", JTokenType.Float, "loc"));
        Assert.Throws<Exception>(() => SyncLib.Submit.Tools.QueryJObjectField<string>(obj, "missing", JTokenType.String, "loc"));
        Assert.Throws<InvalidCastException>(() => SyncLib.Submit.Tools.QueryJArrayItem<int>(arr, 0, JTokenType.String, "loc"));
    }
}
