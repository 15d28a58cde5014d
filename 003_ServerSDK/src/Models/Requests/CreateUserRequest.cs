using System.ComponentModel.DataAnnotations;

namespace Models;

public class CreateUserRequest
{
    [Required]
    public string Email { get; set; } = string.Empty;

    /// <summary>Empty: the user sets a password at first access.</summary>
    public string? Password { get; set; }

    public UserData? UserData { get; set; }
}
