/*
 * Appends licensing audit records and reads them back per subscription. Log writes one new row per
 * call, with a fresh id and the database time. ListBySubscription returns the most recent rows for
 * a subscription.
 */
using System;
using System.Collections.Generic;
using Models;

namespace DBMS;

public sealed class LicensingAuditRepository : CatalogueRepository
{
    public LicensingAuditRepository(PostgreSQL database)
        : base(database)
    {
    }

    /// <summary>
    /// Every call inserts a separate row, so logging the same event twice gives two entries. Each
    /// optional argument left null is sent as DBNull and stored as SQL NULL, and detailJson is
    /// stored as given.
    /// </summary>
    public void Log(
        string operation,
        Guid? idSubscription = null,
        Guid? idHubBinding = null,
        Guid? idEndpoint = null,
        Guid? idUser = null,
        string? correlationId = null,
        string? detailJson = null,
        string? clientIpAddress = null)
    {
        // created_at uses NOW() rather than a client-side time, so the ordering in
        // ListBySubscription follows the database clock.
        _ = this.Database.ExecuteNonQuery(
            """
            INSERT INTO licensing_audit (
                id,
                operation,
                id_subscription,
                id_hub_binding,
                id_endpoint,
                id_user,
                correlation_id,
                client_ip_address,
                detail_json,
                created_at)
            VALUES (
                @Id,
                @Operation,
                @IdSubscription,
                @IdHubBinding,
                @IdEndpoint,
                @IdUser,
                @CorrelationId,
                @ClientIpAddress,
                @DetailJson,
                NOW());
            """,
            new List<Npgsql.NpgsqlParameter>
            {
                new("@Id", Guid.NewGuid()),
                new("@Operation", operation),
                new("@IdSubscription", (object?)idSubscription ?? DBNull.Value),
                new("@IdHubBinding", (object?)idHubBinding ?? DBNull.Value),
                new("@IdEndpoint", (object?)idEndpoint ?? DBNull.Value),
                new("@IdUser", (object?)idUser ?? DBNull.Value),
                new("@CorrelationId", (object?)correlationId ?? DBNull.Value),
                new("@ClientIpAddress", (object?)clientIpAddress ?? DBNull.Value),
                new("@DetailJson", (object?)detailJson ?? DBNull.Value)
            });
    }

    /// <summary>
    /// Returns rows newest first, capped at limit, which defaults to 50. Entries logged without
    /// idSubscription never match, because SQL equality with NULL is not true.
    /// </summary>
    public List<LicensingAuditEntry> ListBySubscription(Guid idSubscription, int limit = 50)
    {
        return this.Database.ExecuteDataTable<LicensingAuditEntry>(
            """
            SELECT id,
                   operation,
                   id_subscription,
                   id_hub_binding,
                   id_endpoint,
                   id_user,
                   correlation_id,
                   client_ip_address,
                   detail_json,
                   created_at
            FROM licensing_audit
            WHERE id_subscription = @IdSubscription
            ORDER BY created_at DESC
            LIMIT @Limit;
            """,
            new List<Npgsql.NpgsqlParameter>
            {
                new("@IdSubscription", idSubscription),
                new("@Limit", limit)
            });
    }
}
