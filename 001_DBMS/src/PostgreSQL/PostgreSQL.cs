/*
 * Provides the PostgreSQL data-access base that the catalogue repositories call. Every Execute
 * helper goes through ExecuteOnConnection, which reuses the connection and transaction stored in
 * an async-local lease when one exists. Otherwise it opens a short-lived connection from the data
 * source. OpenConnection must run first: it applies migrations, creates the data source and runs
 * CreateSchema on one leased connection. Result rows are mapped onto objects by matching column
 * names to properties, with snake_case names converted to PascalCase.
 */
using System;
using Npgsql;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Reflection;
using System.Threading;
using Catalogue.Data;
using System.Text.Json.Nodes;
using Utils;

namespace DBMS
{
    public abstract class PostgreSQL
    {
        /// <summary>
        /// SQL predicate text that keeps only rows that have not been soft-deleted.
        /// </summary>
        internal const string ActiveRowFilter = "deleted_at IS NULL";
        /// <summary>
        /// Holds the connection, and optionally the transaction, for the current async flow, so
        /// concurrent flows never share a leased connection and each Execute call made inside a
        /// transaction joins it.
        /// </summary>
        private static readonly AsyncLocal<ConnectionLease?> ActiveLease = new();

        private NpgsqlDataSource? _dataSource;

        /// <summary>
        /// Sets the Npgsql legacy timestamp switch in the static constructor. This is process-wide
        /// and must happen before any Npgsql type is used, so it runs before the first instance
        /// exists.
        /// </summary>
        static PostgreSQL()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        public bool IsOpen => _dataSource is not null;

        public abstract void CreateSchema();

        /// <summary>
        /// Refuses while a lease is active on this flow. Dropping the data source makes the next
        /// OpenConnection rerun migrations and CreateSchema.
        /// </summary>
        internal void ResetConnectionForTests()
        {
            if (ActiveLease.Value is not null)
            {
                throw new InvalidOperationException("Cannot reset the catalogue connection while a transaction is active.");
            }

            _dataSource?.Dispose();
            _dataSource = null;
        }

        /// <summary>
        /// Returns the server process id of whatever connection ExecuteOnConnection picks. Inside a
        /// transaction this is the transaction's connection; outside one it is a freshly opened
        /// pooled connection.
        /// </summary>
        internal long QueryBackendProcessId()
        {
            var backendProcessId = ExecuteScalarLong("SELECT pg_backend_pid();", []);
            if (backendProcessId is null)
            {
                throw new InvalidOperationException("pg_backend_pid returned null.");
            }

            return backendProcessId.Value;
        }

        /// <summary>
        /// Opens a dedicated connection and stores it with its transaction in the lease, so every
        /// later Execute call on this async flow runs inside the transaction.
        /// ReleaseTransactionLease clears the lease and disposes the connection.
        /// </summary>
        public CatalogueTransaction BeginTransaction()
        {
            if (_dataSource is null)
            {
                throw new InvalidOperationException("Database is not open.");
            }

            // The nesting check is per async flow, because ActiveLease is AsyncLocal.
            if (ActiveLease.Value is not null)
            {
                throw new InvalidOperationException("Nested catalogue transactions are not supported.");
            }

            var connection = _dataSource.CreateConnection();
            connection.Open();

            var transaction = connection.BeginTransaction();
            ActiveLease.Value = new ConnectionLease(connection, transaction);

            return new CatalogueTransaction(this, transaction);
        }

        /// <summary>
        /// Takes a transaction-scoped advisory lock, which is held until the surrounding
        /// transaction ends. Only the first eight of the Guid's sixteen bytes are used, split into
        /// two 32-bit keys, so two ids that share those eight bytes map to the same lock.
        /// </summary>
        public void AcquireSubscriptionAdvisoryLock(Guid idSubscription)
        {
            var bytes = idSubscription.ToByteArray();
            var key1 = BitConverter.ToInt32(bytes, 0);
            var key2 = BitConverter.ToInt32(bytes, 4);

            ExecuteNonQuery(
                "SELECT pg_advisory_xact_lock(@Key1, @Key2);",
                [
                    new NpgsqlParameter("@Key1", key1),
                    new NpgsqlParameter("@Key2", key2),
                ]);
        }

