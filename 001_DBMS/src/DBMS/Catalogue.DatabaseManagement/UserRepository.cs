/*
 * Stores and reads user accounts in the PostgreSQL "user" table through the base repository's
 * Database helpers, covering creation, soft deletion, password changes, two-factor and recovery
 * secrets, and login checks. Every read and update skips rows whose deleted_at is set, so a
 * deleted user acts as absent everywhere. Passwords pass through PasswordHasher before they are
 * written. ValidatePassword joins these steps into one login flow: it expires an old lockout,
 * checks the attempt counter, verifies the hash, and then records either the failure or the
 * successful login.
 */
using Models;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Utils;

namespace DBMS;

public sealed class UserRepository : CatalogueRepository
{
    /// <summary>
    /// After this many failed attempts, ValidatePassword rejects the user without checking the
    /// password.
    /// </summary>
    public const int AccountPolicyLockoutAttempts = 10;
    /// <summary>
    /// A lockout lasts until this many minutes have passed since the last failed attempt. The first
    /// update in ValidatePassword then resets the counter.
    /// </summary>
    public const int AccountPolicyLockoutMinutes = 5;

    public UserRepository(PostgreSQL database) : base(database)
    {
    }

    internal static void EnsureSchema(PostgreSQL database)
    {
    }

    public Guid Add(string email, string password, UserData userData)
    {
        // An empty or null password is not hashed. It is stored as the marker text instead.
        if (!string.IsNullOrEmpty(password))
            password = PasswordHasher.Hash(password);
        else
            password = "--FIRSTACCESS--";

        // A null userData is stored as an empty string. Patch, by contrast, stores a null userData
        // as SQL NULL.
        var userDataJson = userData != null ? System.Text.Json.JsonSerializer.Serialize(userData) : "";
        var id = Guid.NewGuid();
        var affected = Database.ExecuteNonQuery(@"
INSERT INTO ""user"" (id, email, password, user_data)
VALUES (@Id, @Email, @Password, @UserData);",
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@Email", email),
                new NpgsqlParameter("@Password", password),
                new NpgsqlParameter("@UserData", userDataJson)
            ]);

        // No affected row is treated as failure, so callers get either a real id or an exception.
        if (affected == 0)
            throw new InvalidOperationException("User not created.");

