/*
 * Stores and maintains hub bindings in the hub_binding table, each row tying a hub instance to a
 * subscription and a user with a credential hash. A row counts as active while released_at is
 * NULL. Every update, active lookup, count and credential check here filters on that, so once
 * Release stamps released_at the row stops changing and stops counting. Bindings are created
 * either unconditionally with Add or through TryAddUnderHubQuota, which checks duplicates and the
 * licence count in the same statement as the insert. Timestamps come from the database's NOW().
 */
using System;
using System.Collections.Generic;
using Models;
using Utils;

namespace DBMS;

public sealed class HubBindingRepository : CatalogueRepository
{
    public HubBindingRepository(PostgreSQL database)
        : base(database)
    {
    }

    /// <summary>
    /// Inserts a new active binding without any duplicate or quota check and returns the id it
    /// generated. bound_at and created_at both come from the statement's NOW(). A null
    /// boundIpAddress or hubInstallId is sent as DBNull, so those columns hold SQL NULL.
    /// </summary>
    public Guid Add(
        Guid idSubscription,
        string hubInstanceId,
        Guid idUser,
        string hubCredentialHash,
        string fingerprintAlgorithm = "v1",
        string? boundIpAddress = null,
        string? hubInstallId = null)
    {
        Guid id = Guid.NewGuid();
        _ = this.Database.ExecuteNonQuery(
            """
            INSERT INTO hub_binding (
                id,
                id_subscription,
                hub_instance_id,
                hub_install_id,
                id_user,
                bound_at,
                bound_ip_address,
                hub_credential_hash,
                fingerprint_algorithm,
                created_at)
            VALUES (
                @Id,
                @IdSubscription,
                @HubInstanceId,
                @HubInstallId,
                @IdUser,
                NOW(),
                @BoundIpAddress,
                @HubCredentialHash,
                @FingerprintAlgorithm,
                NOW());
            """,
            new List<Npgsql.NpgsqlParameter>
            {
                new("@Id", id),
                new("@IdSubscription", idSubscription),
                new("@HubInstanceId", hubInstanceId),
                new("@HubInstallId", (object?)hubInstallId ?? DBNull.Value),
                new("@IdUser", idUser),
                new("@BoundIpAddress", (object?)boundIpAddress ?? DBNull.Value),
                new("@HubCredentialHash", hubCredentialHash),
                new("@FingerprintAlgorithm", fingerprintAlgorithm)
            });

        return id;
    }

    /// <summary>
    /// Inserts the binding only when this hub instance has no active binding on the subscription
    /// and the subscription has fewer active bindings than hubLicenses. Otherwise the INSERT ...
    /// SELECT yields zero rows, nothing is written and the result is false. Unlike Add, the caller
    /// supplies the id. Example: with hubLicenses 3 and three active bindings, COUNT(*) is 3, the
    /// test 3 &lt; 3 fails and the call returns false; after one Release the count is 2 and the
    /// same call inserts.
    /// </summary>
    public bool TryAddUnderHubQuota(
        Guid id,
        Guid idSubscription,
        string hubInstanceId,
        Guid idUser,
        string hubCredentialHash,
        int hubLicenses,
        string fingerprintAlgorithm = "v1",
        string? boundIpAddress = null,
        string? hubInstallId = null)
    {
        // @HubInstanceId and @IdSubscription appear both among the selected values and in the two
        // subqueries, so a single parameter each serves every use.
        int rows = this.Database.ExecuteNonQuery(
            """
            INSERT INTO hub_binding (
                id,
                id_subscription,
                hub_instance_id,
                hub_install_id,
                id_user,
                bound_at,
                bound_ip_address,
                hub_credential_hash,
                fingerprint_algorithm,
                created_at)
            SELECT
                @Id,
                @IdSubscription,
                @HubInstanceId,
                @HubInstallId,
                @IdUser,
                NOW(),
                @BoundIpAddress,
                @HubCredentialHash,
                @FingerprintAlgorithm,
                NOW()
            WHERE NOT EXISTS (
                SELECT 1
                FROM hub_binding
                WHERE hub_instance_id = @HubInstanceId
                  AND id_subscription = @IdSubscription
                  AND released_at IS NULL)
              AND (SELECT COUNT(*)
                   FROM hub_binding
                   WHERE id_subscription = @IdSubscription
                     AND released_at IS NULL) < @HubLicenses;
            """,
            new List<Npgsql.NpgsqlParameter>
            {
                new("@Id", id),
                new("@IdSubscription", idSubscription),
                new("@HubInstanceId", hubInstanceId),
                new("@IdUser", idUser),
                new("@HubCredentialHash", hubCredentialHash),
                new("@FingerprintAlgorithm", fingerprintAlgorithm),
                new("@HubLicenses", hubLicenses),
                new("@BoundIpAddress", (object?)boundIpAddress ?? DBNull.Value),
                new("@HubInstallId", (object?)hubInstallId ?? DBNull.Value)
            });

        // rows is 1 when the insert happened and 0 when either condition blocked it.
        return rows > 0;
    }

