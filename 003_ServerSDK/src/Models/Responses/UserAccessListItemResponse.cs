/*
 * Flattened access row. FromEntity copies the five UserAccess fields: user id, email, subscription
 * id, HumanId and access level.
 */
namespace Models;

public class UserAccessListItemResponse
{
    public Guid IdUser { get; set; }
    public string Email { get; set; } = string.Empty;
    public Guid IdSubscription { get; set; }
    public long HumanId { get; set; }
    public AccessLevel AccessLevel { get; set; }

    public static UserAccessListItemResponse FromEntity(UserAccess access)
    {
        return new UserAccessListItemResponse
        {
            IdUser = access.IdUser,
            Email = access.Email,
            IdSubscription = access.IdSubscription,
            HumanId = access.HumanId,
            AccessLevel = access.AccessLevel
        };
    }
}