        return id;
    }

    public void Patch(Guid id, string userData)
    {
        // Overwrites the whole user_data column with the given text. A null value is sent as
        // DBNull so the column becomes NULL.
        var affected = Database.ExecuteNonQuery(@"
UPDATE ""user""
SET user_data = @UserData
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@UserData", userData ?? (object)DBNull.Value)
            ]);

        if (affected == 0)
            throw new InvalidOperationException("User not updated.");
    }

    public bool Delete(Guid id)
    {
        // Soft delete: the row stays but gets a deleted_at stamp. The method returns false if the
        // user was missing or already deleted, so a second call on the same id returns false.
        return Database.ExecuteNonQuery(@"
UPDATE ""user""
SET deleted_at = NOW()
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id)
            ]) > 0;
    }

    public User? Get(Guid id)
    {
        return Database.ExecuteDataRow<User>(@"
SELECT id,
       email,
       login_attempts,
       last_login_failed,
       last_login,
       signature,
       user_data
FROM ""user""
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id)
            ]);
    }

    public List<User> List()
    {
        // Unlike Get and FindByEmail, this query leaves out the signature column.
        return Database.ExecuteDataTable<User>(@"
SELECT id,
       email,
       login_attempts,
       last_login_failed,
       last_login,
       user_data
FROM ""user""
WHERE deleted_at IS NULL;", null);
    }

    public User? FindByEmail(string email)
    {
        return Database.ExecuteDataRow<User>(@"
SELECT id,
       email,
       login_attempts,
       last_login_failed,
       last_login,
       signature,
       user_data
FROM ""user""
WHERE email = @Email AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Email", email)
            ]);
    }

    public bool UpdatePassword(Guid id, string oldPassword, string newPassword)
    {
        var stored = GetStoredPassword(id);
        if (stored == null)
            return false;

        // A stored value of "SYSTEM" skips the old-password check, so the new password is set
        // whatever oldPassword holds.
        if (stored != "SYSTEM" && !PasswordHasher.Verify(stored, oldPassword, out _))
            return false;

        var hashedNewPassword = PasswordHasher.Hash(newPassword);
        return Database.ExecuteNonQuery(@"
UPDATE ""user""
SET password = @Password
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@Password", hashedNewPassword)
            ]) > 0;
    }

    /// <summary>
    /// Sets the password without checking the old one. It returns false only when no live row has
    /// this id.
    /// </summary>
    public bool UpdatePassword(Guid id, string newPassword)
    {
        var hashedPassword = PasswordHasher.Hash(newPassword);
        return Database.ExecuteNonQuery(@"
UPDATE ""user""
SET password = @Password
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@Password", hashedPassword)
            ]) > 0;
    }

    public void SetTwoFA(Guid id, string twoFASecret)
    {
        var affected = Database.ExecuteNonQuery(@"
UPDATE ""user""
SET two_fa_secret = @TwoFASecret
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@TwoFASecret", twoFASecret)
            ]);

        // Throws rather than returning false when the id matches no live user.
        if (affected == 0)
            throw new InvalidOperationException("Two-factor secret not updated.");
    }

    public string GetTwoFA(Guid id)
    {
        return Database.ExecuteScalarString(@"
SELECT two_fa_secret
FROM ""user""
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id)
            ]);
    }

    public string GetPasswordRecoverySecret(Guid id)
    {
        return Database.ExecuteScalarString(@"
SELECT password_recovery_secret
FROM ""user""
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id)
            ]);
    }

    public void SetPasswordRecoverySecret(Guid id, string secret)
    {
        if (string.IsNullOrWhiteSpace(secret))
            throw new ArgumentException("secret is required", nameof(secret));

        var affected = Database.ExecuteNonQuery(@"
UPDATE ""user""
SET password_recovery_secret = @Secret
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@Secret", secret)
            ]);

        if (affected == 0)
            throw new InvalidOperationException("Password recovery secret not updated.");
    }

    /// <summary>Returns existing secret or creates one when column is empty.</summary>
    public string EnsurePasswordRecoverySecret(Guid id)
    {
        // The existing secret is reused as long as it is non-empty. Otherwise a new one is
        // generated and saved. SetPasswordRecoverySecret throws if no live row has this id.
        var existing = GetPasswordRecoverySecret(id);
        if (!string.IsNullOrEmpty(existing))
            return existing;

        var secret = GeneratePasswordRecoverySecret();
        SetPasswordRecoverySecret(id, secret);
        return secret;
    }

    private static string GeneratePasswordRecoverySecret()
    {
        // 20 random bytes are 160 bits, which encode to exactly 32 Base32 characters with no
        // partial group.
        Span<byte> bytes = stackalloc byte[20];
        RandomNumberGenerator.Fill(bytes);
        return Base32Encode(bytes);
    }

    private static string Base32Encode(ReadOnlySpan<byte> data)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // The capacity is the rounded-up character count. For 20 bytes, (160 + 4) / 5 = 32.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        var buffer = 0;
        var bitsLeft = 0;
        foreach (var b in data)
        {
            // Each byte is shifted into the buffer. Bits above those still waiting fall out of use
            // because of the & 31 mask below, so the int can keep shifting without harm.
            buffer = (buffer << 8) | b;
            bitsLeft += 8;
            while (bitsLeft >= 5)
            {
                // Emits the top five waiting bits. For one byte 0xFF: (255 >> 3) & 31 = 31, giving
                // '7', and 3 bits remain.
                sb.Append(alphabet[(buffer >> (bitsLeft - 5)) & 31]);
                bitsLeft -= 5;
            }
        }

        // Leftover bits are padded with zeros on the right. Continuing 0xFF: (255 << 2) & 31 = 28,
        // giving '4', so the result is "74". No '=' padding is added.
        if (bitsLeft > 0)
            sb.Append(alphabet[(buffer << (5 - bitsLeft)) & 31]);

        return sb.ToString();
    }

    public Guid? ValidatePassword(string email, string password, string clientIPAddress, string signature)
    {
        // Runs first so that an account whose lockout has expired gets its counter reset to 0
        // before it is read. If last_login_failed is NULL, the comparison is not true, and the
        // counter is left as it is.
        _ = Database.ExecuteNonQuery(@"
UPDATE ""user""
SET login_attempts = 0
WHERE email = @Email
  AND deleted_at IS NULL
  AND NOW() > last_login_failed + (@LockoutMinutes * INTERVAL '1 minute');",
            [
                new NpgsqlParameter("@Email", email),
                new NpgsqlParameter("@LockoutMinutes", AccountPolicyLockoutMinutes)
            ]);

        var user = Database.ExecuteDataRow<User>(@"
SELECT id,
       login_attempts
FROM ""user""
WHERE email = @Email AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Email", email)
            ]);

        if (user == null)
            return null;

        // A locked account returns null before verification. The result is the same as for a wrong
        // password, and the attempt is not counted.
        if (user.LoginAttempts >= AccountPolicyLockoutAttempts)
            return null;

        var stored = GetStoredPassword(user.Id);
        if (stored == null)
            return null;

        // PasswordHasher.Verify also reports needsRehash, which decides below whether the stored
        // hash gets replaced.
        if (!PasswordHasher.Verify(stored, password, out var needsRehash))
        {
            // A failure raises the counter and stamps the failure time. That timestamp starts the
            // lockout window checked by the first update on later calls.
            _ = Database.ExecuteNonQuery(@"
UPDATE ""user""
SET login_attempts = login_attempts + 1,
    last_login_failed = NOW()
WHERE email = @Email AND deleted_at IS NULL;",
                [
                    new NpgsqlParameter("@Email", email)
                ]);
            return null;
        }

        // Only this fixed text is spliced into the SQL. BuildLoginSuccessParameters adds @Password
        // under the same needsRehash condition, so the clause and the parameter always appear
        // together.
        var rehashClause = needsRehash ? "password = @Password," : string.Empty;
        _ = Database.ExecuteNonQuery($@"
UPDATE ""user""
SET {rehashClause}
    last_login = NOW(),
    signature = @Signature,
    last_access_ip_address = @LastAccessIPAddress
WHERE email = @Email AND deleted_at IS NULL;",
            BuildLoginSuccessParameters(email, signature, clientIPAddress, needsRehash, password));

        return user.Id;
    }

    public void ResetLoginState(Guid id)
    {
        // Sets last_login and clears the attempt counter by id, which lifts any lockout at once.
        // It throws if no live row has this id.
        var affected = Database.ExecuteNonQuery(@"
UPDATE ""user""
SET last_login = NOW(),
    login_attempts = 0
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id)
            ]);

        if (affected == 0)
            throw new InvalidOperationException("Last login not updated.");
    }

    private string? GetStoredPassword(Guid id)
    {
        return Database.ExecuteScalarString(@"
SELECT password
FROM ""user""
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id)
            ]);
    }

    /// <summary>
    /// The plain password is hashed here only when a rehash is needed, and it pairs with the
    /// optional clause in ValidatePassword.
    /// </summary>
    private List<NpgsqlParameter> BuildLoginSuccessParameters(string email, string signature, string? clientIPAddress, bool needsRehash, string plainPassword)
    {
        var parameters = new List<NpgsqlParameter>
            {
                new NpgsqlParameter("@Email", email),
                new NpgsqlParameter("@Signature", signature),
                new NpgsqlParameter("@LastAccessIPAddress", clientIPAddress)
            };

        if (needsRehash)
            parameters.Add(new NpgsqlParameter("@Password", PasswordHasher.Hash(plainPassword)));

        return parameters;
    }
}
