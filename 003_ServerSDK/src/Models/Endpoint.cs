/*
 * Two shapes of an endpoint row. Endpoint carries the table's columns except updated_at and
 * deleted_at. EndpointAuthenticationData keeps only the id, subscription, machine id, signature
 * and role.
 */
namespace Models;

public class Endpoint
{
    public Guid Id { get; set; }
    public Guid IdSubscription { get; set; }
    public Guid? IdHubBinding { get; set; }
    public string? EndpointRole { get; set; }
    public string? FingerprintAlgorithm { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string? Signature { get; set; }
    public DateTime? CreatedAt { get; set; }
}

public class EndpointAuthenticationData
{
    public Guid Id { get; set; }
    public Guid IdSubscription { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string? Signature { get; set; }
    public string? EndpointRole { get; set; }
}
