/*
 * API view of a hub license policy, built from the entity by a field-by-field copy.
 */
namespace Models;

public class ProductHubLicensePolicyResponse
{
    public Guid Id { get; set; }
    public ProductTypeEnum ProductType { get; set; }
    public HubLicenseRevalidationMode RevalidationMode { get; set; }
    public int? ValidationTtlMinutes { get; set; }
    public int? RefreshSkewMinutes { get; set; }
    public int? GracePeriodMinutes { get; set; }
    public int? ReminderIntervalMinutes { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// DeletedAt is the one entity field that is not copied, so the response never shows a deletion
    /// time. Passing a null policy throws NullReferenceException when its first field is read.
    /// </summary>
    public static ProductHubLicensePolicyResponse FromEntity(ProductHubLicensePolicy policy)
    {
        return new ProductHubLicensePolicyResponse
        {
            Id = policy.Id,
            ProductType = policy.ProductType,
            RevalidationMode = policy.RevalidationMode,
            ValidationTtlMinutes = policy.ValidationTtlMinutes,
            RefreshSkewMinutes = policy.RefreshSkewMinutes,
            GracePeriodMinutes = policy.GracePeriodMinutes,
            ReminderIntervalMinutes = policy.ReminderIntervalMinutes,
            CreatedAt = policy.CreatedAt,
            UpdatedAt = policy.UpdatedAt
        };
    }
}
