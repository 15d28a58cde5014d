/*
 * Counts licensing attach attempts per rate key and time bucket in one upsert, returning the
 * running total so the caller can compare it with a limit.
 */
using System.Collections.Generic;
using Npgsql;

namespace DBMS;

public sealed class LicensingAttachRateLimitRepository : CatalogueRepository
{
    public const int DefaultMaxAttemptsPerWindow = 30;
    public const int WindowSeconds = 60;

    public LicensingAttachRateLimitRepository(PostgreSQL database)
        : base(database)
    {
    }

    /// <summary>
    /// The first attempt for a key and bucket inserts a count of 1, and each later one increments
    /// it through ON CONFLICT. For example, the third call with the same pair returns 3.
    /// </summary>
    public int RecordAttemptAndGetCount(string rateKey, long windowBucket)
    {
        long? attempts = this.Database.ExecuteScalarLong(
            """
            INSERT INTO licensing_attach_rate_limit (rate_key, window_bucket, attempt_count)
            VALUES (@RateKey, @WindowBucket, 1)
            ON CONFLICT (rate_key, window_bucket)
            DO UPDATE SET attempt_count = licensing_attach_rate_limit.attempt_count + 1
            RETURNING attempt_count;
            """,
            new List<NpgsqlParameter>
            {
                new("@RateKey", rateKey),
                new("@WindowBucket", windowBucket)
            });

        return (int)(attempts ?? 1L);
    }
}
