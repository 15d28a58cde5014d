/*
 * Holds one client_attach_grant row, with a property for each of its thirteen columns. Properties
 * declared non-nullable, such as UseCount and ExpiresAt, hold zero and DateTime.MinValue until
 * they are set.
 */
namespace Models;

public class ClientAttachGrant
{
    public Guid Id { get; set; }
    public Guid IdHubBinding { get; set; }
    public Guid IdSubscription { get; set; }
    public string GrantScope { get; set; } = string.Empty;
    public string? GrantFormat { get; set; }
    public string GrantHash { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int? MaxUses { get; set; }
    public int UseCount { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public DateTime? CreatedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }
}
