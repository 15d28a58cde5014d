/*
 * Stores and looks up client attach grants in the client_attach_grant table, by id, by
 * subscription, by hub binding or by a stored hash. A grant is active while revoked_at is null and
 * expires_at is later than the database's NOW(). The Find methods apply both tests; Get and
 * ListBySubscription return grants in any state. Use counting is done by a guarded UPDATE whose
 * boolean result tells the caller whether a row changed.
 */
using Catalogue.Data;
using Models;
using Npgsql;

namespace DBMS;

public sealed class ClientAttachGrantRepository : CatalogueRepository
{
    public ClientAttachGrantRepository(PostgreSQL database) : base(database) { }

    public Guid Add(
        Guid idHubBinding,
        Guid idSubscription,
        string grantScope,
        string grantHash,
        DateTime expiresAt,
        int? maxUses,
        Guid? createdByUserId,
        string? label = null,
        string grantFormat = "opaque")
    {
        // The id is made here and returned, so the caller gets it without reading the row back.
        var id = Guid.NewGuid();
        // use_count starts at 0 and created_at uses the database clock. A null label, maxUses or
        // createdByUserId is stored as NULL; a NULL max_uses means no limit in
        // TryIncrementUseCount.
        Database.ExecuteNonQuery(
            @"INSERT INTO client_attach_grant (
    id,
    id_hub_binding,
    id_subscription,
    grant_scope,
    grant_format,
    grant_hash,
    label,
    max_uses,
    use_count,
    expires_at,
    created_at,
    created_by_user_id)
VALUES (
    @Id,
    @IdHubBinding,
    @IdSubscription,
    @GrantScope,
    @GrantFormat,
    @GrantHash,
    @Label,
    @MaxUses,
    0,
    @ExpiresAt,
    NOW(),
    @CreatedByUserId);",
            new()
            {
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@IdHubBinding", idHubBinding),
                new NpgsqlParameter("@IdSubscription", idSubscription),
                new NpgsqlParameter("@GrantScope", grantScope),
                new NpgsqlParameter("@GrantFormat", grantFormat),
                new NpgsqlParameter("@GrantHash", grantHash),
                new NpgsqlParameter("@Label", (object?)label ?? DBNull.Value),
                new NpgsqlParameter("@MaxUses", (object?)maxUses ?? DBNull.Value),
                new NpgsqlParameter("@ExpiresAt", expiresAt),
                new NpgsqlParameter("@CreatedByUserId", (object?)createdByUserId ?? DBNull.Value)
            });

        return id;
    }

    public ClientAttachGrant? Get(Guid id)
    {
        return Database.ExecuteDataRow<ClientAttachGrant>(
            @"SELECT id,
       id_hub_binding,
       id_subscription,
       grant_scope,
       grant_format,
       grant_hash,
       label,
       max_uses,
       use_count,
       expires_at,
       revoked_at,
       created_at,
       created_by_user_id
FROM client_attach_grant
WHERE id = @Id;",
            new()
            {
                new NpgsqlParameter("@Id", id)
            });
    }

    public ClientAttachGrant? FindActiveByHash(string grantHash)
    {
        // Expiry is judged by the database server's clock, not the caller's.
        return Database.ExecuteDataRow<ClientAttachGrant>(
            @"SELECT id,
       id_hub_binding,
       id_subscription,
       grant_scope,
       grant_format,
       grant_hash,
       label,
       max_uses,
       use_count,
       expires_at,
       revoked_at,
       created_at,
       created_by_user_id
FROM client_attach_grant
WHERE grant_hash = @GrantHash
  AND revoked_at IS NULL
  AND expires_at > NOW();",
            new()
            {
                new NpgsqlParameter("@GrantHash", grantHash)
            });
    }

    public ClientAttachGrant? FindActiveSubscriptionGrantByHubBinding(Guid idHubBinding)
    {
        // Only grants whose scope is 'subscription' match; grants with other scopes on the same
        // binding are not returned.
        return Database.ExecuteDataRow<ClientAttachGrant>(
            @"SELECT id,
       id_hub_binding,
       id_subscription,
       grant_scope,
       grant_format,
       grant_hash,
       label,
       max_uses,
       use_count,
       expires_at,
       revoked_at,
       created_at,
       created_by_user_id
FROM client_attach_grant
WHERE id_hub_binding = @IdHubBinding
  AND grant_scope = 'subscription'
  AND revoked_at IS NULL
  AND expires_at > NOW();",
            new()
            {
                new NpgsqlParameter("@IdHubBinding", idHubBinding)
            });
    }

    public bool Revoke(Guid id)
    {
        // True only when a row changed. An unknown or already revoked id gives false, so a second
        // revoke returns false.
        return Database.ExecuteNonQuery(
            @"UPDATE client_attach_grant
SET revoked_at = NOW()
WHERE id = @Id AND revoked_at IS NULL;",
            new()
            {
                new NpgsqlParameter("@Id", id)
            }) > 0;
    }

    public bool RevokeActiveSubscriptionGrantByHubBinding(Guid idHubBinding)
    {
        // Revokes every active subscription-scope grant on the binding, expired ones too, since
        // expires_at is not tested. Returns true if at least one row changed.
        return Database.ExecuteNonQuery(
            @"UPDATE client_attach_grant
SET revoked_at = NOW()
WHERE id_hub_binding = @IdHubBinding
  AND grant_scope = 'subscription'
  AND revoked_at IS NULL;",
            new()
            {
                new NpgsqlParameter("@IdHubBinding", idHubBinding)
            }) > 0;
    }

    public bool IncrementUseCount(Guid id)
    {
        // Checks only revocation. Expiry and max_uses are not tested, so use_count can pass
        // max_uses here.
        return Database.ExecuteNonQuery(
            @"UPDATE client_attach_grant
SET use_count = use_count + 1
WHERE id = @Id AND revoked_at IS NULL;",
            new()
            {
                new NpgsqlParameter("@Id", id)
            }) > 0;
    }

    public bool TryIncrementUseCount(Guid id)
    {
        // The checks and the increment are one UPDATE, not a read followed by a write. Example:
        // with max_uses 3 and use_count 2, the row goes to 3 and true is returned; the next call
        // matches no row and returns false.
        return Database.ExecuteNonQuery(
            @"UPDATE client_attach_grant
SET use_count = use_count + 1
WHERE id = @Id
  AND revoked_at IS NULL
  AND expires_at > NOW()
  AND (max_uses IS NULL OR use_count < max_uses);",
            new()
            {
                new NpgsqlParameter("@Id", id)
            }) > 0;
    }

    public List<ClientAttachGrant> ListBySubscription(Guid idSubscription)
    {
        // Newest first, and revoked and expired grants are included.
        return Database.ExecuteDataTable<ClientAttachGrant>(
            @"SELECT id,
       id_hub_binding,
       id_subscription,
       grant_scope,
       grant_format,
       grant_hash,
       label,
       max_uses,
       use_count,
       expires_at,
       revoked_at,
       created_at,
       created_by_user_id
FROM client_attach_grant
WHERE id_subscription = @IdSubscription
ORDER BY created_at DESC;",
            new()
            {
                new NpgsqlParameter("@IdSubscription", idSubscription)
            });
    }
}
