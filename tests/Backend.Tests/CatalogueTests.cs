/*
 * Tests DBAccess directly against PostgreSQL. CatalogueTests share the "catalogue" fixture's
 * database and check user access, subscription patching, transactions with advisory locks and row
 * mapping. SchemaTests each make their own database, to check that opening a connection creates
 * the schema once and migrates the older service layout.
 */
using DBMS;
using Models;
using Npgsql;
using Xunit;

namespace Backend.Tests;

[Collection("catalogue")]
public sealed class CatalogueTests(CatalogueFixture catalogue)
{
    private DBAccess DB => catalogue.DB;

    [Fact]
    public void SubscriptionWithSuperAdminGrantsAccessAndListsItByUser()
    {
        var admin = catalogue.NewUser();
        var other = catalogue.NewUser();
        // Creating the subscription with a super admin also grants that user SuperAdmin access.
        var subscription = catalogue.NewSubscription(idUserSuperAdmin: admin);

        Assert.Equal(AccessLevel.SuperAdmin, DB.UserAccess.GetAccessLevel(admin, subscription));
        // For a user with no access, GetAccessLevel throws rather than returning a default level.
        Assert.Throws<InvalidOperationException>(() => DB.UserAccess.GetAccessLevel(other, subscription));
        var listed = Assert.Single(DB.UserAccess.ListByUser(admin));
        Assert.Equal(DB.Subscription.Get(subscription)!.HumanId, listed.HumanId);

        DB.UserAccess.Save(other, subscription, AccessLevel.Viewer);
        Assert.True(DB.UserAccess.Delete(other, subscription));
        Assert.Throws<InvalidOperationException>(() => DB.UserAccess.GetAccessLevel(other, subscription));
    }

    [Fact]
    public void PatchExternalIdChangesOnlyALiveSubscription()
    {
        var subscription = catalogue.NewSubscription();
        Assert.True(DB.Subscription.PatchExternalId(subscription, "ext-9"));
        Assert.Equal("ext-9", DB.Subscription.Get(subscription)!.ExternalId);
        DB.Subscription.Delete(subscription);
        // Once the subscription is deleted it is no longer patched, and the call answers false.
        Assert.False(DB.Subscription.PatchExternalId(subscription, "ext-10"));
    }

    /// <summary>
    /// Counts the advisory locks held by this database session; the test sees the lock taken inside
    /// the transaction, so these calls run on the session that holds it.
    /// </summary>
    private long AdvisoryLocksHeld() =>
        DB.ExecuteScalarLong("SELECT COUNT(*) FROM pg_locks WHERE locktype = 'advisory' AND pid = pg_backend_pid();", null)!.Value;

    [Fact]
    public void TransactionCommitsOrLeavesNothingBehind()
    {
        var subscription = catalogue.NewSubscription();
        using (var transaction = DB.BeginTransaction())
        {
            DB.AcquireSubscriptionAdvisoryLock(subscription);
            Assert.Equal(1, AdvisoryLocksHeld());
            DB.Subscription.PatchExternalId(subscription, "committed");
            transaction.Commit();
        }

        // The lock taken inside the transaction is gone once the transaction commits.
        Assert.Equal(0, AdvisoryLocksHeld());
        using (DB.BeginTransaction())
        {
            DB.Subscription.PatchExternalId(subscription, "rolled back");
            // A second BeginTransaction while one is open throws.
            Assert.Throws<InvalidOperationException>(() => DB.BeginTransaction());
        }

        // Leaving the using block without Commit rolled the second patch back.
        Assert.Equal("committed", DB.Subscription.Get(subscription)!.ExternalId);

        Assert.ThrowsAny<Exception>(() =>
        {
            using var failing = DB.BeginTransaction();
            // A deferred unique constraint is checked only at commit, so both inserts succeed and
            // the failure surfaces from Commit.
            DB.ExecuteNonQuery("CREATE TEMP TABLE deferred_check (id int UNIQUE DEFERRABLE INITIALLY DEFERRED); INSERT INTO deferred_check VALUES (1), (1);");
            failing.Commit();
        });
        // Opening a new transaction afterwards shows that the failed commit left DBAccess free to
        // start another.
        using (DB.BeginTransaction())
        {
        }
    }

