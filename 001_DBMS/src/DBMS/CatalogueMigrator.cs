/*
 * Creates the catalogue's PostgreSQL tables by sending one multi-statement SQL script over a
 * single Npgsql connection. Every table is created with IF NOT EXISTS, so the script can be rerun
 * against a database that already has its tables and leaves them as they are. Nothing in the
 * script alters an existing table, so a column added here never reaches a table that already
 * exists. No table declares a foreign key, so the order of the statements carries no dependency
 * between them.
 */
using Npgsql;

namespace Catalogue.Data;

/// <summary>
/// Creates, where missing, every table that the catalogue repositories use.
/// A database that still holds the legacy table <c>service</c> keeps it: CatalogueSchemaMigration renames it.
/// </summary>
public static class CatalogueMigrator
{
    /// <summary>
    /// A plain raw string literal, not an interpolated one, so the $$ quotes of the DO block reach
    /// PostgreSQL unchanged. "user" is quoted because USER is a reserved word in PostgreSQL.
    /// to_regclass returns NULL when no relation of that name exists, and only then is subscription
    /// created. Because human_id is GENERATED ALWAYS AS IDENTITY, the database assigns it and a
    /// plain insert cannot supply it. The composite keys allow one user_access row per user and
    /// subscription, and one rate-limit row per key and window bucket.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS schema_option (
            key text PRIMARY KEY,
            value text);

        CREATE TABLE IF NOT EXISTS "user" (
            id uuid PRIMARY KEY,
            email text,
            password text,
            user_data text,
            login_attempts int DEFAULT 0,
            last_login_failed timestamp,
            last_login timestamp,
            signature text,
            two_fa_secret text,
            password_recovery_secret text,
            last_access_ip_address text,
            deleted_at timestamp);

        DO $$
        BEGIN
            IF to_regclass('public.service') IS NULL THEN
                CREATE TABLE IF NOT EXISTS subscription (
                    id uuid PRIMARY KEY,
                    human_id bigint GENERATED ALWAYS AS IDENTITY,
                    product_type int,
                    external_id text,
                    start_date timestamp,
                    end_date timestamp,
                    suspension_status int,
                    auto_renewal bool,
                    subscription_license text,
                    subscription_data text,
                    deleted_at timestamp);
            END IF;
        END $$;

        CREATE TABLE IF NOT EXISTS user_access (
            id_user uuid,
            id_subscription uuid,
            access_level int,
            deleted_at timestamp,
            PRIMARY KEY (id_user, id_subscription));

        CREATE TABLE IF NOT EXISTS endpoint (
            id uuid PRIMARY KEY,
            id_subscription uuid,
            machine_id text,
            signature text,
            endpoint_role text,
            id_hub_binding uuid,
            fingerprint_algorithm text,
            created_at timestamp,
            updated_at timestamp,
            deleted_at timestamp);

        CREATE TABLE IF NOT EXISTS hub_binding (
            id uuid PRIMARY KEY,
            id_subscription uuid,
            hub_instance_id text,
            hub_install_id text,
            id_user uuid,
            bound_at timestamp,
            bound_ip_address text,
            released_at timestamp,
            released_by_user_id uuid,
            hub_credential_hash text,
            fingerprint_algorithm text,
            created_at timestamp);

        CREATE TABLE IF NOT EXISTS client_attach_grant (
            id uuid PRIMARY KEY,
            id_hub_binding uuid,
            id_subscription uuid,
            grant_scope text,
            grant_format text,
            grant_hash text,
            label text,
            max_uses int,
            use_count int,
            expires_at timestamp,
            revoked_at timestamp,
            created_at timestamp,
            created_by_user_id uuid);

        CREATE TABLE IF NOT EXISTS licensing_audit (
            id uuid PRIMARY KEY,
            operation text,
            id_subscription uuid,
            id_hub_binding uuid,
            id_endpoint uuid,
            id_user uuid,
            correlation_id text,
            client_ip_address text,
            detail_json text,
            created_at timestamp);

        CREATE TABLE IF NOT EXISTS licensing_attach_rate_limit (
            rate_key text,
            window_bucket bigint,
            attempt_count int,
            PRIMARY KEY (rate_key, window_bucket));

        CREATE TABLE IF NOT EXISTS product_hub_license_policy (
            id uuid PRIMARY KEY,
            product_type int,
            revalidation_mode int,
            validation_ttl_minutes int,
            refresh_skew_minutes int,
            grace_period_minutes int,
            reminder_interval_minutes int,
            created_at timestamp,
            updated_at timestamp,
            deleted_at timestamp);
        """;

    /// <summary>
    /// Opens the connection and runs the whole script as one command. The using declarations
    /// dispose the command and the connection when the method ends, also when a statement throws
    /// and the exception passes to the caller.
    /// </summary>
    public static void ApplyMigrations(string connectionString)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(Schema, connection);
        // The returned row count is discarded; the script only runs DDL.
        command.ExecuteNonQuery();
    }
}
