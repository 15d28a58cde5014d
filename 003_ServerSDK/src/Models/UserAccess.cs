/*
 * A user's access level on one subscription, with the email and HumanId carried alongside.
 */
namespace Models;

public class UserAccess
{
    public string Email { get; set; } = string.Empty;
    public Guid IdUser { get; set; }
    public Guid IdSubscription { get; set; }
    public AccessLevel AccessLevel { get; set; }
    public long HumanId { get; set; }
}
