/*
 * Unit tests for shared helpers that need no database: Serializer parsing a request body and
 * wrapping a result, and the connection-string rule of RequiredEnvironmentConfiguration.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Models;
using Utils;
using Xunit;

namespace Backend.Tests;

public sealed class ServerSdkTests
{
    /// <summary>
    /// Gives the context a request body stream holding the UTF-8 bytes of the string.
    /// </summary>
    private static HttpContext Request(string body) =>
        new DefaultHttpContext { Request = { Body = new MemoryStream(Encoding.UTF8.GetBytes(body)) } };

    [Fact]
    public async Task ParseRequestIgnoresCaseAndReadsEnumNames()
    {
        // The upper-case IDUSER still binds IdUser, and the enum is read from its name, Viewer.
        var request = await Serializer.ParseRequest<SaveUserAccessRequest>(
            Request("{\"IDUSER\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"accessLevel\":\"Viewer\"}"));
        Assert.Equal(Guid.Parse("6f9619ff-8b86-d011-b42d-00c04fc964ff"), request.IdUser);
        Assert.Equal(AccessLevel.Viewer, request.AccessLevel);
    }

    [Fact]
    public async Task ParseRequestRefusesAMissingBody()
    {
        // Neither a JSON null nor an empty body yields a request object; both throw.
        await Assert.ThrowsAsync<JsonException>(() => Serializer.ParseRequest<SaveUserAccessRequest>(Request("null")));
        await Assert.ThrowsAsync<JsonException>(() => Serializer.ParseRequest<SaveUserAccessRequest>(Request("")));
    }

    [Fact]
    public void EncapsulateResponseWrapsDataAsSuccess()
    {
        var response = Serializer.EncapsulateResponse(42);
        Assert.True(response.Success);
        Assert.Equal(42, response.ResponseData);
        Assert.Null(response.ErrorData);
    }

    [Fact]
    public void ProductionRequiresTheConnectionVariable()
    {
        // The test needs this variable to be unset: production then throws with its name in the
        // message, and elsewhere the development connection string comes back.
        const string variable = "BACKEND_TEST_UNSET_CONNECTION";
        var error = Assert.Throws<InvalidOperationException>(() => RequiredEnvironmentConfiguration.RequirePostgresConnection(variable, true));
        Assert.Contains(variable, error.Message);
        Assert.Contains("Database=catalogue", RequiredEnvironmentConfiguration.RequirePostgresConnection(variable, false));
    }
}
