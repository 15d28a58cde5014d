/*
 * Drives the HTTP API end to end through an in-memory host and checks the JSON envelope of each
 * answer. ApiFixture points the app at a test database and builds one client for the whole "api"
 * collection. Tests call Send, then unwrap the answer with Data on success or AssertError on
 * failure. Because the database is shared, each test makes its own users and subscriptions and
 * finds them by id or unique email rather than assuming an empty catalogue.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ERPAPI;
using Microsoft.AspNetCore.Mvc.Testing;
using Models;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// xUnit builds this once per collection and disposes it after the collection's last test, so all
/// API tests share one host and one database.
/// </summary>
public sealed class ApiFixture : IDisposable
{
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public ApiFixture()
    {
        // The variable is set before the client is created because WebApplicationFactory starts
        // the application only on first use, such as CreateClient, and the connection string must
        // already be in the environment by then.
        Environment.SetEnvironmentVariable("DBMS_CONNECTION", TestDatabase.Create("backend_test_api"));
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
    }

    public void Dispose()
    {
        Client.Dispose();
        Factory.Dispose();
    }
}

[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<ApiFixture>
{
}

[Collection("api")]
public sealed class ApiTests(ApiFixture api)
{
    /// <summary>
    /// Reads and parses the body whatever the HTTP status, so failures are checked through the
    /// errorData envelope rather than the status code; a body that is not JSON makes the parse
    /// throw.
    /// </summary>
    private async Task<JsonElement> Send(HttpMethod method, string url, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body != null)
            request.Content = JsonContent.Create(body);
        using var response = await api.Client.SendAsync(request);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Asserts that the envelope reports success, with the full answer as the failure message, and
    /// returns responseData; the lower-case names follow the camelCase JSON the API writes, and
    /// GetProperty matches them case-sensitively.
    /// </summary>
    private static JsonElement Data(JsonElement answer)
    {
        Assert.True(answer.GetProperty("success").GetBoolean(), answer.ToString());
        return answer.GetProperty("responseData");
    }

    /// <summary>
    /// The code checked is the errorData code, e.g. 404 or 400, not the HTTP status; the message is
    /// compared exactly, and only when one is given.
    /// </summary>
    private static void AssertError(JsonElement answer, int code, string? message = null)
    {
        Assert.False(answer.GetProperty("success").GetBoolean());
        Assert.Equal(code, answer.GetProperty("errorData").GetProperty("code").GetInt32());
        if (message != null)
            Assert.Equal(message, answer.GetProperty("errorData").GetProperty("message").GetString());
    }

    private async Task<string> CreateUser(string? password = "pw-1")
    {
        // The "N" format gives 32 hex digits without hyphens, so each call makes a new email and
        // users never clash in the shared database.
        var email = $"{Guid.NewGuid():N}@test.io";
        // A null password goes out as JSON null, which the API stores as the first-access marker
        // instead of a hash.
        var user = Data(await Send(HttpMethod.Put, "/api/user", new { email, password, userData = new { name = "Ann" } }));
        return user.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// productType 1 is ProductTypeEnum.Hub; the anonymous members take the parameter names, so the
    /// counts go out as hubLicenses and deviceLicenses.
    /// </summary>
    private static object SubscriptionBody(int hubLicenses, int deviceLicenses) => new
    {
        productType = 1,
        externalId = "ext-1",
        startDate = "2026-01-01T00:00:00Z",
        endDate = "2027-01-01T00:00:00Z",
        autoRenewal = true,
        subscriptionLicense = new { hubLicenses, deviceLicenses },
        subscriptionData = new { plan = "gold" }
    };

    /// <summary>
    /// Two hub and five device licenses; the licensing overview test derives its remaining-slot
    /// numbers from these.
    /// </summary>
    private async Task<string> CreateSubscription() =>
        Data(await Send(HttpMethod.Put, "/api/subscription", SubscriptionBody(2, 5))).GetProperty("id").GetString()!;

    [Fact]
    public async Task StartBringsTheCatalogueUpAndServes()
    {
        // Program.DBAccess is the app's own catalogue access, so this checks that starting the
        // host left the subscription schema at version 2.
        Assert.Equal(2, Program.DBAccess.GetSchemaVersion("subscription"));
        Data(await Send(HttpMethod.Get, "/api/user"));
    }

    [Fact]
    public async Task CreatedUserIsReadBackByIdAndEmailWithAHashedPassword()
    {
        var id = await CreateUser();
        var byId = Data(await Send(HttpMethod.Get, $"/api/user/id/{id}"));
        Assert.Equal("Ann", byId.GetProperty("userData").GetProperty("name").GetString());
        // The answer leaves out password and signature, which is why the stored hash is read
        // straight from the table below.
        Assert.False(byId.TryGetProperty("password", out _));
        Assert.False(byId.TryGetProperty("signature", out _));
        var email = byId.GetProperty("email").GetString();
        Assert.Equal(id, Data(await Send(HttpMethod.Get, $"/api/user/email/{email}")).GetProperty("id").GetString());

        var stored = StoredPassword(id);
        Assert.NotEqual("pw-1", stored);
        Assert.True(Utils.PasswordHasher.Verify(stored, "pw-1", out _));
        // Creating a user without a password stores the literal first-access marker, which Verify
        // treats as no hash.
        Assert.Equal("--FIRSTACCESS--", StoredPassword(await CreateUser(password: null)));
    }

    /// <summary>
    /// user is a reserved word in PostgreSQL, so the table name is quoted; the id is bound as a
    /// Guid parameter.
    /// </summary>
    private static string StoredPassword(string id) =>
        Program.DBAccess.ExecuteScalarString(
            "SELECT password FROM \"user\" WHERE id = @Id;",
            [new Npgsql.NpgsqlParameter("@Id", Guid.Parse(id))])!;

    [Fact]
    public async Task MissingEmailGetsTheValidationAnswer()
    {
        var answer = await Send(HttpMethod.Put, "/api/user", new { password = "pw" });
        Assert.False(answer.GetProperty("success").GetBoolean());
        Assert.Contains("Email", answer.GetProperty("errorData").GetProperty("message").GetString());
    }

    [Fact]
    public async Task UnknownUserIsNotFound()
    {
        AssertError(await Send(HttpMethod.Get, $"/api/user/id/{Guid.NewGuid()}"), 404);
        AssertError(await Send(HttpMethod.Get, "/api/user/email/nobody@test.io"), 404);
    }

    [Fact]
    public async Task ListHoldsCreatedUsersAndDeletedOnesAreGone()
    {
        var kept = await CreateUser();
        var deleted = await CreateUser();
        // Delete answers true; afterwards the user is missing from the list, and a read by id
        // gives 404 as for an id never created.
        Assert.True(Data(await Send(HttpMethod.Delete, $"/api/user/{deleted}")).GetBoolean());

        var ids = Data(await Send(HttpMethod.Get, "/api/user")).EnumerateArray().Select(u => u.GetProperty("id").GetString()).ToList();
        Assert.Contains(kept, ids);
        Assert.DoesNotContain(deleted, ids);
        AssertError(await Send(HttpMethod.Get, $"/api/user/id/{deleted}"), 404);
    }

    [Fact]
    public async Task ReplacePasswordStoresTheNewOneAndRefusesABlankOne()
    {
        var id = await CreateUser();
        Assert.True(Data(await Send(HttpMethod.Put, $"/api/user/replacepassword/{id}", new { password = "pw-2" })).GetBoolean());
        Assert.True(Utils.PasswordHasher.Verify(StoredPassword(id), "pw-2", out _));
        // A single space counts as blank and is refused with 400.
        AssertError(await Send(HttpMethod.Put, $"/api/user/replacepassword/{id}", new { password = " " }), 400);
    }

    [Fact]
    public async Task SubscriptionIsCreatedListedAndDeleted()
    {
        var id = await CreateSubscription();
        var read = Data(await Send(HttpMethod.Get, $"/api/subscription/{id}"));
        Assert.Equal(2, read.GetProperty("subscriptionLicense").GetProperty("hubLicenses").GetInt32());
        Assert.Equal("gold", read.GetProperty("subscriptionData").GetProperty("plan").GetString());
        Assert.Equal("ext-1", read.GetProperty("externalId").GetString());
        Assert.Contains(id, Data(await Send(HttpMethod.Get, "/api/subscription")).EnumerateArray().Select(s => s.GetProperty("id").GetString()));

        Assert.True(Data(await Send(HttpMethod.Delete, $"/api/subscription/{id}")).GetBoolean());
        AssertError(await Send(HttpMethod.Get, $"/api/subscription/{id}"), 404);
        Assert.DoesNotContain(id, Data(await Send(HttpMethod.Get, "/api/subscription")).EnumerateArray().Select(s => s.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task SubscriptionLicenseRules()
    {
        // Either count below zero is refused with the same message; the third call leaves out
        // subscriptionLicense entirely.
        AssertError(await Send(HttpMethod.Put, "/api/subscription", SubscriptionBody(-1, 5)), 400, "License counts cannot be negative.");
        AssertError(await Send(HttpMethod.Put, "/api/subscription", SubscriptionBody(1, -5)), 400, "License counts cannot be negative.");
        AssertError(await Send(HttpMethod.Put, "/api/subscription", new { productType = 1 }), 400, "Subscription license is required.");
    }

    [Fact]
    public async Task PermissionsAreSavedListedDeletedAndRestored()
    {
        var subscription = await CreateSubscription();
        var user = await CreateUser();
        var url = $"/api/subscription/{subscription}/permissions";

        // accessLevel 2 is AccessLevel.Admin, and the save answers with the stored permission.
        Assert.Equal(2, Data(await Send(HttpMethod.Put, url, new { idUser = user, accessLevel = 2 })).GetProperty("accessLevel").GetInt32());
        Assert.True(Data(await Send(HttpMethod.Delete, $"{url}/{user}")).GetBoolean());
        Assert.Empty(Data(await Send(HttpMethod.Get, url)).EnumerateArray());
        // Deleting a permission that is already gone answers 404, not false.
        AssertError(await Send(HttpMethod.Delete, $"{url}/{user}"), 404);

        // Saving the same user again after the delete brings the permission back, now at 4 (User),
        // and the list holds only that one entry.
        Data(await Send(HttpMethod.Put, url, new { idUser = user, accessLevel = 4 }));
        var listed = Assert.Single(Data(await Send(HttpMethod.Get, url)).EnumerateArray());
        Assert.Equal(4, listed.GetProperty("accessLevel").GetInt32());
        Assert.Equal(user, listed.GetProperty("idUser").GetString());
    }

    [Fact]
    public async Task PermissionErrors()
    {
        var subscription = await CreateSubscription();
        var user = await CreateUser();
        var url = $"/api/subscription/{subscription}/permissions";
        AssertError(await Send(HttpMethod.Put, url, new { idUser = user, accessLevel = 9 }), 400);
        AssertError(await Send(HttpMethod.Put, url, new { idUser = Guid.NewGuid(), accessLevel = 2 }), 404, "User not found.");
        // Here the user exists but the subscription does not, so the message names the
        // subscription.
        AssertError(await Send(HttpMethod.Put, $"/api/subscription/{Guid.NewGuid()}/permissions", new { idUser = user, accessLevel = 2 }), 404, "Subscription not found.");
    }

    [Fact]
    public async Task LicensingOverviewCountsSlotsAndListsWhatTheRepositoriesHold()
    {
        // The licensing rows are written through the running app's repositories, then read back
        // through the API overview.
        var db = Program.DBAccess;
        var owner = Guid.Parse(await CreateUser());
        var other = Guid.Parse(await CreateUser());
        var subscription = Guid.Parse(await CreateSubscription());
        db.UserAccess.Save(owner, subscription, AccessLevel.SuperAdmin);
        db.UserAccess.Save(other, subscription, AccessLevel.User);
        var active = db.HubBinding.Add(subscription, "hub-a", owner, "hash-a");
        var released = db.HubBinding.Add(subscription, "hub-b", other, "hash-b");
        // hub-b is released at once, so it counts only in the binding history.
        db.HubBinding.Release(released, other);
        db.Endpoint.AddClient(subscription, $"m-{Guid.NewGuid()}", "sig", active);
        db.Endpoint.AddClient(subscription, $"m-{Guid.NewGuid()}", "sig", active);
        // A grant of kind "subscription" on hub-a, expiring tomorrow, with up to 3 uses; it makes
        // hasActiveSubscriptionGrant true and shows as active.
        db.ClientAttachGrant.Add(active, subscription, "subscription", "grant-hash", DateTime.UtcNow.AddDays(1), 3, owner);
        db.LicensingAudit.Log("hub.bind", subscription, active, idUser: owner);
        db.LicensingAudit.Log("hub.release", subscription, released, idUser: other);

        var overview = Data(await Send(HttpMethod.Get, $"/api/subscription/{subscription}/licensing"));
        Assert.Equal(2, overview.GetProperty("hubLicenses").GetInt32());
        Assert.Equal(1, overview.GetProperty("activeHubCount").GetInt32());
        // Remaining hub slots are licenses minus active bindings: 2 - 1 = 1.
        Assert.Equal(1, overview.GetProperty("remainingHubSlots").GetInt32());
        Assert.Equal(2, overview.GetProperty("attachedClientCount").GetInt32());
        // Both clients are attached to hub-a, so remaining device slots are 5 - 2 = 3.
        Assert.Equal(3, overview.GetProperty("remainingDeviceSlots").GetInt32());

        var hub = Assert.Single(overview.GetProperty("activeHubBindings").EnumerateArray());
        Assert.Equal("hub-a", hub.GetProperty("hubInstanceId").GetString());
        Assert.Equal(2, hub.GetProperty("clientsOnHub").GetInt32());
        Assert.True(hub.GetProperty("hasActiveSubscriptionGrant").GetBoolean());
        Assert.EndsWith("@test.io", hub.GetProperty("boundByEmail").GetString());
        var history = Assert.Single(overview.GetProperty("hubBindingHistory").EnumerateArray());
        Assert.Equal("hub-b", history.GetProperty("hubInstanceId").GetString());
        Assert.All(overview.GetProperty("attachedClients").EnumerateArray(), c => Assert.Equal("hub-a", c.GetProperty("hubInstanceId").GetString()));
        Assert.True(Assert.Single(overview.GetProperty("attachGrants").EnumerateArray()).GetProperty("isActive").GetBoolean());
        var audit = overview.GetProperty("recentAudit").EnumerateArray().ToList();
        // Newest first: hub.release was logged after hub.bind.
        Assert.Equal(["hub.release", "hub.bind"], audit.Select(a => a.GetProperty("operation").GetString()));
        Assert.All(audit, a => Assert.EndsWith("@test.io", a.GetProperty("userEmail").GetString()));

        AssertError(await Send(HttpMethod.Get, $"/api/subscription/{Guid.NewGuid()}/licensing"), 404);
    }

    [Fact]
    public async Task ProductHubLicensePolicyIsSavedThenUpdated()
    {
        var url = "/api/product-hub-license-policy/1";
        // The first save sets three values; the second, for the same product type, sends a
        // different mode and TTL and no grace period.
        var first = Data(await Send(HttpMethod.Put, url, new { revalidationMode = 1, validationTtlMinutes = 60, gracePeriodMinutes = 1440 }));
        var second = Data(await Send(HttpMethod.Put, url, new { revalidationMode = 2, validationTtlMinutes = 30 }));
        // Both saves answer with the same id, so a second PUT updates the policy for product type
        // 1 rather than adding one.
        Assert.Equal(first.GetProperty("id").GetString(), second.GetProperty("id").GetString());

        var read = Data(await Send(HttpMethod.Get, url));
        Assert.Equal(2, read.GetProperty("revalidationMode").GetInt32());
        Assert.Equal(30, read.GetProperty("validationTtlMinutes").GetInt32());
        // The list holds a single policy because saves for one product type reuse its record, and
        // the rules test below sends only refused bodies.
        Assert.Single(Data(await Send(HttpMethod.Get, "/api/product-hub-license-policy")).EnumerateArray());
    }

    [Fact]
    public async Task ProductHubLicensePolicyRules()
    {
        var body = new { revalidationMode = 1 };
        // 99 is no ProductTypeEnum value, so both PUT and GET refuse it with the same message.
        AssertError(await Send(HttpMethod.Put, "/api/product-hub-license-policy/99", body), 400, "Product type is not valid.");
        AssertError(await Send(HttpMethod.Get, "/api/product-hub-license-policy/99"), 400, "Product type is not valid.");
        AssertError(await Send(HttpMethod.Put, "/api/product-hub-license-policy/1", new { revalidationMode = 7 }), 400, "Revalidation mode is not valid.");
        AssertError(await Send(HttpMethod.Put, "/api/product-hub-license-policy/1", new { revalidationMode = 1, refreshSkewMinutes = -1 }), 400, "Minute values cannot be negative.");
    }

    [Fact]
    public async Task ApiDocumentHoldsTheControllersPaths()
    {
        var paths = (await Send(HttpMethod.Get, "/swagger/v1/swagger.json")).GetProperty("paths");
        // The document lists paths by route template, so the licensing path keeps its
        // {subscriptionId} placeholder.
        foreach (var path in new[] { "/api/user", "/api/subscription", "/api/subscription/{subscriptionId}/licensing", "/api/product-hub-license-policy" })
            Assert.True(paths.TryGetProperty(path, out _), path);
    }
}