        /// <summary>
        /// Does nothing if a data source already exists. Migrations run before the data source is
        /// built, and OnConnected runs before CreateSchema.
        /// </summary>
        public virtual void OpenConnection(string connectionString)
        {
            if (_dataSource is not null)
            {
                return;
            }

            CatalogueMigrator.ApplyMigrations(connectionString);

            _dataSource = NpgsqlDataSource.Create(connectionString);
            OnConnected();

            using var connection = _dataSource.CreateConnection();
            connection.Open();

            // A lease with a null transaction makes every query that CreateSchema issues share
            // this single connection. The lease is cleared in finally, and the using disposes the
            // connection at the end of the method.
            ActiveLease.Value = new ConnectionLease(connection, null);
            try
            {
                CreateSchema();
            }
            finally
            {
                ActiveLease.Value = null;
            }
        }

        /// <summary>
        /// Clears the lease before disposing the connection, so later calls on this flow open fresh
        /// connections. Does nothing if no lease is set.
        /// </summary>
        internal void ReleaseTransactionLease()
        {
            var lease = ActiveLease.Value;
            ActiveLease.Value = null;
            lease?.Connection.Dispose();
        }

        protected virtual void OnConnected()
        {
        }

        private string? GetSchemaOption(string key)
        {
            return ExecuteScalarString(
                "SELECT value FROM schema_option WHERE key = @Key;",
                [new NpgsqlParameter("@Key", key)]);
        }

        /// <summary>
        /// For section "X" this reads key "SchemaVersion-X". A missing row yields -1, and a stored
        /// value that is not an integer makes int.Parse throw.
        /// </summary>
        internal int GetSchemaVersion(string schemaSection)
        {
            var version = GetSchemaOption($"SchemaVersion-{schemaSection}");
            return version is null ? -1 : int.Parse(version);
        }

        /// <summary>
        /// Upserts the key so that the first call inserts and later calls overwrite. The version is
        /// stored as text.
        /// </summary>
        internal void SetSchemaVersion(string schemaSection, int version)
        {
            ExecuteNonQuery(@"
INSERT INTO schema_option (key, value)
VALUES (@Key, @Value)
ON CONFLICT (key) DO UPDATE SET value = EXCLUDED.value;",
                [
                    new NpgsqlParameter("@Key", $"SchemaVersion-{schemaSection}"),
                    new NpgsqlParameter("@Value", version.ToString())
                ]);
        }

        internal int ExecuteNonQuery(string query)
        {
            return ExecuteNonQuery(query, null);
        }

        /// <summary>
        /// Returns the affected-row count reported by Npgsql.
        /// </summary>
        internal int ExecuteNonQuery(string query, List<NpgsqlParameter>? parameters)
        {
            return ExecuteOnConnection(
                (connection, transaction) =>
                {
                    using var command = CreateCommand(query, connection, transaction, parameters);

                    return command.ExecuteNonQuery();
                });
        }

        /// <summary>
        /// Returns null when the query yields no row or a SQL NULL; otherwise the value is
        /// converted to long.
        /// </summary>
        internal Int64? ExecuteScalarLong(string query, List<NpgsqlParameter>? parameters)
        {
            return ExecuteOnConnection(
                (connection, transaction) =>
                {
                    using var command = CreateCommand(query, connection, transaction, parameters);
                    var scalar = command.ExecuteScalar();

                    if (scalar == null || scalar == DBNull.Value)
                    {
                        return default(Int64?);
                    }

                    return Convert.ToInt64(scalar);
                });
        }

        internal string? ExecuteScalarString(string query, List<NpgsqlParameter>? parameters)
        {
            return ExecuteOnConnection(
                (connection, transaction) =>
                {
                    using var command = CreateCommand(query, connection, transaction, parameters);
                    var scalar = command.ExecuteScalar();

                    if (scalar == null || scalar == DBNull.Value)
                    {
                        return default(string?);
                    }

                    return Convert.ToString(scalar);
                });
        }

        /// <summary>
        /// Accepts a native uuid, or any value whose text form parses as a Guid. Any other text
        /// makes Guid.Parse throw.
        /// </summary>
        internal Guid? ExecuteScalarGuid(string query, List<NpgsqlParameter>? parameters)
        {
            return ExecuteOnConnection(
                (connection, transaction) =>
                {
                    using var command = CreateCommand(query, connection, transaction, parameters);
                    var scalar = command.ExecuteScalar();

                    if (scalar == null || scalar == DBNull.Value)
                    {
                        return default(Guid?);
                    }

                    return scalar is Guid guid ? guid : Guid.Parse(scalar.ToString()!);
                });
        }

