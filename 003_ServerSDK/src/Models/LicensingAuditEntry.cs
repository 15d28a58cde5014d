/*
 * Holds one licensing_audit row. Each reference id is a nullable Guid, so an entry may leave out
 * the subscription, binding, endpoint or user.
 */
namespace Models;

public class LicensingAuditEntry
{
    public Guid Id { get; set; }
    public string Operation { get; set; } = string.Empty;
    public Guid? IdSubscription { get; set; }
    public Guid? IdHubBinding { get; set; }
    public Guid? IdEndpoint { get; set; }
    public Guid? IdUser { get; set; }
    public string? CorrelationId { get; set; }
    public string? ClientIpAddress { get; set; }
    public string? DetailJson { get; set; }
    public DateTime? CreatedAt { get; set; }
}
