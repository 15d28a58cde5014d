/*
 * API view of a subscription, copied field by field from the entity, including the license counts
 * and the free-form JSON data.
 */
using System.Text.Json;

namespace Models;

public class SubscriptionResponse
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

    /// <summary>
    /// SubscriptionLicense and SubscriptionData are assigned by reference, so the response and the
    /// entity share those objects. A change to one after this call shows in the other. A null
    /// subscription throws NullReferenceException.
    /// </summary>
    public static SubscriptionResponse FromEntity(Subscription subscription)
    {
        return new SubscriptionResponse
        {
            Id = subscription.Id,
            HumanId = subscription.HumanId,
            ProductType = subscription.ProductType,
            ExternalId = subscription.ExternalId,
            StartDate = subscription.StartDate,
            EndDate = subscription.EndDate,
            SuspensionStatus = subscription.SuspensionStatus,
            AutoRenewal = subscription.AutoRenewal,
            SubscriptionLicense = subscription.SubscriptionLicense,
            SubscriptionData = subscription.SubscriptionData
        };
    }
}