    /// <summary>
    /// The column access_level maps onto AccessLevel, so the integer 2 must become
    /// AccessLevel.Admin in a nullable enum.
    /// </summary>
    private sealed class AccessRow
    {
        public AccessLevel? AccessLevel { get; set; }
    }

    [Fact]
    public void RowsMapIntegerColumnsOntoNullableEnums()
    {
        Assert.Equal(AccessLevel.Admin, DB.ExecuteDataRow<AccessRow>("SELECT 2 AS access_level;", null)!.AccessLevel);
    }
}

public sealed class SchemaTests
{
    private static long Scalar(DBAccess db, string sql) => db.ExecuteScalarLong(sql, null)!.Value;

    [Fact]
    public void OpeningAnEmptyCatalogueCreatesTheTablesOnce()
    {
        var connectionString = TestDatabase.Create("backend_test_schema");
        var db = new DBAccess();
        db.OpenConnection(connectionString);
        // A new database ends up with 10 tables in the public schema, at schema version 2.
        Assert.Equal(10, Scalar(db, "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = 'public';"));
        Assert.Equal(2, db.GetSchemaVersion("subscription"));
        var user = db.User.Add("kept@test.io", "secret", new UserData());

        // A second DBAccess on the same database keeps the version and the earlier user, so
        // opening again does not recreate the tables.
        var again = new DBAccess();
        again.OpenConnection(connectionString);
        Assert.Equal(2, again.GetSchemaVersion("subscription"));
        Assert.Equal("kept@test.io", again.User.Get(user)!.Email);
    }

    [Fact]
    public void LegacyServiceTableBecomesSubscriptionWithItsRows()
    {
        var connectionString = TestDatabase.Create("backend_test_legacy");
        var subscription = Guid.NewGuid();
        var user = Guid.NewGuid();
        // Builds the older layout by hand, with service and id_service in place of subscription,
        // before DBAccess ever opens the database.
        using (var connection = new NpgsqlConnection(connectionString))
        {
            connection.Open();
            using var command = new NpgsqlCommand(
                """
                CREATE TABLE service (id uuid PRIMARY KEY, human_id bigint GENERATED ALWAYS AS IDENTITY, service_type int,
                    external_id text, start_date timestamp, end_date timestamp, suspension_status int, auto_renewal bool,
                    service_license text, service_data text, deleted_at timestamp);
                CREATE TABLE user_access (id_user uuid, id_service uuid, access_level int, deleted_at timestamp,
                    PRIMARY KEY (id_user, id_service));
                INSERT INTO service (id, service_type, external_id, start_date, suspension_status, auto_renewal, service_license)
                VALUES (@Subscription, 1, 'legacy', NOW(), 0, false, '{"HubLicenses":3,"DeviceLicenses":7}');
                INSERT INTO user_access VALUES (@User, @Subscription, 2, NULL);
                """,
                connection);
            command.Parameters.AddWithValue("Subscription", subscription);
            command.Parameters.AddWithValue("User", user);
            command.ExecuteNonQuery();
        }

        var db = new DBAccess();
        db.OpenConnection(connectionString);
        var migrated = db.Subscription.Get(subscription)!;
        // service_type 1 becomes ProductTypeEnum.Hub, and HubLicenses is read from the old
        // service_license JSON.
        Assert.Equal((ProductTypeEnum.Hub, "legacy", 3), (migrated.ProductType, migrated.ExternalId, migrated.SubscriptionLicense.HubLicenses));
        Assert.Equal(AccessLevel.Admin, db.UserAccess.GetAccessLevel(user, subscription));
        // The migration leaves no service table behind and the version at 2.
        Assert.Equal(0, Scalar(db, "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = 'service';"));
        Assert.Equal(2, db.GetSchemaVersion("subscription"));
    }
}
