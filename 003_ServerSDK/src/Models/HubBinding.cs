/*
 * Holds one hub_binding row, with one property per column. ReleasedAt and ReleasedByUserId are
 * nullable, while HubInstanceId and HubCredentialHash start as empty strings rather than null.
 */
namespace Models;

public class HubBinding
{
    public Guid Id { get; set; }
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string? HubInstallId { get; set; }
    public Guid IdUser { get; set; }
    public DateTime BoundAt { get; set; }
    public string? BoundIpAddress { get; set; }
    public DateTime? ReleasedAt { get; set; }
    public Guid? ReleasedByUserId { get; set; }
    public string HubCredentialHash { get; set; } = string.Empty;
    public string? FingerprintAlgorithm { get; set; }
    public DateTime? CreatedAt { get; set; }
}
