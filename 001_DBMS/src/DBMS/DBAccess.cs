/*
 * Extends the PostgreSQL base with one repository per catalogue table, all built on this same
 * object. The repository properties stay null until OnConnected assigns them, so they must not be
 * read before a connection is made. CreateSchema passes schema setup to CatalogueSchemaMigration.
 */
using Catalogue.Data;

namespace DBMS;

public sealed class DBAccess : PostgreSQL
{
    /// <summary>
    /// null! only quiets nullable warnings; the real values arrive in OnConnected.
    /// </summary>
    public UserRepository User { get; private set; } = null!;
    public SubscriptionRepository Subscription { get; private set; } = null!;
    public EndpointRepository Endpoint { get; private set; } = null!;
    public UserAccessRepository UserAccess { get; private set; } = null!;
    public HubBindingRepository HubBinding { get; private set; } = null!;
    public ClientAttachGrantRepository ClientAttachGrant { get; private set; } = null!;
    public LicensingAuditRepository LicensingAudit { get; private set; } = null!;
    public LicensingAttachRateLimitRepository LicensingAttachRateLimit { get; private set; } = null!;
    public ProductHubLicensePolicyRepository ProductHubLicensePolicy { get; private set; } = null!;

    /// <summary>
    /// Each repository gets this instance as its Database, so they all share one connection.
    /// </summary>
    protected override void OnConnected()
    {
        User = new UserRepository(this);
        Subscription = new SubscriptionRepository(this);
        Endpoint = new EndpointRepository(this);
        UserAccess = new UserAccessRepository(this);
        HubBinding = new HubBindingRepository(this);
        ClientAttachGrant = new ClientAttachGrantRepository(this);
        LicensingAudit = new LicensingAuditRepository(this);
        LicensingAttachRateLimit = new LicensingAttachRateLimitRepository(this);
        ProductHubLicensePolicy = new ProductHubLicensePolicyRepository(this);
    }

    public override void CreateSchema()
    {
        CatalogueSchemaMigration.Apply(this);
    }
}
