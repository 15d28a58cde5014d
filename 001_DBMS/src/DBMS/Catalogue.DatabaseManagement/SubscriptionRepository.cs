/*
 * Stores and reads subscription rows in PostgreSQL through the Database helper from the base
 * repository. Add generates the id itself and writes the subscription. When a user id is given,
 * the same command also grants that user SuperAdmin access. Deletion is soft: it stamps
 * deleted_at, and Get, List and PatchExternalId skip stamped rows, so a deleted subscription can
 * no longer be read or patched through this class.
 */
using Models;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DBMS;

public sealed class SubscriptionRepository : CatalogueRepository
{
    public SubscriptionRepository(PostgreSQL database) : base(database)
    {
    }

    internal static void EnsureSchema(PostgreSQL database)
    {
    }

    /// <summary>
    /// Returns the id generated here, not one made by the database. The caller's subscription
    /// object is changed: StartDate and, when set, EndDate are overwritten with their normalized
    /// values, so the object matches what is stored.
    /// </summary>
    public Guid Add(Subscription subscription, Guid? idUserSuperAdmin = null)
    {
        var id = Guid.NewGuid();
        subscription.StartDate = PostgreSQL.NormalizeDateTimeForStorage(subscription.StartDate);
        if (subscription.EndDate != null)
            subscription.EndDate = PostgreSQL.NormalizeDateTimeForStorage(subscription.EndDate.Value);

        // A null payload is stored as SQL NULL. Anything else is serialized to JSON text with
        // default System.Text.Json options.
        var subscriptionData = subscription.SubscriptionData == null
            ? (object)DBNull.Value
            : JsonSerializer.Serialize(subscription.SubscriptionData);
        var subscriptionLicense = subscription.SubscriptionLicense == null
            ? (object)DBNull.Value
            : JsonSerializer.Serialize(subscription.SubscriptionLicense);

        if (idUserSuperAdmin != null)
        {
            // Both INSERTs go in one command text. The user_access row reuses @Id, so it points at
            // the subscription just written, and stores the access level as the enum's integer
            // value.
            Database.ExecuteNonQuery(@"
INSERT INTO subscription (
    id,
    product_type,
    external_id,
    start_date,
    end_date,
    suspension_status,
    auto_renewal,
    subscription_license,
    subscription_data)
VALUES (
    @Id,
    @ProductType,
    @ExternalId,
    @StartDate,
    @EndDate,
    @SuspensionStatus,
    @AutoRenewal,
    @SubscriptionLicense,
    @SubscriptionData);
INSERT INTO user_access (id_user, id_subscription, access_level)
VALUES (@IdUser, @Id, @AccessLevel);",
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@ProductType", (int)subscription.ProductType),
                new NpgsqlParameter("@ExternalId", subscription.ExternalId),
                new NpgsqlParameter("@StartDate", subscription.StartDate),
                new NpgsqlParameter("@EndDate", subscription.EndDate ?? (object)DBNull.Value),
                new NpgsqlParameter("@SuspensionStatus", subscription.SuspensionStatus),
                new NpgsqlParameter("@AutoRenewal", subscription.AutoRenewal),
                new NpgsqlParameter("@SubscriptionLicense", subscriptionLicense),
                new NpgsqlParameter("@SubscriptionData", subscriptionData),
                new NpgsqlParameter("@IdUser", idUserSuperAdmin.Value),
                new NpgsqlParameter("@AccessLevel", (int)AccessLevel.SuperAdmin)
            ]);
        }
        else
        {
            // Without an owner id, this method creates no user_access row for the new
            // subscription.
            Database.ExecuteNonQuery(@"
INSERT INTO subscription (
    id,
    product_type,
    external_id,
    start_date,
    end_date,
    suspension_status,
    auto_renewal,
    subscription_license,
    subscription_data)
VALUES (
    @Id,
    @ProductType,
    @ExternalId,
    @StartDate,
    @EndDate,
    @SuspensionStatus,
    @AutoRenewal,
    @SubscriptionLicense,
    @SubscriptionData);",
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@ProductType", (int)subscription.ProductType),
                new NpgsqlParameter("@ExternalId", subscription.ExternalId),
                new NpgsqlParameter("@StartDate", subscription.StartDate),
                new NpgsqlParameter("@EndDate", subscription.EndDate ?? (object)DBNull.Value),
                new NpgsqlParameter("@SuspensionStatus", subscription.SuspensionStatus),
                new NpgsqlParameter("@AutoRenewal", subscription.AutoRenewal),
                new NpgsqlParameter("@SubscriptionLicense", subscriptionLicense),
                new NpgsqlParameter("@SubscriptionData", subscriptionData)
            ]);
        }

        return id;
    }

    /// <summary>
    /// Soft delete. It returns true only when a live row was stamped, so an unknown id, or a second
    /// call for the same id, gives false. Related user_access rows are left as they are.
    /// </summary>
    public bool Delete(Guid id)
    {
        return Database.ExecuteNonQuery(@"
UPDATE subscription
SET deleted_at = NOW()
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id)
            ]) > 0;
    }

    /// <summary>
    /// SELECT * maps every column onto Subscription. A missing or soft-deleted id matches no row,
    /// and the nullable return type allows for that.
    /// </summary>
    public Subscription? Get(Guid id)
    {
        return Database.ExecuteDataRow<Subscription>(@"
SELECT *
FROM subscription
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id)
            ]);
    }

    /// <summary>
    /// Returns false when the id is unknown or soft-deleted, because the WHERE clause then matches
    /// nothing.
    /// </summary>
    public bool PatchExternalId(Guid id, string? externalId)
    {
        return Database.ExecuteNonQuery(@"
UPDATE subscription
SET external_id = @ExternalId
WHERE id = @Id AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@ExternalId", externalId)
            ]) > 0;
    }

    /// <summary>
    /// Returns all live subscriptions. There is no ORDER BY, so the order is whatever PostgreSQL
    /// returns. The null argument means the query has no parameters.
    /// </summary>
    public List<Subscription> List()
    {
        return Database.ExecuteDataTable<Subscription>(@"
SELECT *
FROM subscription
WHERE deleted_at IS NULL;", null);
    }
}
