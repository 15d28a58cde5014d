/*
 * Base for repositories that run their SQL through one shared PostgreSQL object.
 */
using Catalogue.Data;

namespace DBMS;

public abstract class CatalogueRepository
{
    protected PostgreSQL Database { get; }

    protected CatalogueRepository(PostgreSQL database)
    {
        Database = database;
    }
}