        /// <summary>
        /// All rows are read and mapped inside the callback, because a connection that is not
        /// leased is disposed as soon as the callback returns.
        /// </summary>
        internal List<T> ExecuteDataTable<T>(string query, List<NpgsqlParameter>? parameters) where T : new()
        {
            return ExecuteOnConnection(
                (connection, transaction) =>
                {
                    var results = new List<T>();
                    using var command = CreateCommand(query, connection, transaction, parameters);
                    using var reader = command.ExecuteReader(CommandBehavior.Default);

                    while (reader.Read())
                    {
                        results.Add(DataReaderToObject<T>(reader));
                    }

                    return results;
                });
        }

        /// <summary>
        /// Maps only the first row. An empty result returns default, which is null for the class
        /// types used here.
        /// </summary>
        internal T? ExecuteDataRow<T>(string query, List<NpgsqlParameter>? parameters) where T : new()
        {
            return ExecuteOnConnection(
                (connection, transaction) =>
                {
                    using var command = CreateCommand(query, connection, transaction, parameters);
                    using var reader = command.ExecuteReader(CommandBehavior.Default);

                    return reader.Read() ? DataReaderToObject<T>(reader) : default;
                });
        }

        /// <summary>
        /// Uses the leased connection and transaction when one exists. Otherwise it opens a pooled
        /// connection with no transaction and disposes it after the action.
        /// </summary>
        private T ExecuteOnConnection<T>(Func<NpgsqlConnection, NpgsqlTransaction?, T> action)
        {
            if (_dataSource is null)
            {
                throw new InvalidOperationException("Database is not open.");
            }

            var lease = ActiveLease.Value;
            if (lease is not null)
            {
                return action(lease.Connection, lease.Transaction);
            }

            using var connection = _dataSource.CreateConnection();
            connection.Open();

            return action(connection, null);
        }

        private static NpgsqlCommand CreateCommand(
            string query,
            NpgsqlConnection connection,
            NpgsqlTransaction? transaction,
            List<NpgsqlParameter>? parameters)
        {
            var command = new NpgsqlCommand(query, connection, transaction);
            if (parameters != null)
            {
                AddParameters(command, parameters);
            }

            return command;
        }

