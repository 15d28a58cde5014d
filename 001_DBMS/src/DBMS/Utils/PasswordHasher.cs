using Microsoft.AspNetCore.Identity;

namespace Utils;

/// <summary>Salted PBKDF2 password hashes, in ASP.NET Core Identity's format.</summary>
public static class PasswordHasher
{
    private static readonly PasswordHasher<string> Hasher = new();

    public static string Hash(string password)
    {
        return Hasher.HashPassword(string.Empty, password);
    }

    public static bool Verify(string stored, string password, out bool needsRehash)
    {
        needsRehash = false;
        PasswordVerificationResult result;
        try
        {
            result = Hasher.VerifyHashedPassword(string.Empty, stored, password);
        }
        catch (FormatException)
        {
            // Markers such as --FIRSTACCESS-- or SYSTEM are no hash.
            return false;
        }

        needsRehash = result == PasswordVerificationResult.SuccessRehashNeeded;
        return result != PasswordVerificationResult.Failed;
    }
}
