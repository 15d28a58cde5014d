/*
 * Stores license policies for product types in product_hub_license_policy, reading only rows whose
 * deleted_at is null. Lookups go by product type, with the enum stored as its integer value. Save
 * reads first, then inserts a new row or updates the existing one, and reloads the row to return
 * what was stored. Every statement goes through the Database helpers, so these statements share a
 * transaction only when the caller has begun one on the same async flow.
 */
using Models;
using Npgsql;
using System;
using System.Collections.Generic;

namespace DBMS
{
    public sealed class ProductHubLicensePolicyRepository : CatalogueRepository
    {
        /// <summary>
        /// These snake_case names map onto model properties through the case-insensitive,
        /// snake-to-Pascal resolution in DataReaderToObject.
        /// </summary>
        private const string SelectColumns = """
            id,
            product_type,
            revalidation_mode,
            validation_ttl_minutes,
            refresh_skew_minutes,
            grace_period_minutes,
            reminder_interval_minutes,
            created_at,
            updated_at,
            deleted_at
            """;

        public ProductHubLicensePolicyRepository(PostgreSQL database)
            : base(database)
        {
        }

        /// <summary>
        /// Rows are ordered by the integer value of product_type.
        /// </summary>
        public IReadOnlyList<ProductHubLicensePolicy> List()
        {
            return Database.ExecuteDataTable<ProductHubLicensePolicy>(
                $$"""
                SELECT {{SelectColumns}}
                FROM product_hub_license_policy
                WHERE deleted_at IS NULL
                ORDER BY product_type;
                """,
                null);
        }

        /// <summary>
        /// If several active rows share a product type, ExecuteDataRow returns whichever the query
        /// yields first.
        /// </summary>
        public ProductHubLicensePolicy? FindByProductType(ProductTypeEnum productType)
        {
            return Database.ExecuteDataRow<ProductHubLicensePolicy>(
                $$"""
                SELECT {{SelectColumns}}
                FROM product_hub_license_policy
                WHERE product_type = @ProductType
                  AND deleted_at IS NULL;
                """,
                [
                    new NpgsqlParameter("@ProductType", (int)productType),
                ]);
        }

        /// <summary>
        /// The returned object is reloaded from the database, so its timestamps carry the
        /// millisecond truncation applied when they were written.
        /// </summary>
        public ProductHubLicensePolicy Save(ProductHubLicensePolicy policy)
        {
            var existing = FindByProductType(policy.ProductType);

            if (existing == null)
            {
                // A new id is generated here, and any Id on the incoming policy is ignored.
                // created_at and updated_at share one timestamp, and deleted_at is left unset.
                var id = Guid.NewGuid();
                var now = DateTime.UtcNow;
                Database.ExecuteNonQuery(
                    """
                    INSERT INTO product_hub_license_policy (
                        id,
                        product_type,
                        revalidation_mode,
                        validation_ttl_minutes,
                        refresh_skew_minutes,
                        grace_period_minutes,
                        reminder_interval_minutes,
                        created_at,
                        updated_at)
                    VALUES (
                        @Id,
                        @ProductType,
                        @RevalidationMode,
                        @ValidationTtlMinutes,
                        @RefreshSkewMinutes,
                        @GracePeriodMinutes,
                        @ReminderIntervalMinutes,
                        @CreatedAt,
                        @UpdatedAt);
                    """,
                    [
                        new NpgsqlParameter("@Id", id),
                        new NpgsqlParameter("@ProductType", (int)policy.ProductType),
                        new NpgsqlParameter("@RevalidationMode", (int)policy.RevalidationMode),
                        new NpgsqlParameter("@ValidationTtlMinutes", policy.ValidationTtlMinutes ?? (object)DBNull.Value),
                        new NpgsqlParameter("@RefreshSkewMinutes", policy.RefreshSkewMinutes ?? (object)DBNull.Value),
                        new NpgsqlParameter("@GracePeriodMinutes", policy.GracePeriodMinutes ?? (object)DBNull.Value),
                        new NpgsqlParameter("@ReminderIntervalMinutes", policy.ReminderIntervalMinutes ?? (object)DBNull.Value),
                        new NpgsqlParameter("@CreatedAt", now),
                        new NpgsqlParameter("@UpdatedAt", now),
                    ]);

                return FindByProductType(policy.ProductType)
                    ?? throw new InvalidOperationException("Failed to load product hub license policy after insert.");
            }

            // Matches the existing row by id. product_type and created_at are never changed, and
            // null minute settings are written as SQL NULL.
            Database.ExecuteNonQuery(
                """
                UPDATE product_hub_license_policy
                SET revalidation_mode = @RevalidationMode,
                    validation_ttl_minutes = @ValidationTtlMinutes,
                    refresh_skew_minutes = @RefreshSkewMinutes,
                    grace_period_minutes = @GracePeriodMinutes,
                    reminder_interval_minutes = @ReminderIntervalMinutes,
                    updated_at = @UpdatedAt
                WHERE id = @Id
                  AND deleted_at IS NULL;
                """,
                [
                    new NpgsqlParameter("@Id", existing.Id),
                    new NpgsqlParameter("@RevalidationMode", (int)policy.RevalidationMode),
                    new NpgsqlParameter("@ValidationTtlMinutes", policy.ValidationTtlMinutes ?? (object)DBNull.Value),
                    new NpgsqlParameter("@RefreshSkewMinutes", policy.RefreshSkewMinutes ?? (object)DBNull.Value),
                    new NpgsqlParameter("@GracePeriodMinutes", policy.GracePeriodMinutes ?? (object)DBNull.Value),
                    new NpgsqlParameter("@ReminderIntervalMinutes", policy.ReminderIntervalMinutes ?? (object)DBNull.Value),
                    new NpgsqlParameter("@UpdatedAt", DateTime.UtcNow),
                ]);

            // Throws if the active row is gone by the time it is reloaded.
            return FindByProductType(policy.ProductType)
                ?? throw new InvalidOperationException("Failed to load product hub license policy after update.");
        }
    }
}
