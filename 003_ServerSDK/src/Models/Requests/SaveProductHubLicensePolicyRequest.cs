/*
 * Request body for a hub license policy. GetValidationError checks it, and ToPolicyFields turns it
 * into an entity for a given product type.
 */
namespace Models;

public class SaveProductHubLicensePolicyRequest
{
    public HubLicenseRevalidationMode RevalidationMode { get; set; }
    public int? ValidationTtlMinutes { get; set; }
    public int? RefreshSkewMinutes { get; set; }
    public int? GracePeriodMinutes { get; set; }
    public int? ReminderIntervalMinutes { get; set; }

    public string? GetValidationError()
    {
        // Rejects numbers other than Periodic (1) and Never (2), such as 0, the default of an
        // unset enum.
        if (!Enum.IsDefined(RevalidationMode))
            return "Revalidation mode is not valid.";

        // A comparison with a null int? is false, so an unset minute value passes; only a value
        // that is set and negative fails, for example GracePeriodMinutes -5.
        if (ValidationTtlMinutes < 0 || RefreshSkewMinutes < 0 || GracePeriodMinutes < 0 || ReminderIntervalMinutes < 0)
            return "Minute values cannot be negative.";

        return null;
    }

    /// <summary>
    /// Id and the timestamps stay at their defaults.
    /// </summary>
    public ProductHubLicensePolicy ToPolicyFields(ProductTypeEnum productType)
    {
        return new ProductHubLicensePolicy
        {
            ProductType = productType,
            RevalidationMode = RevalidationMode,
            ValidationTtlMinutes = ValidationTtlMinutes,
            RefreshSkewMinutes = RefreshSkewMinutes,
            GracePeriodMinutes = GracePeriodMinutes,
            ReminderIntervalMinutes = ReminderIntervalMinutes
        };
    }
}
