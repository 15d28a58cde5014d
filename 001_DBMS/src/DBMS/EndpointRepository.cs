/*
 * Records machine endpoints against subscriptions in the endpoint table. Deletion sets deleted_at,
 * so rows are kept. AddClient is the registration path: it looks up the active endpoint for a
 * machine id and either updates that row or inserts a new one. Add sends older callers through
 * AddClient with the "legacy" role. Every read and count skips soft-deleted rows, and the counts
 * consider only the "client" role. Both listing methods share one private query that adds a role
 * filter when a role is given.
 */
using Catalogue.Data;
using Models;
using Npgsql;

namespace DBMS;

public sealed class EndpointRepository : CatalogueRepository
{
    internal const int EndpointSchemaVersion = 2;

    public EndpointRepository(PostgreSQL database) : base(database) { }

    internal static void EnsureSchema(PostgreSQL database)
    {
    }

    public Guid Add(Guid idSubscription, string machineId, string signature)
    {
        // Legacy registrations carry no hub binding and use fingerprint algorithm "v1".
        return AddClient(idSubscription, machineId, signature, null, "legacy", "v1");
    }

    public Guid AddClient(
        Guid idSubscription,
        string machineId,
        string signature,
        Guid? idHubBinding,
        string endpointRole = "client",
        string fingerprintAlgorithm = "v1")
    {
        // The lookup uses the machine id alone, across all subscriptions, so a machine already
        // registered anywhere is found here.
        var existing = FindActiveByMachineId(machineId);
        if (existing is not null)
        {
            // A client may not move a machine to another subscription. The exception is thrown
            // before any update, so the row is unchanged.
            if (existing.IdSubscription != idSubscription && endpointRole == "client")
                throw new InvalidOperationException("Machine is already registered on another subscription.");

            // A legacy call instead moves the row to the new subscription, before the general
            // update below runs.
            if (existing.IdSubscription != idSubscription && endpointRole == "legacy")
            {
                Database.ExecuteNonQuery(
                    @"UPDATE endpoint SET
    id_subscription = @IdSubscription,
    signature = @Signature,
    updated_at = NOW()
WHERE id = @Id AND deleted_at IS NULL;",
                    new()
                    {
                        new NpgsqlParameter("@Id", existing.Id),
                        new NpgsqlParameter("@IdSubscription", idSubscription),
                        new NpgsqlParameter("@Signature", signature)
                    });
            }

            // This update does not set id_subscription, so a role other than client or legacy
            // leaves the endpoint on its old subscription. COALESCE keeps the stored hub binding
            // or algorithm when null is passed; the role is always overwritten. Example:
            // AddClient(s, m, sig, null) on an existing row keeps its id_hub_binding and returns
            // the existing id.
            Database.ExecuteNonQuery(
                @"UPDATE endpoint SET
    signature = @Signature,
    id_hub_binding = COALESCE(@IdHubBinding, id_hub_binding),
    endpoint_role = @EndpointRole,
    fingerprint_algorithm = COALESCE(@FingerprintAlgorithm, fingerprint_algorithm),
    updated_at = NOW()
WHERE id = @Id AND deleted_at IS NULL;",
                new()
                {
                    new NpgsqlParameter("@Id", existing.Id),
                    new NpgsqlParameter("@IdSubscription", idSubscription),
                    new NpgsqlParameter("@Signature", signature),
                    new NpgsqlParameter("@IdHubBinding", (object?)idHubBinding ?? DBNull.Value),
                    new NpgsqlParameter("@EndpointRole", endpointRole),
                    new NpgsqlParameter("@FingerprintAlgorithm", (object?)fingerprintAlgorithm ?? DBNull.Value)
                });

            return existing.Id;
        }

        // No active row exists for this machine, so a new one is inserted. A null hub binding or
        // algorithm is stored as NULL.
        var id = Guid.NewGuid();
        Database.ExecuteNonQuery(
            @"INSERT INTO endpoint (
    id,
    id_subscription,
    machine_id,
    signature,
    endpoint_role,
    id_hub_binding,
    fingerprint_algorithm,
    created_at)
VALUES (
    @Id,
    @IdSubscription,
    @MachineId,
    @Signature,
    @EndpointRole,
    @IdHubBinding,
    @FingerprintAlgorithm,
    NOW());",
            new()
            {
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@IdSubscription", idSubscription),
                new NpgsqlParameter("@MachineId", machineId),
                new NpgsqlParameter("@Signature", signature),
                new NpgsqlParameter("@EndpointRole", endpointRole),
                new NpgsqlParameter("@IdHubBinding", (object?)idHubBinding ?? DBNull.Value),
                new NpgsqlParameter("@FingerprintAlgorithm", (object?)fingerprintAlgorithm ?? DBNull.Value)
            });