    /// <summary>
    /// Sets the install id only on an active binding; false means the id does not exist or the
    /// binding was already released.
    /// </summary>
    public bool UpdateHubInstallId(Guid id, string hubInstallId)
    {
        int rows = this.Database.ExecuteNonQuery(
            """
            UPDATE hub_binding
            SET hub_install_id = @HubInstallId
            WHERE id = @Id AND released_at IS NULL;
            """,
            new List<Npgsql.NpgsqlParameter>
            {
                new("@Id", id),
                new("@HubInstallId", hubInstallId)
            });

        return rows > 0;
    }

    /// <summary>
    /// Works like UpdateHubInstallId, but null is allowed here and clears the column through
    /// DBNull.
    /// </summary>
    public bool UpdateBoundIpAddress(Guid id, string? boundIpAddress)
    {
        int rows = this.Database.ExecuteNonQuery(
            """
            UPDATE hub_binding
            SET bound_ip_address = @BoundIpAddress
            WHERE id = @Id AND released_at IS NULL;
            """,
            new List<Npgsql.NpgsqlParameter>
            {
                new("@Id", id),
                new("@BoundIpAddress", (object?)boundIpAddress ?? DBNull.Value)
            });

        return rows > 0;
    }

    /// <summary>
    /// Looks up the unreleased binding for this instance and subscription pair, the same condition
    /// TryAddUnderHubQuota uses to refuse a second binding.
    /// </summary>
    public HubBinding? FindActiveByInstanceAndSubscription(string hubInstanceId, Guid idSubscription)
    {
        return this.Database.ExecuteDataRow<HubBinding>(
            """
            SELECT id,
                   id_subscription,
                   hub_instance_id,
                   hub_install_id,
                   id_user,
                   bound_at,
                   bound_ip_address,
                   released_at,
                   released_by_user_id,
                   hub_credential_hash,
                   fingerprint_algorithm,
                   created_at
            FROM hub_binding
            WHERE hub_instance_id = @HubInstanceId
              AND id_subscription = @IdSubscription
              AND released_at IS NULL;
            """,
            new List<Npgsql.NpgsqlParameter>
            {
                new("@HubInstanceId", hubInstanceId),
                new("@IdSubscription", idSubscription)
            });
    }

    /// <summary>
    /// Matches the id only while it is unreleased, so a released binding is not returned here,
    /// though ListBySubscription with activeOnly false still includes it.
    /// </summary>
    public HubBinding? GetActive(Guid id)
    {
        return this.Database.ExecuteDataRow<HubBinding>(
            """
            SELECT id,
                   id_subscription,
                   hub_instance_id,
                   hub_install_id,
                   id_user,
                   bound_at,
                   bound_ip_address,
                   released_at,
                   released_by_user_id,
                   hub_credential_hash,
                   fingerprint_algorithm,
                   created_at
            FROM hub_binding
            WHERE id = @Id AND released_at IS NULL;
            """,
            new List<Npgsql.NpgsqlParameter> { new("@Id", id) });
    }