        /// <summary>
        /// Mutates the caller's parameter objects: null becomes DBNull, and DateTime values are
        /// truncated to whole milliseconds.
        /// </summary>
        private static void AddParameters(NpgsqlCommand command, List<NpgsqlParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                if (parameter.Value == null)
                {
                    parameter.Value = DBNull.Value;
                }
                else if (parameter.Value is DateTime dateValue)
                {
                    parameter.Value = TruncateToMilliseconds(dateValue);
                }

                command.Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Drops sub-millisecond ticks. TicksPerMillisecond is 10000, so 638000000000012345 becomes
        /// 638000000000010000. Unspecified kind becomes Utc; Local and Utc are kept.
        /// </summary>
        private static DateTime TruncateToMilliseconds(DateTime value)
        {
            DateTimeKind kind = value.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : value.Kind;

            return new DateTime((value.Ticks / TimeSpan.TicksPerMillisecond) * TimeSpan.TicksPerMillisecond, kind);
        }

        /// <summary>
        /// Relabels the value as Utc without converting its clock time, then truncates it to
        /// milliseconds.
        /// </summary>
        internal static DateTime NormalizeDateTimeForStorage(DateTime value)
        {
            return TruncateToMilliseconds(new DateTime(value.Ticks, DateTimeKind.Utc));
        }

        /// <summary>
        /// Columns with no matching writable property are skipped.
        /// </summary>
        internal static T DataReaderToObject<T>(IDataReader reader) where T : new()
        {
            var obj = new T();
            var objType = typeof(T);

            for (int i = 0; i < reader.FieldCount; i++)
            {
                var columnName = reader.GetName(i);
                var prop = ResolveProperty(objType, columnName);
                if (prop == null || !prop.CanWrite)
                {
                    continue;
                }

                // A SQL NULL is written only to reference or Nullable<T> properties. Non-nullable
                // value types keep the default from new T().
                if (reader.IsDBNull(i))
                {
                    if (!prop.PropertyType.IsValueType || Nullable.GetUnderlyingType(prop.PropertyType) != null)
                    {
                        prop.SetValue(obj, null);
                    }
                    continue;
                }

                // A non-empty string bound for a non-string property is tried as JSON first. Only
                // JsonException falls through to the type switch below.
                var value = reader.GetValue(i);

                // JSONB deserialization for complex types
                if (value is string jsonStr && !string.IsNullOrWhiteSpace(jsonStr) && prop.PropertyType != typeof(string))
                {
                    try
                    {
                        var deserialized = JsonSerializer.Deserialize(jsonStr, prop.PropertyType);
                        prop.SetValue(obj, deserialized);
                        continue;
                    }
                    catch (JsonException)
                    {
                        // Not valid JSON, fall through to normal conversion
                    }
                }

                // Nullable<T> is unwrapped, and enums report their underlying integer type code,
                // so int-backed enums land in the integer cases.
                var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                var typeCode = Type.GetTypeCode(targetType);

                switch (typeCode)
                {
                    // Guid properties take a native uuid directly or parse the value's text.
                    case TypeCode.Object when prop.PropertyType == typeof(Guid) || prop.PropertyType == typeof(Guid?):
                        if (value is Guid guid)
                        {
                            prop.SetValue(obj, guid);
                        }
                        else if (value != null)
                        {
                            prop.SetValue(obj, Guid.Parse(value.ToString()!));
                        }
                        break;

                    // DateTime and DateTime? both arrive here after unwrapping. Values are
                    // relabelled as Utc and truncated to milliseconds.
                    case TypeCode.DateTime:
                        if (value is DateTime dateValue)
                        {
                            prop.SetValue(obj, NormalizeDateTimeForStorage(dateValue));
                        }
                        else if (value != null)
                        {
                            prop.SetValue(obj, NormalizeDateTimeForStorage(DateTime.Parse(value.ToString()!)));
                        }
                        break;

                    case TypeCode.Object when prop.PropertyType == typeof(DateTime?) || prop.PropertyType == typeof(DateTime):
                        if (value is DateTime nullableDateValue)
                        {
                            prop.SetValue(obj, NormalizeDateTimeForStorage(nullableDateValue));
                        }
                        else if (value != null)
                        {
                            prop.SetValue(obj, NormalizeDateTimeForStorage(DateTime.Parse(value.ToString()!)));
                        }
                        break;

                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.Int32:
                    case TypeCode.Int64:
                        // Enum.ToObject turns the stored integer into the enum. Plain integers go
                        // through Convert.ChangeType, so a bigint column can fill an int property
                        // if the value fits.
                        if (targetType.IsEnum)
                        {
                            if (value != null)
                            {
                                prop.SetValue(obj, Enum.ToObject(targetType, value));
                            }
                        }
                        else if (value != null)
                        {
                            prop.SetValue(obj, Convert.ChangeType(value, targetType));
                        }
                        break;

                    // Other structs, such as TimeSpan, are assigned as returned by the reader.
                    case TypeCode.Object when prop.PropertyType.BaseType == typeof(ValueType):
                        prop.SetValue(obj, value);
                        break;

                    // Class-typed properties that JSON did not fill are left unset.
                    case TypeCode.Object:
                        break;

                    // Strings, bools, decimals, doubles and the like are assigned unchanged, so a
                    // reader type that differs from the property type makes SetValue throw.
                    default:
                        if (value == null && !prop.PropertyType.IsValueType)
                        {
                            prop.SetValue(obj, null);
                        }
                        else
                        {
                            prop.SetValue(obj, value);
                        }
                        break;
                }
            }

            return obj;
        }

        /// <summary>
        /// Tries the column name case-insensitively first, then its PascalCase form. "product_type"
        /// fails the first lookup and then matches ProductType.
        /// </summary>
        private static PropertyInfo? ResolveProperty(Type objType, string columnName)
        {
            var property = objType.GetProperty(
                columnName,
                BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            if (property != null)
            {
                return property;
            }

            var pascalName = ToPascalCaseFromSnake(columnName);

            return objType.GetProperty(
                pascalName,
                BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Capitalises only the first letter of each segment and drops empty segments.
        /// "validation__ttl" becomes "ValidationTtl", and a name with no underscore is returned
        /// unchanged.
        /// </summary>
        private static string ToPascalCaseFromSnake(string name)
        {
            if (!name.Contains('_'))
            {
                return name;
            }

            return string.Concat(
                name
                    .Split('_', StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
        }

        /// <summary>
        /// Transaction is null only for the schema-creation lease set in OpenConnection.
        /// </summary>
        private sealed record ConnectionLease(NpgsqlConnection Connection, NpgsqlTransaction? Transaction);
    }
}
