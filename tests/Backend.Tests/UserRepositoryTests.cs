/*
 * Tests the user repository against the shared test database: password login and what it records,
 * lockout after repeated failures, clearing login state, upgrading older password hashes, the
 * first-access and SYSTEM password markers, password change, user data patching and stored
 * secrets. Each test makes its own user, so tests stay independent while sharing one database.
 * Some steps write raw SQL to reach states the repository methods do not create, such as earlier
 * failure times, old hash formats or marker passwords.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Npgsql;
using Xunit;

namespace Backend.Tests;

[Collection("catalogue")]
public sealed class UserRepositoryTests(CatalogueFixture catalogue)
{
    private DBMS.DBAccess DB => catalogue.DB;

    /// <summary>
    /// The email is returned with the id because ValidatePassword looks users up by email.
    /// </summary>
    private (Guid Id, string Email) NewUser(string password = "secret")
    {
        var id = catalogue.NewUser(password);
        return (id, DB.User.Get(id)!.Email);
    }

    /// <summary>
    /// The column name is interpolated, so pass only literal names; "user" is quoted because it is
    /// a reserved word in PostgreSQL.
    /// </summary>
    private string? Column(Guid id, string column) =>
        DB.ExecuteScalarString($"SELECT {column} FROM \"user\" WHERE id = @Id;", [new NpgsqlParameter("@Id", id)]);

    [Fact]
    public void ValidatePasswordLogsInAndRecordsSignatureAndAddress()
    {
        var (id, email) = NewUser();
        Assert.Equal(id, DB.User.ValidatePassword(email, "secret", "127.0.0.9", "sig-1"));
        var user = DB.User.Get(id)!;
        Assert.Equal("sig-1", user.Signature);
        Assert.NotNull(user.LastLogin);
        Assert.Equal("127.0.0.9", Column(id, "last_access_ip_address"));

        // One wrong password counts as one attempt, and an unknown email also yields null.
        Assert.Null(DB.User.ValidatePassword(email, "wrong", "127.0.0.9", "sig-2"));
        Assert.Equal(1, DB.User.Get(id)!.LoginAttempts);
        Assert.Null(DB.User.ValidatePassword("nobody@test.io", "secret", "127.0.0.9", "sig"));
    }

    [Fact]
    public void TenFailuresLockTheAccountForFiveMinutesAfterTheLastOne()
    {
        var (id, email) = NewUser();
        for (var i = 0; i < 10; i++)
            Assert.Null(DB.User.ValidatePassword(email, "wrong", "127.0.0.1", "sig"));

        // After ten failures even the correct password is refused.
        Assert.Null(DB.User.ValidatePassword(email, "secret", "127.0.0.1", "sig"));

        // Moving the last failure 4 minutes back keeps it inside the five-minute lock, so login
        // still fails.
        DB.ExecuteNonQuery(
            "UPDATE \"user\" SET last_login_failed = last_login_failed - INTERVAL '4 minutes' WHERE id = @Id;",
            [new NpgsqlParameter("@Id", id)]);
        Assert.Null(DB.User.ValidatePassword(email, "secret", "127.0.0.1", "sig"));

        // Another 2 minutes puts the failure 6 minutes back, past the lock, so the correct
        // password succeeds.
        DB.ExecuteNonQuery(
            "UPDATE \"user\" SET last_login_failed = last_login_failed - INTERVAL '2 minutes' WHERE id = @Id;",
            [new NpgsqlParameter("@Id", id)]);
        Assert.Equal(id, DB.User.ValidatePassword(email, "secret", "127.0.0.1", "sig"));
    }

    [Fact]
    public void ResetLoginStateClearsFailures()
    {
        var (id, email) = NewUser();
        for (var i = 0; i < 10; i++)
            DB.User.ValidatePassword(email, "wrong", "127.0.0.1", "sig");

        DB.User.ResetLoginState(id);
        Assert.Equal(0, DB.User.Get(id)!.LoginAttempts);
        Assert.Equal(id, DB.User.ValidatePassword(email, "secret", "127.0.0.1", "sig"));
        // An unknown id throws instead of doing nothing.
        Assert.Throws<InvalidOperationException>(() => DB.User.ResetLoginState(Guid.NewGuid()));
    }

    [Fact]
    public void OlderHashIsReplacedAtLogIn()
    {
        var (id, email) = NewUser();
        // The hash is made in the Identity V2 format, so the repository has to recognise and
        // upgrade an older format.
        var older = new PasswordHasher<string>(Options.Create(new PasswordHasherOptions
        {
            CompatibilityMode = PasswordHasherCompatibilityMode.IdentityV2
        })).HashPassword(string.Empty, "secret");
        DB.ExecuteNonQuery(
            "UPDATE \"user\" SET password = @Password WHERE id = @Id;",
            [new NpgsqlParameter("@Id", id), new NpgsqlParameter("@Password", older)]);

        Assert.Equal(id, DB.User.ValidatePassword(email, "secret", "127.0.0.1", "sig"));
        // After login the stored hash differs and verifies without needing a rehash, which shows
        // it was replaced with the current format.
        var stored = Column(id, "password")!;
        Assert.NotEqual(older, stored);
        Assert.True(Utils.PasswordHasher.Verify(stored, "secret", out var needsRehash));
        Assert.False(needsRehash);
    }

    [Fact]
    public void FirstAccessUserCannotLogInAndTheSystemMarkerSkipsTheOldPassword()
    {
        var (id, email) = NewUser(password: "");
        // A user created with an empty password cannot log in with the marker, nor use it as the
        // old password.
        Assert.Null(DB.User.ValidatePassword(email, "--FIRSTACCESS--", "127.0.0.1", "sig"));
        Assert.False(DB.User.UpdatePassword(id, "--FIRSTACCESS--", "new"));

        // With SYSTEM stored, UpdatePassword accepts any old password.
        DB.ExecuteNonQuery("UPDATE \"user\" SET password = 'SYSTEM' WHERE id = @Id;", [new NpgsqlParameter("@Id", id)]);
        Assert.True(DB.User.UpdatePassword(id, "anything", "new"));
        Assert.Equal(id, DB.User.ValidatePassword(email, "new", "127.0.0.1", "sig"));
    }

    [Fact]
    public void UpdatePasswordNeedsTheOldOne()
    {
        var (id, email) = NewUser();
        Assert.False(DB.User.UpdatePassword(id, "wrong", "next"));
        Assert.True(DB.User.UpdatePassword(id, "secret", "next"));
        Assert.Null(DB.User.ValidatePassword(email, "secret", "127.0.0.1", "sig"));
        Assert.Equal(id, DB.User.ValidatePassword(email, "next", "127.0.0.1", "sig"));
    }

    [Fact]
    public void PatchReplacesUserData()
    {
        var (id, _) = NewUser();
        DB.User.Patch(id, "{\"name\":\"Bea\"}");
        // Patch replaces the stored UserData with the given JSON.
        Assert.Equal("Bea", DB.User.Get(id)!.UserData!["name"].GetString());
        Assert.Throws<InvalidOperationException>(() => DB.User.Patch(Guid.NewGuid(), "{}"));
    }

    [Fact]
    public void AccountSecretsAreStoredAndTheRecoverySecretIsKept()
    {
        var (id, _) = NewUser();
        DB.User.SetTwoFA(id, "TOTP-SECRET");
        Assert.Equal("TOTP-SECRET", DB.User.GetTwoFA(id));

        var secret = DB.User.EnsurePasswordRecoverySecret(id);
        // The recovery secret is 32 characters from the Base32 alphabet; repeated calls return the
        // same value, and another user gets a different one.
        Assert.Matches("^[A-Z2-7]{32}$", secret);
        Assert.Equal(secret, DB.User.EnsurePasswordRecoverySecret(id));
        Assert.NotEqual(secret, DB.User.EnsurePasswordRecoverySecret(NewUser().Id));
        Assert.Throws<InvalidOperationException>(() => DB.User.SetTwoFA(Guid.NewGuid(), "x"));
    }
}
