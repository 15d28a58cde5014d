/*
 * Brings the catalogue schema up to subscription version 2. Apply reads the stored version for the
 * "subscription" key and returns at once if it is already 2 or higher. Otherwise it renames the
 * old service table and its columns, but only when that table exists. It then records version 2.
 * TableExists and ColumnExists check information_schema in the public schema, so each rename runs
 * only where its source is present. The version is written even when no service table is found, so
 * a later call does nothing.
 */
using Catalogue.Data;

namespace DBMS;

internal static class CatalogueSchemaMigration
{
    internal const int SubscriptionSchemaVersion = 2;

    internal static void Apply(PostgreSQL database)
    {
        var currentVersion = database.GetSchemaVersion("subscription");
        if (currentVersion >= SubscriptionSchemaVersion)
            return;

        if (TableExists(database, "service"))
            RenameServiceToSubscription(database);

        database.SetSchemaVersion("subscription", SubscriptionSchemaVersion);
    }

    private static bool TableExists(PostgreSQL database, string tableName)
    {
        var count = database.ExecuteScalarLong(
            @"SELECT COUNT(*)
FROM information_schema.tables
WHERE table_schema = 'public' AND table_name = @Name;",
            new()
            {
                new("@Name", tableName)
            });
        // A null scalar counts as zero, so a missing table reads as absent.
        return count.GetValueOrDefault() > 0;
    }

    private static void RenameServiceToSubscription(PostgreSQL database)
    {
        // All four statements are sent in one call. The column renames name the subscription
        // table, so the table rename must come first.
        database.ExecuteNonQuery(
            @"ALTER TABLE service RENAME TO subscription;
ALTER TABLE subscription RENAME COLUMN service_type TO product_type;
ALTER TABLE subscription RENAME COLUMN service_license TO subscription_license;
ALTER TABLE subscription RENAME COLUMN service_data TO subscription_data;");

        if (ColumnExists(database, "user_access", "id_service"))
        {
            database.ExecuteNonQuery(
                "ALTER TABLE user_access RENAME COLUMN id_service TO id_subscription;");
        }

        if (ColumnExists(database, "endpoint", "id_service"))
        {
            database.ExecuteNonQuery(
                "ALTER TABLE endpoint RENAME COLUMN id_service TO id_subscription;");
        }
    }

    private static bool ColumnExists(
        PostgreSQL database,
        string tableName,
        string columnName)
    {
        var count = database.ExecuteScalarLong(
            @"SELECT COUNT(*)
FROM information_schema.columns
WHERE table_schema = 'public'
  AND table_name = @Table
  AND column_name = @Column;",
            new()
            {
                new("@Table", tableName),
                new("@Column", columnName)
            });
        return count.GetValueOrDefault() > 0;
    }
}
