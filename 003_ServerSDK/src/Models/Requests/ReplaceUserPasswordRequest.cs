/*
 * Request body carrying one nullable replacement password.
 */
namespace Models;

public class ReplaceUserPasswordRequest
{
    public string? Password { get; set; }
}
