/*
 * Builds a throwaway PostgreSQL database for the backend tests and shares one DBAccess over it
 * with the test classes in the "catalogue" collection. Create drops and recreates the named
 * database from the server's maintenance database, then returns the configured connection string
 * pointed at it. CatalogueFixture opens that connection once and offers helpers that add users or
 * hub subscriptions.
 */
using DBMS;
using Models;
using Npgsql;
using Utils;
using Xunit;

namespace Backend.Tests;

/// <summary>Fresh databases on the PostgreSQL server that README's connection names.</summary>
internal static class TestDatabase
{
    /// <summary>
    /// The name is spliced into the SQL unquoted, so it must be a bare identifier.
    /// </summary>
    public static string Create(string name)
    {
        var builder = new NpgsqlConnectionStringBuilder(
            RequiredEnvironmentConfiguration.RequirePostgresConnection("DBMS_CONNECTION", false));
        // PostgreSQL cannot drop the database a session is connected to, so this connection
        // targets "postgres". Pooling is off so the connection really closes on dispose.
        var admin = new NpgsqlConnectionStringBuilder(builder.ConnectionString) { Database = "postgres", Pooling = false };
        using (var connection = new NpgsqlConnection(admin.ConnectionString))
        {
            connection.Open();
            // FORCE ends other sessions still open on the old database so the drop succeeds; the
            // drop must run before the create.
            foreach (var sql in new[] { $"DROP DATABASE IF EXISTS {name} WITH (FORCE);", $"CREATE DATABASE {name};" })
            {
                using var command = new NpgsqlCommand(sql, connection);
                command.ExecuteNonQuery();
            }
        }

        // Only the database changes; credentials and other settings from the environment are kept.
        builder.Database = name;
        return builder.ConnectionString;
    }
}

public sealed class CatalogueFixture
{
    public DBAccess DB { get; } = new();

    public CatalogueFixture()
    {
        DB.OpenConnection(TestDatabase.Create("backend_test_dbms"));
    }

    /// <summary>
    /// The "N" format gives 32 hex digits, so every user gets a fresh address and tests sharing the
    /// database never collide.
    /// </summary>
    public Guid NewUser(string password = "secret") =>
        DB.User.Add($"{Guid.NewGuid():N}@test.io", password, new UserData());

    public Guid NewSubscription(int hubLicenses = 2, int deviceLicenses = 5, Guid? idUserSuperAdmin = null) =>
        DB.Subscription.Add(
            new Subscription
            {
                ProductType = ProductTypeEnum.Hub,
                StartDate = DateTime.UtcNow,
                SubscriptionLicense = new SubscriptionLicense { HubLicenses = hubLicenses, DeviceLicenses = deviceLicenses }
            },
            idUserSuperAdmin);
}

/// <summary>
/// xUnit builds a single CatalogueFixture for this collection and does not run its tests in
/// parallel with each other.
/// </summary>
[CollectionDefinition("catalogue")]
public sealed class CatalogueCollection : ICollectionFixture<CatalogueFixture>
{
}
