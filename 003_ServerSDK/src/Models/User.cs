/*
 * Holds part of a user row. The password, secret, IP address and deletion columns of the user
 * table have no property here.
 */
using System.Text.Json;

namespace Models;

public class User
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public int LoginAttempts { get; set; }
    public DateTime? LastLoginFailed { get; set; }
    public DateTime? LastLogin { get; set; }
    public string? Signature { get; set; }
    public UserData? UserData { get; set; }
}

/// <summary>Free-form JSON object stored with a user.</summary>
public class UserData : Dictionary<string, JsonElement>
{
}
