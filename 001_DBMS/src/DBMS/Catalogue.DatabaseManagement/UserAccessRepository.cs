/*
 * Manages the user_access link between users and subscriptions: one row per (id_user,
 * id_subscription) pair, holding an integer AccessLevel. Removal is soft via deleted_at, and every
 * read filters on it. Save can bring a removed pair back with a new level. The two list queries
 * also drop links whose user or subscription is itself soft-deleted.
 */
using Models;
using Npgsql;
using System;
using System.Collections.Generic;

namespace DBMS;

public sealed class UserAccessRepository : CatalogueRepository
{
    public UserAccessRepository(PostgreSQL database) : base(database)
    {
    }

    /// <summary>
    /// Throws InvalidOperationException instead of returning a default level when the pair has no
    /// live row. The stored value is read as a long and cast straight to the enum.
    /// </summary>
    public AccessLevel GetAccessLevel(Guid idUser, Guid idSubscription)
    {
        var accessLevel = Database.ExecuteScalarLong(@"
SELECT access_level
FROM user_access
WHERE id_user = @IdUser
  AND id_subscription = @IdSubscription
  AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@IdUser", idUser),
                new NpgsqlParameter("@IdSubscription", idSubscription)
            ]);

        if (accessLevel == null)
            throw new InvalidOperationException("Access level not found.");

        return (AccessLevel)accessLevel.Value;
    }

    /// <summary>
    /// Upsert: restores soft-deleted rows without duplicate keys.
    /// </summary>
    public void Save(Guid idUser, Guid idSubscription, AccessLevel accessLevel)
    {
        var affected = Database.ExecuteNonQuery(@"
INSERT INTO user_access (id_user, id_subscription, access_level, deleted_at)
VALUES (@IdUser, @IdSubscription, @AccessLevel, NULL)
ON CONFLICT (id_user, id_subscription) DO UPDATE SET
    access_level = EXCLUDED.access_level,
    deleted_at = NULL;",
            [
                new NpgsqlParameter("@IdUser", idUser),
                new NpgsqlParameter("@IdSubscription", idSubscription),
                new NpgsqlParameter("@AccessLevel", (int)accessLevel)
            ]);

        if (affected == 0)
            throw new InvalidOperationException("Access level not saved.");
    }

    /// <summary>
    /// Each row joins the link with the user's email and the subscription's human_id. The inner
    /// joins drop the link if either side is soft-deleted.
    /// </summary>
    public List<UserAccess> ListByUser(Guid idUser)
    {
        return Database.ExecuteDataTable<UserAccess>(@"
SELECT
    u.email,
    ua.id_user,
    ua.id_subscription,
    ua.access_level,
    s.human_id
FROM user_access ua
JOIN ""user"" u ON ua.id_user = u.id AND u.deleted_at IS NULL
JOIN subscription s ON ua.id_subscription = s.id AND s.deleted_at IS NULL
WHERE ua.id_user = @IdUser AND ua.deleted_at IS NULL;",
            [new NpgsqlParameter("@IdUser", idUser)]);
    }

    /// <summary>
    /// Same columns and filters as ListByUser, keyed on the subscription instead.
    /// </summary>
    public List<UserAccess> ListBySubscription(Guid idSubscription)
    {
        return Database.ExecuteDataTable<UserAccess>(@"
SELECT
    u.email,
    ua.id_user,
    ua.id_subscription,
    ua.access_level,
    s.human_id
FROM user_access ua
JOIN ""user"" u ON ua.id_user = u.id AND u.deleted_at IS NULL
JOIN subscription s ON ua.id_subscription = s.id AND s.deleted_at IS NULL
WHERE ua.id_subscription = @IdSubscription AND ua.deleted_at IS NULL;",
            [new NpgsqlParameter("@IdSubscription", idSubscription)]);
    }

    /// <summary>
    /// Soft-deletes one pair and returns false when it is absent or already removed. A later Save
    /// for the same pair revives this row rather than inserting a new one.
    /// </summary>
    public bool Delete(Guid idUser, Guid idSubscription)
    {
        return Database.ExecuteNonQuery(@"
UPDATE user_access
SET deleted_at = NOW()
WHERE id_user = @IdUser
  AND id_subscription = @IdSubscription
  AND deleted_at IS NULL;",
            [
                new NpgsqlParameter("@IdUser", idUser),
                new NpgsqlParameter("@IdSubscription", idSubscription)
            ]) > 0;
    }
}
