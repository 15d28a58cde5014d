/*
 * Pairs a user id with an access level to save.
 */
namespace Models;

public class SaveUserAccessRequest
{
    public Guid IdUser { get; set; }
    public AccessLevel AccessLevel { get; set; }
}
