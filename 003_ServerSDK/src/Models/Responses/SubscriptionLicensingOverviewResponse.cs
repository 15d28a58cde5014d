/*
 * Response shapes for one subscription's licensing view: an overview with counters and five lists,
 * and an item type for each kind of list entry. The hub binding item type serves both the active
 * bindings and the binding history. Nothing in these classes computes a counter, the Remaining
 * values or IsActive; the code that fills them sets each value.
 */
namespace Models;

/// <summary>Hub and client licensing of one subscription.</summary>
public class SubscriptionLicensingOverviewResponse
{
    public Guid IdSubscription { get; set; }
    public int HubLicenses { get; set; }
    public int ActiveHubCount { get; set; }
    /// <summary>
    /// A settable int that is not derived here. HubLicenses 3 with ActiveHubCount 1 gives 2 only if
    /// the filler sets it so.
    /// </summary>
    public int RemainingHubSlots { get; set; }
    public int DeviceLicenses { get; set; }
    public int AttachedClientCount { get; set; }
    public int RemainingDeviceSlots { get; set; }
    /// <summary>
    /// Each list starts empty, so a list that is never filled serializes as [] rather than null.
    /// </summary>
    public List<SubscriptionHubBindingItemResponse> ActiveHubBindings { get; set; } = new();
    public List<SubscriptionHubBindingItemResponse> HubBindingHistory { get; set; } = new();
    public List<SubscriptionClientEndpointItemResponse> AttachedClients { get; set; } = new();
    public List<SubscriptionAttachGrantItemResponse> AttachGrants { get; set; } = new();
    public List<SubscriptionLicensingAuditItemResponse> RecentAudit { get; set; } = new();
}

public class SubscriptionHubBindingItemResponse
{
    public Guid Id { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string? HubInstallId { get; set; }
    public Guid IdUser { get; set; }
    /// <summary>
    /// Starts as an empty string when no email is set.
    /// </summary>
    public string BoundByEmail { get; set; } = string.Empty;
    public DateTime BoundAt { get; set; }
    public string? BoundIpAddress { get; set; }
    public DateTime? ReleasedAt { get; set; }
    /// <summary>
    /// Filled by the caller; this class does not count the clients.
    /// </summary>
    public int ClientsOnHub { get; set; }
    public bool HasActiveSubscriptionGrant { get; set; }
}

public class SubscriptionClientEndpointItemResponse
{
    public Guid IdEndpoint { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string? EndpointRole { get; set; }
    public Guid? IdHubBinding { get; set; }
    public string? HubInstanceId { get; set; }
    public DateTime? CreatedAt { get; set; }
    public string? FingerprintAlgorithm { get; set; }
}

public class SubscriptionAttachGrantItemResponse
{
    public Guid Id { get; set; }
    public Guid IdHubBinding { get; set; }
    public string GrantScope { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int? MaxUses { get; set; }
    public int UseCount { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    /// <summary>
    /// Carries the caller's verdict; it is not derived from ExpiresAt, RevokedAt or the use counts.
    /// </summary>
    public bool IsActive { get; set; }
}

public class SubscriptionLicensingAuditItemResponse
{
    public Guid Id { get; set; }
    public string Operation { get; set; } = string.Empty;
    public Guid? IdHubBinding { get; set; }
    public Guid? IdEndpoint { get; set; }
    public Guid? IdUser { get; set; }
    /// <summary>
    /// Nullable, unlike BoundByEmail, so an entry without a user can leave it unset.
    /// </summary>
    public string? UserEmail { get; set; }
    public string? CorrelationId { get; set; }
    public string? ClientIpAddress { get; set; }
    public string? DetailJson { get; set; }
    public DateTime? CreatedAt { get; set; }
}
