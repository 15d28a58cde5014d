/*
 * Subscription entity and its license counts. SubscriptionLicense starts as a new object with zero
 * hub and device licenses, so it is non-null unless something sets it to null.
 */
using System.Text.Json;

namespace Models;

public class Subscription
{
    public Guid Id { get; set; }
    public long HumanId { get; set; }
    public ProductTypeEnum ProductType { get; set; }
    public string? ExternalId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int SuspensionStatus { get; set; }
    public bool AutoRenewal { get; set; }
    public SubscriptionLicense SubscriptionLicense { get; set; } = new();
    public Dictionary<string, JsonElement>? SubscriptionData { get; set; }
}

public class SubscriptionLicense
{
    public int HubLicenses { get; set; }
    public int DeviceLicenses { get; set; }
}
