/*
 * Holds one product_hub_license_policy row. ProductType and RevalidationMode are enums over the
 * table's int columns, and each minute setting, like DeletedAt, is nullable.
 */
namespace Models;

public class ProductHubLicensePolicy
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
    public DateTime? DeletedAt { get; set; }
}