    /// <summary>
    /// COUNT(*) comes back as a long and is narrowed to int, and a null scalar is treated as 0.
    /// </summary>
    public int CountActiveBySubscription(Guid idSubscription)
    {
        long? count = this.Database.ExecuteScalarLong(
            """
            SELECT COUNT(*)
            FROM hub_binding
            WHERE id_subscription = @IdSubscription AND released_at IS NULL;
            """,
            new List<Npgsql.NpgsqlParameter> { new("@IdSubscription", idSubscription) });

        return (int)(count ?? 0);
    }

    /// <summary>
    /// Both queries select the same columns and order newest bound first; activeOnly only adds the
    /// released_at IS NULL filter.
    /// </summary>
    public List<HubBinding> ListBySubscription(Guid idSubscription, bool activeOnly)
    {
        string sql = activeOnly
            ? """
              SELECT id,
                     id_subscription,
                     hub_instance_id,
                     hub_install_id,
                     id_user,
                     bound_at,
                     bound_ip_address,
                     released_at,
                     released_by_user_id,
                     hub_credential_hash,
                     fingerprint_algorithm,
                     created_at
              FROM hub_binding
              WHERE id_subscription = @IdSubscription AND released_at IS NULL
              ORDER BY bound_at DESC;
              """
            : """
              SELECT id,
                     id_subscription,
                     hub_instance_id,
                     hub_install_id,
                     id_user,
                     bound_at,
                     bound_ip_address,
                     released_at,
                     released_by_user_id,
                     hub_credential_hash,
                     fingerprint_algorithm,
                     created_at
              FROM hub_binding
              WHERE id_subscription = @IdSubscription
              ORDER BY bound_at DESC;
              """;

        return this.Database.ExecuteDataTable<HubBinding>(
            sql,
            new List<Npgsql.NpgsqlParameter> { new("@IdSubscription", idSubscription) });
    }

    /// <summary>
    /// Marks an active binding released at the database's current time and records who released it,
    /// or NULL. A second call on the same id matches no row and returns false, so the first release
    /// time is kept.
    /// </summary>
    public bool Release(Guid id, Guid? releasedByUserId)
    {
        int rows = this.Database.ExecuteNonQuery(
            """
            UPDATE hub_binding
            SET released_at = NOW(),
                released_by_user_id = @ReleasedByUserId
            WHERE id = @Id AND released_at IS NULL;
            """,
            new List<Npgsql.NpgsqlParameter>
            {
                new("@Id", id),
                new("@ReleasedByUserId", releasedByUserId ?? (object)DBNull.Value)
            });

        return rows > 0;
    }

    /// <summary>
    /// Compares the supplied value with the stored hash by plain SQL equality, so the caller must
    /// pass it in the same form it was stored. A released binding or an unknown id gives a count of
    /// 0 and returns false.
    /// </summary>
    public bool VerifyHubCredential(Guid id, string hubCredentialHash)
    {
        long? matched = this.Database.ExecuteScalarLong(
            """
            SELECT COUNT(*)
            FROM hub_binding
            WHERE id = @Id
              AND hub_credential_hash = @Hash
              AND released_at IS NULL;
            """,
            new List<Npgsql.NpgsqlParameter>
            {
                new("@Id", id),
                new("@Hash", hubCredentialHash)
            });

        return matched.GetValueOrDefault() > 0L;
    }

    /// <summary>
    /// Replaces the stored hash on an active binding only. Afterwards VerifyHubCredential accepts
    /// the new value and no longer the old one.
    /// </summary>
    public bool UpdateHubCredentialHash(Guid id, string hubCredentialHash)
    {
        int rows = this.Database.ExecuteNonQuery(
            """
            UPDATE hub_binding
            SET hub_credential_hash = @Hash
            WHERE id = @Id AND released_at IS NULL;
            """,
            new List<Npgsql.NpgsqlParameter>
            {
                new("@Id", id),
                new("@Hash", hubCredentialHash)
            });

        return rows > 0;
    }
}
