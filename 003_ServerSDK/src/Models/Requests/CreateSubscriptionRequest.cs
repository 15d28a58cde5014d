/*
 * Request body for a new subscription, with a validator and a mapper into the Subscription entity.
 * The mapper leaves Id, HumanId and SuspensionStatus at their defaults.
 */
using System.Text.Json;

namespace Models;

public class CreateSubscriptionRequest
{
    public ProductTypeEnum ProductType { get; set; }
    public string? ExternalId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool AutoRenewal { get; set; }
    public SubscriptionLicense? SubscriptionLicense { get; set; }
    public Dictionary<string, JsonElement>? SubscriptionData { get; set; }

    /// <summary>
    /// Returns the first problem found, or null when the request is valid. Zero counts pass. For
    /// example, HubLicenses 2 with DeviceLicenses -1 returns the negative-count message.
    /// </summary>
    public string? GetLicenseValidationError()
    {
        if (SubscriptionLicense == null)
            return "Subscription license is required.";

        if (SubscriptionLicense.HubLicenses < 0 || SubscriptionLicense.DeviceLicenses < 0)
            return "License counts cannot be negative.";

        return null;
    }

    /// <summary>
    /// A null license becomes one with zero counts. SubscriptionData is handed over as the same
    /// dictionary reference.
    /// </summary>
    public Subscription ToEntity()
    {
        return new Subscription
        {
            ProductType = ProductType,
            ExternalId = ExternalId,
            StartDate = StartDate,
            EndDate = EndDate,
            AutoRenewal = AutoRenewal,
            SubscriptionLicense = SubscriptionLicense ?? new SubscriptionLicense(),
            SubscriptionData = SubscriptionData
        };
    }
}
