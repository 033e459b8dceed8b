/*
 * Checks JsonProperties, which reads appsettings.json the way .NET configuration does. Names match
 * ignoring case, comments and trailing commas are accepted, and names that differ only in case
 * raise a JsonException. Get, Set and Remove ignore case even on objects parsed case-sensitively,
 * and AsString gives text only for a JSON string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LanteRix.Services;
using Xunit;

namespace LanteRix.Tests;

/// <summary>An appsettings.json read as .NET configuration reads it.</summary>
public class JsonPropertiesTests
{
    [Fact]
    public void ParseIgnoresCaseCommentsAndTrailingCommas()
    {
        var root = JsonProperties.Parse("""
            // written by hand
            { "SpinConnections": { "ConnectionString": "User Id=API;", /* note */ },
              "Serilog": { "WriteTo": [ { "Name": "File", }, ], }, }
            """);

        // Lookups in a different case still find the properties as written.
        Assert.Equal("User Id=API;", root?["spinconnections"]?["CONNECTIONSTRING"]?.GetValue<string>());
        Assert.Equal("File", root?["serilog"]?["writeTo"]?[0]?["name"]?.GetValue<string>());
    }

    [Theory]
    [InlineData("""{ "Proxy": { "Url": "a" }, "proxy": { "Url": "b" } }""")]
    [InlineData("""{ "Kestrel": { "Endpoints": { "Https": {}, "HTTPS": {} } } }""")]
    [InlineData("""{ "Urls": """)]
    public void DuplicateNamesIgnoringCaseAreInvalidJson(string text)
    {
        // Duplicates are rejected at any depth, and truncated text fails with a JsonException as
        // well.
        Assert.ThrowsAny<JsonException>(() => JsonProperties.Parse(text));
    }

    [Fact]
    public void PropertiesOfAnyObjectAreFoundAndSetIgnoringCase()
    {
        // Case-sensitive as the templates are parsed and as new objects are.
        var args = JsonNode.Parse("""{ "Path": "old.txt", "rollingInterval": "Day", "ROLLINGINTERVAL": "Hour" }""")!.AsObject();

        Assert.Equal("old.txt", JsonProperties.AsString(JsonProperties.Get(args, "path")));
        Assert.Null(JsonProperties.Get(null, "path"));

        // Set replaces Path's value under its original name and adds Application as a new
        // property. Remove drops both case variants of RollingInterval.
        JsonProperties.Set(args, "path", "new.txt");
        JsonProperties.Set(args, "Application", "API");
        JsonProperties.Remove(args, "RollingInterval");

        Assert.Equal("""{"Path":"new.txt","Application":"API"}""", args.ToJsonString());
    }

    [Theory]
    [InlineData("\"File\"", "File")]
    [InlineData("\"\"", "")]
    [InlineData("12", null)]
    [InlineData("true", null)]
    [InlineData("null", null)]
    [InlineData("{}", null)]
    [InlineData("[\"File\"]", null)]
    public void AsStringIsOnlyAJsonString(string value, string? expected)
    {
        var root = JsonProperties.Parse("{ \"v\": " + value + " }") as JsonObject;

        // Numbers, booleans, null, objects and arrays all give null, while an empty string stays
        // "" rather than null.
        Assert.Equal(expected, JsonProperties.AsString(JsonProperties.Get(root, "V")));
    }
}
