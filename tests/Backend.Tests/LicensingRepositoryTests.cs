/*
 * Exercises the licensing repositories of DBAccess on the shared "catalogue" database: endpoints,
 * hub bindings with their quota, client attach grants, the audit log and the attach rate limit.
 * Each test makes its own subscription and passes its ids through Unique, so rows from other tests
 * never match its lookups or counts. Released bindings and revoked grants keep their rows, which
 * is why later list calls still return them.
 */
using Xunit;

namespace Backend.Tests;

[Collection("catalogue")]
public sealed class LicensingRepositoryTests(CatalogueFixture catalogue)
{
    private DBMS.DBAccess DB => catalogue.DB;

    /// <summary>
    /// Appends 32 hex digits to the prefix, so machine ids, hub instance ids and grant hashes are
    /// unique across tests.
    /// </summary>
    private static string Unique(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

    [Fact]
    public void EndpointsAreAddedFoundCountedListedAndDeleted()
    {
        var subscription = catalogue.NewSubscription();
        var hub = DB.HubBinding.Add(subscription, Unique("hub"), catalogue.NewUser(), "hash");
        // Add makes a legacy endpoint with no hub binding; AddClient makes a client endpoint tied
        // to the hub.
        var legacy = DB.Endpoint.Add(subscription, Unique("m"), "sig-l");
        var first = DB.Endpoint.AddClient(subscription, Unique("m"), "sig-1", hub);
        var second = DB.Endpoint.AddClient(subscription, Unique("m"), "sig-2", hub);

        var endpoint = DB.Endpoint.Get(first)!;
        Assert.Equal(hub, endpoint.IdHubBinding);
        Assert.Equal("client", endpoint.EndpointRole);
        Assert.Equal(first, DB.Endpoint.FindActiveByMachineId(endpoint.MachineId)!.Id);
        Assert.Equal("sig-1", DB.Endpoint.GetAuthenticationData(first)!.Signature);
        Assert.Equal(2, DB.Endpoint.CountActiveClientsBySubscription(subscription));
        Assert.Equal(2, DB.Endpoint.CountActiveClientsByHubBinding(hub));
        // The full list counts all three endpoints, while the client list leaves out the legacy
        // one.
        Assert.Equal(3, DB.Endpoint.ListBySubscription(subscription).Count);
        Assert.DoesNotContain(legacy, DB.Endpoint.ListClientsBySubscription(subscription).Select(e => e.Id));

        Assert.True(DB.Endpoint.Delete(second));
        Assert.Null(DB.Endpoint.Get(second));
        Assert.False(DB.Endpoint.Delete(second));
        // Only the first client is still active on the hub, so one row is soft-deleted; the legacy
        // endpoint is not a client and stays readable.
        Assert.Equal(1, DB.Endpoint.SoftDeleteClientsByHubBinding(hub));
        Assert.Equal(0, DB.Endpoint.CountActiveClientsBySubscription(subscription));
        Assert.NotNull(DB.Endpoint.Get(legacy));
    }

    [Fact]
    public void LegacyAddMovesAMachineWhileAddClientRefusesIt()
    {
        var from = catalogue.NewSubscription();
        var to = catalogue.NewSubscription();
        var legacyMachine = Unique("m");
        var legacy = DB.Endpoint.Add(from, legacyMachine, "sig-1");
        // Add with a machine already registered elsewhere reuses the same endpoint, moving it to
        // the new subscription and taking the new signature.
        Assert.Equal(legacy, DB.Endpoint.Add(to, legacyMachine, "sig-2"));
        Assert.Equal(to, DB.Endpoint.Get(legacy)!.IdSubscription);
        Assert.Equal("sig-2", DB.Endpoint.Get(legacy)!.Signature);

        var clientMachine = Unique("m");
        var client = DB.Endpoint.AddClient(from, clientMachine, "sig-1", null);
        // AddClient instead throws when the machine is active under another subscription, and
        // leaves it where it was.
        Assert.Throws<InvalidOperationException>(() => DB.Endpoint.AddClient(to, clientMachine, "sig-2", null));
        Assert.Equal(from, DB.Endpoint.Get(client)!.IdSubscription);
        // On the same subscription, AddClient returns the existing client id rather than failing.
        Assert.Equal(client, DB.Endpoint.AddClient(from, clientMachine, "sig-3", null));
    }

    [Fact]
    public void HubBindingsAreBoundUpdatedVerifiedAndReleased()
    {
        var subscription = catalogue.NewSubscription();
        var user = catalogue.NewUser();
        var instance = Unique("hub");
        var id = DB.HubBinding.Add(subscription, instance, user, "hash-1", boundIpAddress: "127.0.0.1");

        Assert.Equal(id, DB.HubBinding.FindActiveByInstanceAndSubscription(instance, subscription)!.Id);
        Assert.True(DB.HubBinding.UpdateHubInstallId(id, "install-1"));
        Assert.True(DB.HubBinding.UpdateBoundIpAddress(id, "127.0.0.2"));
        Assert.True(DB.HubBinding.VerifyHubCredential(id, "hash-1"));
        Assert.True(DB.HubBinding.UpdateHubCredentialHash(id, "hash-2"));
        // Verification compares against the stored hash, so once the hash is replaced only hash-2
        // passes.
        Assert.False(DB.HubBinding.VerifyHubCredential(id, "hash-1"));
        var active = DB.HubBinding.GetActive(id)!;
        Assert.Equal(("install-1", "127.0.0.2"), (active.HubInstallId, active.BoundIpAddress));
        Assert.Equal(1, DB.HubBinding.CountActiveBySubscription(subscription));

        Assert.True(DB.HubBinding.Release(id, user));
        Assert.False(DB.HubBinding.Release(id, user));
        Assert.Null(DB.HubBinding.GetActive(id));
        // A released binding no longer verifies, even with its current hash.
        Assert.False(DB.HubBinding.VerifyHubCredential(id, "hash-2"));
        // With true only active bindings are listed; with false the released one appears, with the
        // user who released it.
        Assert.Empty(DB.HubBinding.ListBySubscription(subscription, true));
        Assert.Equal(user, Assert.Single(DB.HubBinding.ListBySubscription(subscription, false)).ReleasedByUserId);
    }

    [Fact]
    public void TryAddUnderHubQuotaKeepsTheQuotaAndOneActiveBindingPerInstance()
    {
        var subscription = catalogue.NewSubscription();
        var user = catalogue.NewUser();
        // licenses is the quota of active bindings, and each call gets a new binding id.
        bool TryAdd(string instance, int licenses) =>
            DB.HubBinding.TryAddUnderHubQuota(Guid.NewGuid(), subscription, instance, user, "hash", licenses);

        // Trace: hub-a fits under quota 1; hub-b is refused with 1 of 1 active; hub-a is refused
        // under quota 2 because that instance is already active; hub-b then fits, giving 2 active.
        Assert.True(TryAdd("hub-a", 1));
        Assert.False(TryAdd("hub-b", 1));
        Assert.False(TryAdd("hub-a", 2));
        Assert.True(TryAdd("hub-b", 2));
        Assert.Equal(2, DB.HubBinding.CountActiveBySubscription(subscription));

        // Release accepts a null user; with hub-a released only hub-b is active, so hub-a fits
        // again under quota 2.
        DB.HubBinding.Release(DB.HubBinding.FindActiveByInstanceAndSubscription("hub-a", subscription)!.Id, null);
        Assert.True(TryAdd("hub-a", 2));
    }

    [Fact]
    public void AttachGrantsAreFoundOnlyWhileActiveAndRevoked()
    {
        var subscription = catalogue.NewSubscription();
        var hub = DB.HubBinding.Add(subscription, Unique("hub"), catalogue.NewUser(), "hash");
        var later = DateTime.UtcNow.AddDays(1);
        var active = DB.ClientAttachGrant.Add(hub, subscription, "subscription", Unique("g"), later, null, null, "label");
        // One grant expired yesterday and another is revoked below, so only the first counts as
        // active.
        var expired = DB.ClientAttachGrant.Add(hub, subscription, "device", Unique("g"), DateTime.UtcNow.AddDays(-1), null, null);
        var revoked = DB.ClientAttachGrant.Add(hub, subscription, "device", Unique("g"), later, null, null);

        Assert.True(DB.ClientAttachGrant.Revoke(revoked));
        Assert.False(DB.ClientAttachGrant.Revoke(revoked));
        Assert.Equal("label", DB.ClientAttachGrant.Get(active)!.Label);
        Assert.NotNull(DB.ClientAttachGrant.FindActiveByHash(DB.ClientAttachGrant.Get(active)!.GrantHash));
        Assert.Null(DB.ClientAttachGrant.FindActiveByHash(DB.ClientAttachGrant.Get(expired)!.GrantHash));
        Assert.Null(DB.ClientAttachGrant.FindActiveByHash(DB.ClientAttachGrant.Get(revoked)!.GrantHash));
        Assert.Equal(3, DB.ClientAttachGrant.ListBySubscription(subscription).Count);

        // The lookup by hub binding finds the grant of kind subscription; revoking it leaves none
        // to find.
        Assert.Equal(active, DB.ClientAttachGrant.FindActiveSubscriptionGrantByHubBinding(hub)!.Id);
        Assert.True(DB.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(hub));
        Assert.Null(DB.ClientAttachGrant.FindActiveSubscriptionGrantByHubBinding(hub));
    }

    [Fact]
    public void UseCountStopsAtMaxUses()
    {
        var subscription = catalogue.NewSubscription();
        var hub = DB.HubBinding.Add(subscription, Unique("hub"), catalogue.NewUser(), "hash");
        var grant = DB.ClientAttachGrant.Add(hub, subscription, "device", Unique("g"), DateTime.UtcNow.AddDays(1), 2, null);

        Assert.True(DB.ClientAttachGrant.TryIncrementUseCount(grant));
        Assert.True(DB.ClientAttachGrant.TryIncrementUseCount(grant));
        // The third try fails and leaves UseCount at 2.
        Assert.False(DB.ClientAttachGrant.TryIncrementUseCount(grant));
        Assert.Equal(2, DB.ClientAttachGrant.Get(grant)!.UseCount);
        // IncrementUseCount ignores the limit and raises the count to 3.
        Assert.True(DB.ClientAttachGrant.IncrementUseCount(grant));
        Assert.Equal(3, DB.ClientAttachGrant.Get(grant)!.UseCount);
    }

    [Fact]
    public void AuditIsListedNewestFirstUpToTheLimit()
    {
        var subscription = catalogue.NewSubscription();
        foreach (var operation in new[] { "first", "second", "third" })
            DB.LicensingAudit.Log(operation, subscription, detailJson: "{\"n\":1}", clientIpAddress: "127.0.0.1");

        // With a limit of 2, the newest two entries come back, newest first.
        var entries = DB.LicensingAudit.ListBySubscription(subscription, 2);
        Assert.Equal(["third", "second"], entries.Select(e => e.Operation));
        Assert.Equal("{\"n\":1}", entries[0].DetailJson);
    }

    [Fact]
    public void AttachRateLimitCountsPerKeyAndWindow()
    {
        var key = Unique("ip");
        // The count is per key and window: the same key and window give 1 then 2, window 101
        // starts again at 1, and another key starts at 1.
        Assert.Equal(1, DB.LicensingAttachRateLimit.RecordAttemptAndGetCount(key, 100));
        Assert.Equal(2, DB.LicensingAttachRateLimit.RecordAttemptAndGetCount(key, 100));
        Assert.Equal(1, DB.LicensingAttachRateLimit.RecordAttemptAndGetCount(key, 101));
        Assert.Equal(1, DB.LicensingAttachRateLimit.RecordAttemptAndGetCount(Unique("ip"), 100));
    }
}
