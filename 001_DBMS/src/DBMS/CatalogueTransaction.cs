/*
 * Wraps an Npgsql transaction so that disposing it rolls back unless Commit succeeded, then
 * disposes the transaction and releases the database's transaction lease.
 */
using Catalogue.Data;
using Npgsql;

namespace DBMS;

public sealed class CatalogueTransaction : IDisposable
{
    private readonly PostgreSQL _database;
    private readonly NpgsqlTransaction _transaction;
    private bool _committed;

    internal CatalogueTransaction(PostgreSQL database, NpgsqlTransaction transaction)
    {
        _database = database;
        _transaction = transaction;
    }

    public void Commit()
    {
        _transaction.Commit();
        // Set only after Commit returns, so a commit that throws is still rolled back in Dispose.
        _committed = true;
    }

    public void Dispose()
    {
        try
        {
            if (!_committed)
                _transaction.Rollback();
        }
        finally
        {
            _transaction.Dispose();
            _database.ReleaseTransactionLease();
        }
    }
}
