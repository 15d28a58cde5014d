/*
 * Built by FromEntity, which copies every User field except Signature. UserData is the same
 * dictionary instance as the entity's, so changes to one show in the other.
 */
namespace Models;

/// <summary>A user as the API shows it: no password, signature or secret.</summary>
public class UserResponse
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public int LoginAttempts { get; set; }
    public DateTime? LastLoginFailed { get; set; }
    public DateTime? LastLogin { get; set; }
    public UserData? UserData { get; set; }

    public static UserResponse FromEntity(User user)
    {
        return new UserResponse
        {
            Id = user.Id,
            Email = user.Email,
            LoginAttempts = user.LoginAttempts,
            LastLoginFailed = user.LastLoginFailed,
            LastLogin = user.LastLogin,
            UserData = user.UserData
        };
    }
}