        return id;
    }

    public Endpoint? FindActiveByMachineId(string machineId)
    {
        return Database.ExecuteDataRow<Endpoint>(
            @"SELECT id,
       id_subscription,
       id_hub_binding,
       endpoint_role,
       fingerprint_algorithm,
       machine_id,
       signature,
       created_at
FROM endpoint
WHERE machine_id = @MachineId AND deleted_at IS NULL;",
            new()
            {
                new NpgsqlParameter("@MachineId", machineId)
            });
    }

    public int CountActiveClientsBySubscription(Guid idSubscription)
    {
        var count = Database.ExecuteScalarLong(
            @"SELECT COUNT(*)
FROM endpoint
WHERE id_subscription = @IdSubscription
  AND endpoint_role = 'client'
  AND deleted_at IS NULL;",
            new()
            {
                new NpgsqlParameter("@IdSubscription", idSubscription)
            });
        // A null count is read as 0, and the long result is narrowed to int.
        return (int)(count ?? 0);
    }

    public int CountActiveClientsByHubBinding(Guid idHubBinding)
    {
        var count = Database.ExecuteScalarLong(
            @"SELECT COUNT(*)
FROM endpoint
WHERE id_hub_binding = @IdHubBinding
  AND endpoint_role = 'client'
  AND deleted_at IS NULL;",
            new()
            {
                new NpgsqlParameter("@IdHubBinding", idHubBinding)
            });
        return (int)(count ?? 0);
    }

    /// <summary>Soft-deletes all active client endpoints for a Hub binding.</summary>
    public int SoftDeleteClientsByHubBinding(Guid idHubBinding)
    {
        // Returns the number of rows marked. Endpoints with other roles on the same binding are
        // left in place.
        return Database.ExecuteNonQuery(
            @"UPDATE endpoint
SET deleted_at = NOW(),
    updated_at = NOW()
WHERE id_hub_binding = @IdHubBinding
  AND endpoint_role = 'client'
  AND deleted_at IS NULL;",
            new()
            {
                new NpgsqlParameter("@IdHubBinding", idHubBinding)
            });
    }

    public bool Delete(Guid id)
    {
        // True only when an active row was marked, so deleting the same id twice gives false the
        // second time.
        return Database.ExecuteNonQuery(
            @"UPDATE endpoint
SET deleted_at = NOW(),
    updated_at = NOW()
WHERE id = @Id AND deleted_at IS NULL;",
            new()
            {
                new NpgsqlParameter("@Id", id)
            }) > 0;
    }

    public Endpoint? Get(Guid id)
    {
        return Database.ExecuteDataRow<Endpoint>(
            @"SELECT id,
       id_subscription,
       id_hub_binding,
       endpoint_role,
       fingerprint_algorithm,
       machine_id,
       signature,
       created_at
FROM endpoint
WHERE id = @Id AND deleted_at IS NULL;",
            new()
            {
                new NpgsqlParameter("@Id", id)
            });
    }

    public EndpointAuthenticationData? GetAuthenticationData(Guid id)
    {
        // Returns only the identity, subscription, signature and role fields, without the hub
        // binding, algorithm or created_at.
        return Database.ExecuteDataRow<EndpointAuthenticationData>(
            @"SELECT id,
       id_subscription,
       machine_id,
       signature,
       endpoint_role
FROM endpoint
WHERE id = @Id AND deleted_at IS NULL;",
            new()
            {
                new NpgsqlParameter("@Id", id)
            });
    }

    public List<Endpoint> ListBySubscription(Guid idSubscription)
    {
        return ListBySubscription(idSubscription, null);
    }

    public List<Endpoint> ListClientsBySubscription(Guid idSubscription)
    {
        return ListBySubscription(idSubscription, "client");
    }

    private List<Endpoint> ListBySubscription(Guid idSubscription, string? endpointRole)
    {
        // Only this fixed fragment is joined into the SQL; the role value itself is passed as a
        // parameter. A null role leaves the fragment empty, so endpoints of every role are listed.
        // The parameter list below must match, which is why it adds @EndpointRole only when the
        // filter is present.
        var roleFilter = endpointRole is null ? string.Empty : " AND endpoint_role = @EndpointRole";
        return Database.ExecuteDataTable<Endpoint>(
            $@"SELECT id,
       id_subscription,
       id_hub_binding,
       endpoint_role,
       fingerprint_algorithm,
       machine_id,
       signature,
       created_at
FROM endpoint
WHERE id_subscription = @IdSubscription
  AND deleted_at IS NULL
  {roleFilter}
ORDER BY created_at DESC;",
            endpointRole is null
                ? new()
                {
                    new NpgsqlParameter("@IdSubscription", idSubscription)
                }
                : new()
                {
                    new NpgsqlParameter("@IdSubscription", idSubscription),
                    new NpgsqlParameter("@EndpointRole", endpointRole)
                });
    }
}
