/*
 * Holds the licensing schema version and a schema setup entry point.
 */
using Npgsql;

namespace DBMS;

internal static class LicensingSchemaRepository
{
    internal const int LicensingSchemaVersion = 2;

    internal static void EnsureSchema(PostgreSQL database)
    {
    }
}
