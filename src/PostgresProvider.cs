/*
 * Implements the PostgreSQL provider for the ORM. It turns environment variables or settings into
 * a connection string and hands out connections from one lazily built Npgsql data source. It runs
 * the select, count, insert, update and delete commands that the Postgres command classes build.
 * Read methods build a command, attach the caller's connection, open it if it is closed,
 * optionally log the SQL, and map reader columns onto metadata fields or entities; write methods
 * report through ProviderResult. Schema methods read information_schema into table metadata and
 * generate CREATE, ALTER and DROP statements from metadata, and each of them throws while
 * DisableSchemaUpdates is set.
 */
using Microsoft.Extensions.Logging;
using Npgsql;
using Pgvector;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using QuaraNo.Common.Collections;
using QuaraNo.Common.Convert;
using QuaraNo.Common.Extensions;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Exceptions;
using QuaraNo.Orm.Extensions;
using QuaraNo.Orm.MetaData;

namespace QuaraNo.Orm.Npgsql
{
    /// <summary>
    /// The class serves three interfaces at once: the main provider, its index handling
    /// (IndexProvider returns this same instance) and configuration from environment variables. It
    /// holds two pieces of lazily filled shared state, the parsed server version and the Npgsql
    /// data source, and each is built under a lock on the instance.
    /// </summary>
    public class PostgresProvider : ProviderBase, iDBProvider, iDBProviderIndexes, IDBProviderFromEnvironment
    {
        /// <summary>
        /// This is public set
        /// </summary>
        public virtual bool ProtectPrimaryKey { get; set; } = true;
        /// <summary>
        /// CreateTableFromMetaData throws when a column name equals any entry here, compared
        /// without regard to case, so a field named "When" is rejected just like "when".
        /// </summary>
        public virtual HashSet<string> ReservedWords { get; set; } = new HashSet<string>() { "when" };

        /// <summary>
        /// Passed to the base class constructor by the parameterless constructor.
        /// </summary>
        public const string ParameterPrefix = "@";
        /// <summary>
        /// To have a debug output for table creation and so on
        /// </summary>
        public Action<string> SchemaLogger;


        #region definitions
        /// <summary>
        /// Appended as a COLLATE clause to every string column that GetSqlFieldTypeDefinition
        /// emits, so a collation of this name must exist in the target database, or the generated
        /// CREATE TABLE and ALTER COLUMN statements fail.
        /// </summary>
        public const string DefaultCollate = "utf8_ci";
        /// <summary>
        /// String fields longer than this become TEXT, and fields up to and including it become
        /// VARCHAR of their length: length 400 gives VARCHAR(400) and length 401 gives TEXT.
        /// </summary>
        public const int MaxLengthVarchar = 400;
        /// <summary>
        /// Key looked up in Settings.AdditionalSettings by UseVectorExtension while no value has
        /// been set on the property directly.
        /// </summary>
        public const string SettingUseVectorExtension = "use_vector_extension";

        // environment definitions
        /// <summary>
        /// EnvironmentSetting key for database host
        /// </summary>
        public const string EnvironmentSettingHost = "POSTGRES_HOST";
        /// <summary>
        /// EnvironmentSetting key for database port
        /// </summary>
        public const string EnvironmentSettingPort = "POSTGRES_PORT";
        /// <summary>
        /// EnvironmentSetting key for database name
        /// </summary>
        public const string EnvironmentSettingDB = "POSTGRES_DB";
        /// <summary>
        /// EnvironmentSetting key for database user
        /// </summary>
        public const string EnvironmentSettingUser = "POSTGRES_USER";
        /// <summary>
        /// EnvironmentSetting key for database password
        /// </summary>
        public const string EnvironmentSettingPassword = "POSTGRES_PASSWORD";
        /// <summary>
        /// EnvironmentSetting key for SqlDebug
        /// </summary>
        public const string EnvironmentSettingSqlDebug = "POSTGRES_SQL_DEBUG";
        /// <summary>
        /// When this variable reads as true, UpdateSettingsFromEnvironment switches the vector
        /// extension on; a false or missing value leaves the current setting as it is.
        /// </summary>
        public const string EnvironmentSettingUseVector = "POSTGRES_USE_VECTOR";

        #endregion

        /// <summary>
        /// Reference to background functions
        /// </summary>        
        public static void ReferenceCallback()
        {
            // force referencing back
        }


        /// <summary>
        /// Applies the environment only when POSTGRES_HOST is present, and then returns true;
        /// otherwise the settings stay untouched and false is returned. The connection string is
        /// replaced as a whole, so entries of the old string that are not among these five keys are
        /// dropped.
        /// </summary>
        public virtual bool UpdateSettingsFromEnvironment(EntityProviderHandlerSettings settings)
        {
            // All environment variables are read once into a dictionary, and every lookup below
            // uses that snapshot.
            var environment = Environment.GetEnvironmentVariables();
            if (environment.Contains(EnvironmentSettingHost))
            {
                var builder = new DbConnectionStringBuilder();
                builder["Server"] = environment.GetValue(EnvironmentSettingHost);
                // Falls back to PostgreSQL's standard port 5432 when the POSTGRES_PORT lookup
                // yields null.
                builder["Port"] = environment.GetValue(EnvironmentSettingPort) ?? "5432";
                builder["Database"] = environment.GetValue(EnvironmentSettingDB);
                builder["User ID"] = environment.GetValue(EnvironmentSettingUser);
                builder["Password"] = environment.GetValue(EnvironmentSettingPassword);
                settings.ConnectionString = builder.ToString();
                // A null lookup keeps the existing SqlDebug value instead of resetting it to
                // false.
                settings.SqlDebug = environment.GetValue<bool?>(EnvironmentSettingSqlDebug) ?? settings.SqlDebug;
                // The "is true" pattern matches only a non-null true, so null and false both leave
                // UseVectorExtension alone.
                if (environment.GetValue<bool?>(EnvironmentSettingUseVector) is true)
                    UseVectorExtension = true;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Parses the current connection string each time it is read and returns its Database
        /// entry; GetSchemaTable, GetSchemaTables and GetTableNames filter information_schema on
        /// this catalog name.
        /// </summary>
        public override String DatabaseName
        {
            get
            {
                var builder = new DbConnectionStringBuilder()
                {
                    ConnectionString = ConnectionString
                };
                return builder["Database"].AsString();
            }
        }

        /// <summary>
        /// Comes straight from the settings object, so a provider without Settings yields null
        /// here.
        /// </summary>
        public override string ConnectionString => Settings?.ConnectionString;

        /// <summary>
        /// Null means not decided yet, and the getter then consults the settings.
        /// </summary>
        private bool? _UseVectorExtension = null;

        /// <summary>
        /// A value set directly takes precedence over the settings. While the setting is absent the
        /// cache stays null, so each read looks at AdditionalSettings again. The Connection
        /// property reads this value only once, when it first builds the data source, so changing
        /// it afterwards does not change how connections from that data source map vector types.
        /// </summary>
        public virtual bool? UseVectorExtension
        {
            get
            {
                if (_UseVectorExtension == null)
                    return _UseVectorExtension = Settings?
                        .AdditionalSettings
                        .GetValue<bool?>(SettingUseVectorExtension);
                return _UseVectorExtension;
            }
            set
            {
                _UseVectorExtension = value;
            }
        }

        /// <summary>
        /// Sets up the metadata collection, the schema logger, the index handler and the feature
        /// description; no settings are needed at this point, because the schema logger reads
        /// Settings only when it is called.
        /// </summary>
        public PostgresProvider()
            : base(ParameterPrefix)
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'MetaDataCollection' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            _MetaDataCollection = new MetaDataCollection();
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'MetaDataCollection' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            // Schema messages reach the logger only while DebugSql is on. The lambda reads
            // Settings each time it runs, so Settings must not be null by the time SchemaLogger is
            // invoked.
            SchemaLogger = (msg) =>
            {
                if (Settings.DebugSql)
                    Logger?.LogInformation(msg);
            };
            // The index handler is bound to this provider, and GetIndexes forwards to it.
            Indexes = new PostgresTableIndexer(this);
            Features = new NpgsqlProviderFeatures();
        }

        /// <summary>
        /// MetaDataCollection 
        /// </summary>
        public virtual iMetaDataCollectionProvider MetaDataCollection => _MetaDataCollection;


        /// <summary>
        /// One PostgreSqlProvider can have multiple tables
        /// </summary>
        public virtual bool CanHaveMultipleTables => true;



        /// <summary>
        /// Cached server version; GetServerVersion fills it once and it is then kept for the
        /// provider's lifetime.
        /// </summary>
        private Version _serverVersion = null;

        /// <summary>
        /// Double-checked locking: the unlocked null test keeps later calls cheap, and the second
        /// test inside the lock stops two threads from both opening a connection to read the
        /// version. The connection comes from Connection and is disposed once the version is read.
        /// </summary>
        public virtual Version GetServerVersion()
        {
            if (_serverVersion == null)
            {
                lock (this)
                    if (_serverVersion == null)
                    {
                        using (var connection = Connection)
                        {
                            if (connection.State != ConnectionState.Open)
                                connection.Open();
                            // fix "PostgreSQL 9.5.7 on x86_64-pc-linux-gnu, compiled by gcc (Debian 4.9.2-10) 4.9.2, 64-bit"
                            var serverVersion = connection.ServerVersion;
                            // Version cannot parse text with a hyphen or a space, so everything from
                            // the first of them on is dropped. For example "15.4-1" becomes "15.4",
                            // and "15.20 (Debian 15.20-0+deb12u1)" becomes "15.20".
                            if (serverVersion.IndexOfAny(new[] { '-', ' ' }) > 0)
                            {
                                serverVersion = serverVersion.Substring(0, serverVersion.IndexOfAny(new[] { '-', ' ' }));
                            }
                            // Version needs at least a major and a minor part, as in "15.4", after
                            // the trimming above.
                            _serverVersion = new Version(serverVersion);
                        }
                    }
            }
            return _serverVersion;
        }

        /// <summary>
        /// Every read goes through the cached GetServerVersion, so only the first read touches the
        /// database.
        /// </summary>
        public virtual Version ServerVersion => GetServerVersion();

        /// <summary>
        /// Test the connection 
        /// </summary>
        /// <returns></returns>
        public virtual ProviderResult TestConnection()
        {
            // Opening the connection is the whole test. Exceptions become a failed result instead
            // of being thrown, and the using block disposes the connection either way.
            var result = new ProviderResult();
            using (var connection = Connection)
            {
                try
                {
                    connection.Open();
                    result.OK = true;
                }
                catch (Exception ex)
                {
                    result.Error = "Test connection failed";
                    result.OK = false;
                    result.Ex = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Formats pgvector values for SQL debug output as a bracketed, comma-separated list in
        /// invariant culture, so a vector of 1.5 and 2 prints as "[1.5,2]" whatever the thread
        /// culture is; every other value goes to the base class.
        /// </summary>
        protected override string DebugValueForParameter(object value)
        {
            if (value is Vector v)
            {
                var sb = new StringBuilder();
                foreach (var f in v.ToArray())
                {
                    if (sb.Length > 0)
                        sb.Append(",");
                    sb.AppendFormat(f.ToString(CultureInfo.InvariantCulture));
                }
                // The opening bracket is inserted only after the loop, because the loop uses
                // sb.Length to decide whether a comma is needed; a bracket added first would put a
                // comma before the first number.
                sb.Insert(0, "[");
                sb.Append("]");
                return sb.ToString();
            }
            return base.DebugValueForParameter(value);
        }

        #region Functions
        /// <summary>
        /// Returns a command with no connection and no text; callers set both.
        /// </summary>
        public virtual global::Npgsql.NpgsqlCommand CreateCommand()
        {
            return new global::Npgsql.NpgsqlCommand();
        }
        /// <summary>
        /// The query argument is not used, so the result is the same as from the parameterless
        /// overload.
        /// </summary>
        public virtual global::Npgsql.NpgsqlCommand CreateCommand(Query query)
        {
            return CreateCommand();
        }
        public virtual IDbDataParameter GetParameter(string Parametername, Type t)
        {
            return new global::Npgsql.NpgsqlParameter(Parametername, t);
        }
        #endregion

        /// <summary>
        /// Create the vector extension
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public virtual bool CreateVectorExtension(IDbConnection connection)
        {
            // Returns false instead of throwing when anything fails, and that includes a
            // connection that is not an NpgsqlConnection, because the cast sits inside the try.
            // The failure is only logged.
            try
            {
                // IF NOT EXISTS lets repeated calls succeed when the extension is already
                // installed.
                using (var sqlCommand = new global::Npgsql.NpgsqlCommand("CREATE EXTENSION IF NOT EXISTS vector", (global::Npgsql.NpgsqlConnection)connection))
                {
                    if (connection.State != ConnectionState.Open)
                        connection.Open();
                    sqlCommand.ExecuteNonQuery();
                }
                // Npgsql loaded the database's types when the connection opened; a new vector type
                // is only known after a reload.
                ((global::Npgsql.NpgsqlConnection)connection).ReloadTypes();
                return true;
            }
            catch (Exception ex)
            {
                Logger?.LogError("Exception on creation vector extension: {ExMessage}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Counts the rows a query would return by reusing the select builder. Ordering is dropped,
        /// the field list is replaced by the constant expression 1 named dummy, and the generated
        /// text S is then wrapped as "select count(*) from (S) tmpcntquery". Parameters that the
        /// builder attached for S still apply to the wrapped text.
        /// </summary>
        public int GetCount(IDbConnection connection, QueryCommandTimeout commandTimeout, Query query)
        {
            int result = 0;
            var qp = query.Parameters;
            // Ordering cannot change a count, so it is removed before the inner select is built.
            qp.OrderBy = null;
            qp.Fields = new MetaDataFieldCollection()
                .Add(new MetaDataExpression("dummy", "1") { FieldType = typeof(string) });
            var q = Query.Create(qp);
            // q is a separate query object, so the caller's debug flag is copied onto it.
            q.SqlDebug = query.SqlDebug;
            var selectCommand = new PostgresSelectCommand(this, q);
            using (var sqlCommand = selectCommand.BuildCommand())
            {
                // The timeout is applied before the text is wrapped; afterwards only the command
                // text changes.
                UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                sqlCommand.CommandText = "select count(*) from (" + sqlCommand.CommandText + ") tmpcntquery";
                if (q.SqlDebug || Settings.DebugSql)
                    DebugCommand(sqlCommand);
                var conn = connection as global::Npgsql.NpgsqlConnection;
                sqlCommand.Connection = conn;
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                // count(*) comes back as a PostgreSQL bigint, and ConvertValue.To<int> narrows it
                // to int.
                result = ConvertValue.To<int>(sqlCommand.ExecuteScalar());
                if (q.SqlDebug || Settings.DebugSql)
                    Log($"Count={result}");
            }
            return result;
        }

        /// <summary>
        /// Returns the built select without a connection; the caller attaches one and disposes the
        /// command.
        /// </summary>
        public virtual IDbCommand CreateSelectCommand(Query query)
        {
            var selectCommand = new PostgresSelectCommand(this, query);
            return selectCommand.BuildCommand();
        }

        /// <summary>
        /// Runs the query built by PostgresSelectCommand and returns one dictionary per row. Each
        /// dictionary is keyed by the normalized metadata field and filled from the reader column
        /// name the builder assigned to that field. No rows give an empty list. The connection is
        /// opened if needed and left open for the caller.
        /// </summary>
        public virtual List<Dictionary<iMetaDataField, object>> FetchData(IDbConnection connection, Query query)
        {


            var selectCommand = new PostgresSelectCommand(this, query);
            using (var sqlCommand = selectCommand.BuildCommand())
            {
                sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                if (query.SqlDebug || Settings.DebugSql)
                    DebugCommand(sqlCommand);
                using (var reader = sqlCommand.ExecuteReader(CommandBehavior.Default))
                {
                    // The normalized field lookup is built once per result set, not once per row.
                    var selectedFields = selectCommand
                        .SelectedFields
                        .ToDictionary(k => k.Key, v => v.Value.NormalizeEntityField());
                    var list = new List<Dictionary<iMetaDataField, object>>();
                    while (reader.Read())
                    {
                        var dictionary = new Dictionary<iMetaDataField, object>();
                        foreach (var key in selectedFields)
                        {
                            dictionary.Add(key.Value, reader.GetFixedValue(key.Key));
                        }
                        list.Add(dictionary);
                    }
                    return list;
                }
            }
        }

        // Fetch data
        public virtual List<Dictionary<iMetaDataField, object>> FetchData(IDbConnection connection, string sql, Dictionary<string, iMetaDataField> fieldsInQuery)
        {
            // Runs the SQL text as given, with no parameters, and fills each row's dictionary from
            // the reader columns named by the keys of fieldsInQuery. Only the global DebugSql
            // setting turns on SQL logging here.
            using (var sqlCommand = new global::Npgsql.NpgsqlCommand(sql))
            {
                sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                if (Settings.DebugSql)
                    DebugCommand(sqlCommand);
                using (var reader = sqlCommand.ExecuteReader(CommandBehavior.Default))
                {
                    var list = new List<Dictionary<iMetaDataField, object>>();
                    while (reader.Read())
                    {
                        var dictionary = new Dictionary<iMetaDataField, object>();
                        foreach (var key in fieldsInQuery)
                        {
                            dictionary.Add(key.Value, reader.GetFixedValue(key.Key));
                        }
                        list.Add(dictionary);
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Compares the field data
        /// </summary>
        /// <param name="sourceField"></param>
        /// <param name="databaseField"></param>
        /// <returns></returns>
        public virtual bool CompareFields(iMetaDataField sourceField, iMetaDataField databaseField)
        {
            // Decides whether a source field and a database field describe the same column. Names
            // must match without regard to case, the automatic, not-null and enum flags must be
            // equal, the types must agree after NormalizeTypeFieldType, and string lengths must
            // match. So int and uint fields compare equal (both become Int32), while string
            // lengths 50 and 100 do not. NormalizeTypeFieldType throws for unsupported types, so
            // this method can throw too. The same object on both sides counts as equal at once.
            if (sourceField == databaseField)
                return true;
            if (!string.Equals(sourceField.Name, databaseField.Name, StringComparison.OrdinalIgnoreCase))
                return false;
            if (sourceField.Automatically != databaseField.Automatically)
                return false;
            if (sourceField.NotNull != databaseField.NotNull)
                return false;
            if (sourceField.IsEnum != databaseField.IsEnum)
                return false;
            Type normalizedFieldType;
            // The source field's normalized type is kept for the string-length test that follows.
            if ((normalizedFieldType = NormalizeTypeFieldType(sourceField)) != NormalizeTypeFieldType(databaseField))
                return false;
            if (normalizedFieldType == typeof(string) && sourceField.Length != databaseField.Length)
                return false;
            return true;
        }

        /// <summary>
        /// Accepts a type whenever NormalizeFieldType can map it. The field argument is not
        /// consulted, and the answer is never null.
        /// </summary>
        public virtual bool? AcceptTypeForField(iMetaDataField field, Type requestedType)
        {
            return NormalizeFieldType(requestedType) != null;
        }

        /// <summary>
        /// Maps a requested CLR type to the storage type this provider supports, or returns null
        /// when none fits. Enums become int, signed and unsigned integers of one size share a type
        /// (uint maps to Int32), float maps to double, and Guid and pgvector's Vector pass through
        /// unchanged. Unlike NormalizeTypeFieldType, byte and sbyte map to byte rather than Int16,
        /// and unsupported types give null instead of an exception.
        /// </summary>
        public virtual Type NormalizeFieldType(Type requestedType)
        {
            var type = requestedType.NormalizeFieldType();
            if (type.IsEnum())
                return typeof(int);
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Char:
                case TypeCode.String:
                    return typeof(string);
                case TypeCode.DateTime:
                    return typeof(DateTime);
                case TypeCode.Boolean:
                    return typeof(bool);
                case TypeCode.SByte:
                case TypeCode.Byte:
                    return typeof(byte);
                case TypeCode.Decimal:
                    return typeof(decimal);
                case TypeCode.Single:
                case TypeCode.Double:
                    return typeof(double);
                case TypeCode.Int16:
                case TypeCode.UInt16:
                    return typeof(Int16);
                case TypeCode.UInt32:
                case TypeCode.Int32:
                    return typeof(Int32);
                case TypeCode.UInt64:
                case TypeCode.Int64:
                    return typeof(Int64);
                case TypeCode.Object:
                    if (type == typeof(Guid))
                        return type;
                    if (type == typeof(Vector))
                        return type;
                    break;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Fetch with calback
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="query"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="fetchCallback"></param>
        public void FetchWithCallback(IDbConnection connection, QueryCommandTimeout commandTimeout, Query query, FetchDelegate fetchCallback)
        {
            // Builds the select, applies the timeout and the connection, then hands the command
            // and the builder's field map to FetchCommandWithCallback, which streams rows instead
            // of collecting them.
            var selectCommand = new PostgresSelectCommand(this, query);
            using (var sqlCommand = selectCommand.BuildCommand())
            {
                UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                if (query.SqlDebug || Settings.DebugSql)
                    DebugCommand(sqlCommand);
                FetchCommandWithCallback(sqlCommand, fetchCallback, selectCommand.SelectedFields);
            }
        }

        /// <summary>
        /// Streams caller-supplied SQL in the same way; selectFields maps reader column names to
        /// the fields that are filled in each row's dictionary.
        /// </summary>
        internal void FetchWithCallback(IDbConnection connection, QueryCommandTimeout commandTimeout, string sql, Dictionary<string, iMetaDataField> selectFields, FetchDelegate fetchCallback)
        {
            using (var sqlCommand = CreateCommand())
            {
                UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                sqlCommand.CommandText = sql;
                sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                if (Settings.DebugSql)
                    DebugCommand(sqlCommand);
                FetchCommandWithCallback(sqlCommand, fetchCallback, selectFields);
            }
        }

        /// <summary>
        /// Streams rows to the callback together with a zero-based row index. One dictionary is
        /// created on the first row and overwritten in place for every later row, so a callback
        /// that keeps rows must copy it: after three rows the callback has seen indexes 0, 1 and 2,
        /// each with the same dictionary instance. The conversion type of each field is looked up
        /// once, on the first row, and values are converted to it before the callback sees them.
        /// With no rows the callback is never called.
        /// </summary>
        protected virtual void FetchCommandWithCallback(global::Npgsql.NpgsqlCommand command, FetchDelegate fetchCallback, Dictionary<string, iMetaDataField> selectFields)
        {
            using (var reader = command.ExecuteReader(CommandBehavior.Default))
            {
                int i = 0;
                var types = new Dictionary<iMetaDataField, Type>();
                Dictionary<iMetaDataField, object> result = null;
                while (reader.Read())
                {
                    if (result == null)
                    {
                        result = new Dictionary<iMetaDataField, object>();
                        foreach (var key in selectFields)
                        {
                            types.Add(key.Value, GetConversionType(key.Value));
                            result.Add(key.Value, ConvertValue.ConvertTo(types[key.Value], reader.GetFixedValue(key.Key)));
                        }
                    }
                    else
                    {
                        foreach (var key in selectFields)
                        {
                            result[key.Value] = ConvertValue.ConvertTo(types[key.Value], reader.GetFixedValue(key.Key));
                        }
                    }
                    fetchCallback(i, result);
                    i++;
                }
            }
        }


        /// <summary>
        /// Shortcut that passes keyField as the selected, key and parent field and pkField as the
        /// child field.
        /// </summary>
        public virtual List<T> RecursiveList<T>(IDbConnection connection,
            iMetaDataField keyField, iMetaDataField pkField, object keyValue)
        {
            return RecursiveList<T>(connection, keyField, keyField, keyField, pkField, keyValue);
        }

        /// <summary>
        /// Same field mapping as the overload above, with the additional condition passed through.
        /// </summary>
        public virtual List<T> RecursiveList<T>(IDbConnection connection,
            iMetaDataField keyField, iMetaDataField pkField, object keyValue,
            ICondition additionalCondition)
        {
            return RecursiveList<T>(connection, keyField, keyField, keyField, pkField, keyValue, additionalCondition);
        }

        /// <summary>
        /// Forwards with no additional condition.
        /// </summary>
        public virtual List<T> RecursiveList<T>(IDbConnection connection,
            iMetaDataField selectedField,
            iMetaDataField keyField, iMetaDataField parentField, iMetaDataField childField,
            object keyValue)
        {
            return RecursiveList<T>(
                connection,
                selectedField,
                keyField, parentField, childField,
                keyValue, null);
        }

        /// <summary>
        /// Runs the recursive select built by PostgresRecursiveSelectCommand, converts the first
        /// column of each row to T and collects the results through AddNotNull. The connection is
        /// opened if needed and not closed.
        /// </summary>
        public virtual List<T> RecursiveList<T>(IDbConnection connection,
            iMetaDataField selectedField,
            iMetaDataField keyField, iMetaDataField parentField, iMetaDataField childField,
            object keyValue, ICondition additionalCondition)
        {
            var selectCommand = new PostgresRecursiveSelectCommand(this);
            using (var sqlCommand = selectCommand
                .RecursiveListCommand(selectedField, keyField, parentField, childField, keyValue, additionalCondition))
            {
                sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                using (var reader = sqlCommand.ExecuteReader(CommandBehavior.Default))
                {
                    var list = new List<T>();
                    while (reader.Read())
                    {
                        var value = reader.GetFixedValue(0);
                        list.AddNotNull(ConvertValue.To<T>(value));
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Fetch a entity with a Pre-filled statements
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public T FetchEntity<T>(IDbConnection connection, QueryCommandTimeout commandTimeout, Query query)
            where T : iEntity, new()
        {
            // Reads at most one row. The first row fills a new entity, any further rows are
            // ignored, and no row returns default(T), which is null when T is a class.
            var selectCommand = new PostgresSelectCommand(this, query);
            using (var sqlCommand = selectCommand.BuildCommand())
            {
                UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                if (query.SqlDebug || Settings.DebugSql)
                    DebugCommand(sqlCommand);
                using (var reader = sqlCommand.ExecuteReader(CommandBehavior.Default))
                {
                    if (reader.Read())
                    {
                        var result = new T();
                        var selectedFields = selectCommand
                            .SelectedFields
                            .ToDictionary(k => k.Key, v => v.Value.NormalizeEntityField());
                        foreach (var kv in selectedFields)
                        {
                            var readerFieldName = kv.Key;
                            var field = kv.Value;
                            // Selected fields that the entity's table does not contain are
                            // skipped.
                            if (result.MetaDataTable.Contains(field))
                                SetDataSourceValue(result, field, reader.GetFixedValue(readerFieldName));
                        }
                        // The loaded values are marked clean, so the fresh entity reports no
                        // pending changes.
                        result.ResetDirty();
                        return result;
                    }
                    return default;
                }
            }
        }


        public List<T> FetchCollection<T>(IDbConnection connection, QueryCommandTimeout commandTimeout, Query query)
            where T : iEntity, new()
        {
            // Builds one entity per row, in reader order, and returns an empty list when no rows
            // match.
            var selectCommand = new PostgresSelectCommand(this, query);
            using (var sqlCommand = selectCommand.BuildCommand())
            {
                UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                if (query.SqlDebug || Settings.DebugSql)
                    DebugCommand(sqlCommand);

                using (var reader = sqlCommand.ExecuteReader(CommandBehavior.Default))
                {
                    var list = new List<T>();
                    // The list of selected fields the entity can hold is created once, from the
                    // first row's entity. It is a deferred Where, so it is evaluated again on
                    // every row, each time against that first entity's table.
                    IEnumerable<KeyValuePair<string, iMetaDataField>> possibleFields = null;
                    while (reader.Read())
                    {
                        var entity = new T();
                        if (possibleFields == null)
                            possibleFields = selectCommand
                            .SelectedFields
                            .Where(s => entity.MetaDataTable.Contains(s.Value));
                        foreach(var kv in possibleFields)
                        {
                            var readerFieldName = kv.Key;
                            var field = kv.Value;
                            SetDataSourceValue(entity, field, reader.GetFixedValue(readerFieldName));
                        }
                        entity.ResetDirty();
                        list.Add(entity);
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Turns each row into a dictionary keyed by the builder's selected fields, then lets the
        /// mapping build a T from that dictionary.
        /// </summary>
        public List<T> FetchProjection<T>(IDbConnection connection, QueryCommandTimeout commandTimeout, EntityProjectorMapping<T> mapping, Query query) where T : new()
        {
            var selectCommand = new PostgresSelectCommand(this, query);
            using (var sqlCommand = selectCommand.BuildCommand())
            {
                UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                if (query.SqlDebug || Settings.DebugSql)
                    DebugCommand(sqlCommand);
                using (var reader = sqlCommand.ExecuteReader(CommandBehavior.Default))
                {
                    var list = new List<T>();
                    while (reader.Read())
                    {
                        var result = reader.ToDictionary(selectCommand.SelectedFields);
                        var item = mapping.FromDictionary(result);
                        list.Add(item);
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Delegates with the entity field's underlying metadata field.
        /// </summary>
        public List<T> FetchListSingleField<T>(IDbConnection connection, QueryCommandTimeout commandTimeout, iEntityField entityField, Query query)
        {
            return FetchListSingleField<T>(connection, commandTimeout, entityField.Field, query);
        }

        /// <summary>
        /// Selects exactly one column and returns its values converted to T, in reader order. The
        /// field list of the passed query is cleared and given only the requested field, so column
        /// 0 of every row holds that field.
        /// </summary>
        public List<T> FetchListSingleField<T>(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataField field, Query query)
        {
            var list = new List<T>();
            query.Fields.Clear();
            query.Fields.Add(field);
            var selectCommand = new PostgresSelectCommand(this, query);
            using (var sqlCommand = selectCommand.BuildCommand())
            {
                UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                if (query.SqlDebug || Settings.DebugSql)
                    DebugCommand(sqlCommand);
                using (var reader = sqlCommand.ExecuteReader(CommandBehavior.Default))
                {
                    while (reader.Read())
                    {
                        list.Add(ConvertValue.To<T>(reader.GetFixedValue(0)));
                    }
                    return list;
                }
            }
        }

        #region DataBase connection functions
        /// <summary>
        /// Return a DbConnection
        /// </summary>
        public virtual IDbConnection DbConnection => Connection;
        /// <summary>
        /// Return a new connection
        /// </summary>
        protected virtual global::Npgsql.NpgsqlDataSourceBuilder DataSourceBuilder { get; set; }
        /// <summary>
        /// Built once from DataSourceBuilder, then shared by every connection this provider
        /// creates.
        /// </summary>
        protected virtual global::Npgsql.NpgsqlDataSource NpgsqlDataSource { get; set; }
        /// <summary>
        /// Returns a new connection from the shared data source on every read; callers own it and
        /// must dispose it. The data source is built on first use, under a lock on this instance,
        /// and it gets the vector type mapping only if UseVectorExtension is true at that moment. A
        /// change to ConnectionString after that first build does not reach the data source.
        /// </summary>
        public global::Npgsql.NpgsqlConnection Connection
        {
            get
            {
                if (DataSourceBuilder == null)
                {
                    lock (this)
                    {
                        if (DataSourceBuilder == null)
                        {
                            var dataSourceBuilder = new global::Npgsql.NpgsqlDataSourceBuilder(ConnectionString);
                            if (UseVectorExtension == true)
                                dataSourceBuilder.UseVector();
                            DataSourceBuilder = dataSourceBuilder;
                            NpgsqlDataSource = DataSourceBuilder.Build();
                        }
                    }
                }
                // CreateConnection returns an unopened connection; each method here that takes a
                // connection opens it when its state is not Open.
                return NpgsqlDataSource.CreateConnection();
            }
        }

        /// <summary>
        /// Starts the transaction with SQL on the given connection rather than through an ADO.NET
        /// transaction object. It returns the same connection on success and null on failure, so
        /// callers must check for null; the error itself is not passed on.
        /// </summary>
        public IDbConnection TransactionStart(IDbConnection conn)
        {
            if (conn.State != ConnectionState.Open)
                conn.Open();
            // READ COMMITTED is set explicitly, so the level does not depend on server or session
            // defaults.
            var res = ExecuteQuery(conn, "START TRANSACTION ISOLATION LEVEL READ COMMITTED;");
            if (!res.OK)
                return null;
            return conn;
        }

        /// <summary>
        /// COMMIT must reach the session that ran START TRANSACTION, so the connection has to still
        /// be open; a closed one raises an exception instead of giving a failed result.
        /// </summary>
        public ProviderResult TransactionCommit(IDbConnection conn)
        {
            if (conn.State != ConnectionState.Open)
                throw new Exception("Commit on a closed connection isn't possible");
            return ExecuteQuery(conn, "COMMIT");
        }

        /// <summary>
        /// Same open-connection rule as TransactionCommit; the outcome of ROLLBACK comes back as a
        /// ProviderResult.
        /// </summary>
        public ProviderResult TransactionRollback(IDbConnection conn)
        {
            if (conn.State != ConnectionState.Open)
                throw new Exception("Rollback on a closed connection is not possible");
            return ExecuteQuery(conn, "ROLLBACK TRANSACTION");
        }
        #endregion

        /// <summary>
        /// Runs a statement without parameters through the main overload.
        /// </summary>
        public ProviderResult ExecuteQuery(IDbConnection conn, string sql)
        {
            return ExecuteQuery(conn, sql, null);
        }

        /// <summary>
        /// Executes a statement without reading rows and reports the outcome instead of throwing:
        /// on failure the result carries the exception, its message and the SQL text. Each
        /// dictionary entry becomes a parameter named by its key, with its database type inferred
        /// from the value by AddWithValue.
        /// </summary>
        public ProviderResult ExecuteQuery(IDbConnection conn, string sql, Dictionary<string, object> parameters)
        {
            var result = new ProviderResult();
            using (var sqlCommand = new global::Npgsql.NpgsqlCommand())
            {
                try
                {
                    sqlCommand.CommandText = sql;
                    if (!parameters.IsEmpty())
                    {
                        foreach (var kv in parameters)
                        {
                            sqlCommand.Parameters.AddWithValue(kv.Key, kv.Value);
                        }
                    }
                    // The SQL is logged before the connection is attached and opened, so it still
                    // shows in the log when opening fails.
                    if (Settings.DebugSql)
                        DebugCommand(sqlCommand);
                    sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)conn;
                    if (conn.State != ConnectionState.Open)
                        conn.Open();
                    sqlCommand.ExecuteNonQuery();
                    result.Set(true);
                    return result;
                }
                catch (Exception ex)
                {
                    result.Ex = ex;
                    result.OK = false;
                    result.Error = ex.Message;
                    result.Sql = sqlCommand.CommandText;
                    return result;
                }
            }
        }


        /// <summary>
        /// Gets the last modification time from the field of the lastmod index
        /// </summary>
        public virtual DateTime TableModifiedDateTime(IDbConnection conn, iMetaDataTable MetaData)
        {
            // Starts from the in-memory last update time and returns the later of that time and
            // the newest value in the first column of the table's "<name>_ix_lastmod" index. For a
            // table "Orders" it looks up the index "Orders_ix_lastmod" and runs SELECT MAX over
            // that column on "Orders". A table with no indexes, without that index or with an
            // empty one returns the in-memory time, and so does any error, which is only logged.
            var value = MetaData.LastUpdateTime;
            using (var sqlCommand = new global::Npgsql.NpgsqlCommand())
            {
                try
                {
                    sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)conn;
                    if (conn.State != ConnectionState.Open)
                        conn.Open();
                    if (MetaData.Indexes.Count > 0)
                    {
                        var index = MetaData.Indexes[MetaData.Name + "_ix_lastmod"];
                        if (index is not null && index.Count > 0)
                        {
                            sqlCommand.CommandText = $"SELECT MAX({index.List[0].Name}) as fixeddt FROM \"{MetaData.Name}\"";
                            if (Settings.DebugSql)
                                DebugCommand(sqlCommand);
                            using (var reader = sqlCommand.ExecuteReader(CommandBehavior.Default))
                            {
                                if (reader.Read())
                                {
                                    var ts = (reader.GetFixedValue("fixeddt")).To<DateTime?>();
                                    // A null MAX, as from an empty table, leaves the in-memory
                                    // time unchanged.
                                    value = (ts.HasValue && ts > value) ? ts.Value : value;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, ex.Message);
                }
            }
            return value;
        }

        /// <summary>
        /// Update function
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="MetaData"></param>
        /// <param name="conditions"></param>
        /// <param name="values"></param>
        /// <returns>
        /// Returns true if executed well
        /// </returns>
        public virtual ProviderResult Update(IDbConnection conn, QueryCommandTimeout commandTimeout,
            iMetaDataTable MetaData, ConditionCollection conditions, FieldValueCollection values)
        {
            // Wraps the table and conditions into a query, so both update paths share the
            // query-based overload.
            var qp = new QueryParameters()
            {
                Table = MetaData,
                Conditions = conditions
            };
            return Update(conn, commandTimeout, Query.Create(qp), values);
        }

        /// <summary>
        /// Runs the update built by PostgresUpdateCommand and reports the affected rows. On success
        /// it sets the table's last update time, which TableModifiedDateTime then takes into
        /// account. Failures during execution are logged and returned together with the SQL text
        /// rather than thrown; an exception from BuildCommand is not caught.
        /// </summary>
        public virtual ProviderResult Update(IDbConnection connection, QueryCommandTimeout commandTimeout,
            Query query, FieldValueCollection values)
        {
            var result = new ProviderResult();
            var c = new PostgresUpdateCommand(this, query, values);
            using (var sqlCommand = c.BuildCommand())
            {
                try
                {
                    UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                    sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                    if (query.SqlDebug || Settings.DebugSql)
                        DebugCommand(sqlCommand);
                    if (connection.State != ConnectionState.Open)
                        connection.Open();
                    result.AffectedRows = sqlCommand.ExecuteNonQuery();
                    result.OK = true;
                    query.Table.SetLastUpdateTime();
                    return result;
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, ex.Message);
                    result.Sql = sqlCommand.CommandText;
                    result.Set(ex);
                    return result;
                }
            }
        }

        /// <summary>
        /// Delete a record from database with a command timeout than default
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public virtual ProviderResult Delete(IDbConnection connection, QueryCommandTimeout commandTimeout,
            Query query)
        {
            // Forwards with debug on when either the query or the settings ask for it.
            return Delete(connection, commandTimeout, query.Table, query.Conditions, query.SqlDebug || Settings.DebugSql);
        }

        /// <summary>
        /// Forwards with debug off; the DebugSql setting still applies inside.
        /// </summary>
        public virtual ProviderResult Delete(IDbConnection connection,
            QueryCommandTimeout commandTimeout,
            iMetaDataTable metaDataTable, ConditionCollection conditions)
        {
            return Delete(connection, commandTimeout, metaDataTable, conditions, false);
        }

        /// <summary>
        /// Deletes rows only when there is at least one condition; an empty condition collection
        /// returns a failed result instead of running a DELETE over the whole table. On success the
        /// affected row count is returned and the table's last update time is set. Exceptions from
        /// building the command or setting the timeout propagate, while those from executing it are
        /// returned in the result.
        /// </summary>
        protected virtual ProviderResult Delete(IDbConnection connection, QueryCommandTimeout commandTimeout,
            iMetaDataTable metaDataTable, ConditionCollection conditions, bool debug)
        {
            var result = new ProviderResult();
            if (conditions.Count > 0)
            {
                var queryParameters = new QueryParameters();
                queryParameters.Table = metaDataTable;
                queryParameters.Conditions = conditions;
                var deleteCommand = new PostgresDeleteCommand(Query.Create(queryParameters));
                using (var sqlCommand = deleteCommand.BuildCommand())
                {
                    UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                    try
                    {
                        sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                        if (connection.State != ConnectionState.Open)
                            connection.Open();
                        if (debug || Settings.DebugSql)
                            DebugCommand(sqlCommand);
                        result.AffectedRows = sqlCommand.ExecuteNonQuery();
                        result.OK = true;
                        metaDataTable.SetLastUpdateTime();
                        return result;
                    }
                    catch (Exception ex)
                    {
                        result.Set(ex);
                        result.Sql = sqlCommand.CommandText;
                        return result;
                    }
                }
            }
            result.Error = "DELETE without conditions is not allowed";
            result.OK = false;
            return result;
        }

        /// <summary>
        /// Saves the changed values of one row, matched by its primary key. When nothing is dirty
        /// it reports success without touching the database. Errors are logged together with the
        /// SQL, if it was already built, and stored in the result.
        /// </summary>
        protected override void SqlUpdate(IDbConnection connection, QueryCommandTimeout commandTimeout,
            iMetaDataTable metaData, FieldValueCollection values, ProviderResult result)
        {
            try
            {
                if (!values.IsDirty)
                {
                    result.OK = true;
                    return;
                }
                var query = new Query();
                query.Table = metaData;
                // The WHERE condition takes the primary key value from values, so the collection
                // must contain the key field; if that lookup fails, the catch turns the exception
                // into a failed result.
                query.Conditions.Add(
                    new Condition(metaData.PrimaryKey, ConditionType.Equal,
                      values[metaData.PrimaryKey].Value)
                    );
                var command = new PostgresUpdateCommand(this, query, values);
                using (var sqlCommand = command.BuildCommand())
                {
                    sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                    if (connection.State != ConnectionState.Open)
                        connection.Open();
                    UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                    if (Settings.DebugSql)
                        DebugCommand(sqlCommand);
                    // The SQL is recorded before execution, so the catch can log it when
                    // ExecuteNonQuery throws.
                    result.Sql = sqlCommand.CommandText;
                    result.AffectedRows = sqlCommand.ExecuteNonQuery();
                    result.OK = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, $"Save exception={ex.Message}\nSql={result.Sql}");
                result.Set(ex);
            }
        }

        /// <summary>
        /// Inserts one row and, for an automatically numbered primary key without a default, reads
        /// back the generated id. There is no try block here, so errors reach the caller rather
        /// than the result.
        /// </summary>
        protected override void SqlInsert(IDbConnection connection, QueryCommandTimeout commandTimeout,
            iMetaDataTable metaData, FieldValueCollection values, ProviderResult result)
        {
            // Default values are filled in before the insert command is built, so they become part
            // of the statement.
            SetDefaultValues(metaData, values);
            var command = new PostgresInsertCommand(this, metaData, values);
            var addIdentity = false;
            using (var sqlCommand = command.BuildCommand())
            {
                sqlCommand.Connection = (global::Npgsql.NpgsqlConnection)connection;
                UpdateCommandTimeout(connection, sqlCommand, commandTimeout);
                var PkField = metaData.PrimaryKey;
                // lastval() returns the value most recently produced by any sequence in this
                // session, which after a plain insert is the key just assigned. Keys that have
                // their own default skip this step.
                if (PkField != null && PkField.Automatically && PkField.GetDefault == null)
                {
                    sqlCommand.CommandText += "; SELECT lastval();";
                    addIdentity = true;
                }

                if (connection.State != ConnectionState.Open)
                    connection.Open();
                if (Settings.DebugSql)
                    DebugCommand(sqlCommand);
                result.Sql = sqlCommand.CommandText;
                var lastId = sqlCommand.ExecuteScalar();
                // A key with no value in the collection has nothing to take the returned id.
                if (addIdentity && values[metaData.PrimaryKey] != null)
                {
                    var field = values[metaData.PrimaryKey];
                    // A key that the caller already set keeps its value. Only a null key takes the
                    // returned id, and it is then marked clean because its value came from the
                    // database.
                    if (values[metaData.PrimaryKey].isNull)
                    {
                        field.SetValueAsType(lastId);
                        field.IsDirty = false;
                        if (Settings.DebugSql)
                            Logger?.LogInformation($"Identity={values[metaData.PrimaryKey]}");
                    }
                    // SetDataSourceValue runs for the key field whether or not it was just filled.
                    SetDataSourceValue(field);
                }
                // After the insert every value is marked clean.
                values.ResetDirty();
                result.OK = true;
                return;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="condition"></param>
        /// <exception cref="System.Exception">
        /// Condition unknown
        /// </exception>
        /// <returns></returns>
        public virtual string ConditionTypeToString(ConditionType condition)
        {
            // Translates a condition type into its SQL operator. Word operators carry surrounding
            // spaces so they can sit directly between operands, as "a" + " LIKE " + "b" gives "a
            // LIKE b", while symbolic operators need none. Regex and RegexNot use PostgreSQL's
            // case-insensitive match operators. Null and IsNull give the same text, as do NotNull
            // and IsNotNull, and any other value throws.
            var result = "";
            switch (condition)
            {
                case ConditionType.Like:
                    result = " LIKE ";
                    break;
                case ConditionType.Equal:
                    result = "=";
                    break;
                case ConditionType.NotEqual:
                    result = "<>";
                    break;
                case ConditionType.Greater:
                    result = ">";
                    break;
                case ConditionType.GreaterOrEqual:
                    result = ">=";
                    break;
                case ConditionType.Lower:
                    result = "<";
                    break;
                case ConditionType.LowerOrEqual:
                    result = "<=";
                    break;
                case ConditionType.NotIn:
                    result = " NOT IN ";
                    break;
                case ConditionType.In:
                    result = " IN ";
                    break;
                case ConditionType.IsNull:
                case ConditionType.Null:
                    result = " IS NULL ";
                    break;
                case ConditionType.IsNotNull:
                case ConditionType.NotNull:
                    result = " IS NOT NULL ";
                    break;
                case ConditionType.Regex:
                    result = " ~* ";
                    // https://www.postgresql.org/docs/11/functions-matching.html
                    break;
                case ConditionType.RegexNot:
                    result = " !~* ";
                    // https://www.postgresql.org/docs/8.3/functions-matching.html
                    break;
                default:
                    throw new Exception("Condition unknown");
            }
            return result;
        }

        /// <summary>
        /// Index provider
        /// </summary>
        public iDBProviderIndexes IndexProvider => this;

        /// <summary>
        /// Set once in the constructor, to a PostgresTableIndexer bound to this provider.
        /// </summary>
        public iDBProviderIndexHandler Indexes { get; private set; }
        /// <summary>
        /// Forwards to the index handler.
        /// </summary>
        public MetaDataIndexCollection GetIndexes(IDbConnection conn, iMetaDataTable imdt)
        {
            return Indexes.GetIndexes(conn, imdt);
        }

        /// <summary>
        /// Metadata describing information_schema.tables; GetSchemaTables and GetTableNames query
        /// through it, filtering on catalog, schema and type and reading table_name.
        /// </summary>
        public static readonly iMetaDataTable InformationSchemaTables =
            new MetaDataTable("INFORMATION_SCHEMA", "TABLES")
            .Add("table_catalog", typeof(string))
            .Add("table_schema", typeof(string))
            .Add("table_name", typeof(string))
            .Add("table_type", typeof(string))
            ;

        /// <summary>
        /// Metadata describing information_schema.columns. GetSchemaTable selects through it, and
        /// GetSchema reads column_name, character_maximum_length, numeric_precision, is_nullable,
        /// data_type, is_identity and identity_generation from each row.
        /// </summary>
        public static readonly iMetaDataTable InformationSchemaColumn =
            new MetaDataTable("INFORMATION_SCHEMA", "COLUMNS")
            .Add("table_catalog", typeof(string))
            .Add("table_schema", typeof(string))
            .Add("table_name", typeof(string))
            .Add("column_name", typeof(string))
            .Add("ordinal_position", typeof(int))
            .Add("column_default", typeof(bool))
            .Add("is_nullable", typeof(bool))
            .Add("data_type", typeof(int))
            .Add("character_maximum_length", typeof(int))
            .Add("character_octet_length", typeof(int))
            .Add("numeric_precision", typeof(int))
            .Add("numeric_precision_radix", typeof(int))
            .Add("numeric_scale", typeof(int))
            .Add("interval_type", typeof(string))
            .Add("interval_precision", typeof(string))
            .Add("character_set_catalog", typeof(string))
            .Add("character_set_name", typeof(string))
            .Add("collation_catalog", typeof(string))
            .Add("collation_schema", typeof(string))
            .Add("domain_catalog", typeof(string))
            .Add("domain_schema", typeof(string))
            .Add("domain_name", typeof(string))
            .Add("udt_catalog", typeof(string))
            .Add("udt_schema", typeof(string))
            .Add("udt_name", typeof(string))
            .Add("scope_catalog", typeof(string))
            .Add("scope_schema", typeof(string))
            .Add("scope_name", typeof(string))
            .Add("maximum_cardinality", typeof(string)) // I don't know the type name that could be set. If anyone use it, check the data type
            .Add("dtd_identifier", typeof(int))
            .Add("is_self_referencing", typeof(bool))
            .Add("is_identity", typeof(bool))
            .Add("identity_generation", typeof(string))     //ALWAYS | BY DEFAULT | null
            .Add("identity_start", typeof(string))          // I don't know the type name that could be set. If anyone use it, check the data type
            .Add("identity_increment", typeof(string))      // I don't know the type name that could be set. If anyone use it, check the data type
            .Add("identity_maximum", typeof(string))        // I don't know the type name that could be set. If anyone use it, check the data type
            .Add("identity_minimum", typeof(string))        // I don't know the type name that could be set. If anyone use it, check the data type
            .Add("identity_cycle", typeof(string))
            .Add("is_generated", typeof(string))            // ALWAYS | ...
            .Add("generation_expression", typeof(string))   // I don't know the type name that could be set. If anyone use it, check the data type
            .Add("is_updatable", typeof(string))
            ;

        public static readonly iMetaDataTable InformationSchemaStatistics = new MetaDataTable("INFORMATION_SCHEMA", "STATISTICS")
            .Add("TABLE_CATALOG", typeof(string))
            .Add("TABLE_SCHEMA", typeof(string))
            .Add("TABLE_NAME", typeof(string))
            .Add("NON_UNIQUE", typeof(bool))
            .Add("INDEX_SCHEMA", typeof(string))
            .Add("INDEX_NAME", typeof(string))
            .Add("SEQ_IN_INDEX", typeof(ulong))
            .Add("COLUMN_NAME", typeof(string))
            .Add("COLLATION", typeof(string))
            .Add("CARDINALITY", typeof(ulong))
            .Add("SUB_PART", typeof(ulong))
            .Add("PACKED", typeof(string))
            .Add("NULLABLE", typeof(string))
            .Add("INDEX_TYPE", typeof(string))
            .Add("COMMENT", typeof(string))
            .Add("INDEX_COMMENT", typeof(string))
            ;


        /// <summary>
        /// Maps an information_schema data_type name, lower-cased first, to the CLR type used in
        /// metadata. Extension types such as pgvector's vector are reported as "USER-DEFINED" and
        /// map to OrmUserDefinedField. A name not listed throws OrmDataTypeNotImplementedException,
        /// and that makes GetSchema fail for the whole table.
        /// </summary>
        protected virtual Type GetFieldType(string dataType)
        {
            switch (dataType.ToLower())
            {
                case "vector":
                    return typeof(Vector);
                case "varbit":
                case "bool":
                case "boolean":
                case "bit": return typeof(bool);
                case "float8":
                case "json":
                case "numeric":
                case "decimal":
                case "xml":
                case "double precision": return typeof(decimal);
                case "float4":
                case "double":
                case "real": return typeof(double);
                case "bigint":
                case "int8":
                case "serial8": return typeof(long);
                case "int2":
                case "smallint":
                case "int4":
                case "serial2":
                case "serial4":
                case "integer":
                case "int":
                    if (dataType.Contains("unsigned"))
                        return typeof(uint);
                    else
                        return typeof(int);
                case "timetz":
                case "date":
                case "timestamptz":
                case "timestamp":
                case "timestamp with time zone":
                    // Dates, times and timestamps map to nullable DateTime.
                    return typeof(DateTime?);
                case "char":
                case "text":
                case "varchar":
                case "character":
                case "character varying":
                    return typeof(string);
                case "uuid":
                    return typeof(Guid);
                case "user-defined":
                    return typeof(OrmUserDefinedField);
                default:
                    throw new OrmDataTypeNotImplementedException(dataType);
            }

        }

        /// <summary>
        /// Reads the column rows for one table in the public schema of the current database,
        /// ordered by ordinal position, so fields come back in declaration order.
        /// </summary>
        protected virtual List<Dictionary<iMetaDataField, object>> GetSchemaTable(IDbConnection connection, string tablename)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            var query = new Query()
                .SetTable(InformationSchemaColumn)
                .AddCondition(new Condition(InformationSchemaColumn["table_catalog"], ConditionType.Equal, DatabaseName))
                .AddCondition(new Condition(InformationSchemaColumn["table_schema"],
                    ConditionType.Equal, "public"))
                .AddCondition(new Condition(InformationSchemaColumn["table_name"], ConditionType.Equal, tablename))
                .AddOrder(InformationSchemaColumn["ordinal_position"]);
            return FetchData(connection, query);
        }

        /// <summary>
        /// Uses the same catalog and public-schema filter, limited to base tables, which leaves
        /// views out.
        /// </summary>
        protected virtual List<Dictionary<iMetaDataField, object>> GetSchemaTables(IDbConnection connection)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            var query = new Query()
                .SetTable(InformationSchemaTables)
                .AddCondition(new Condition(InformationSchemaTables["table_catalog"], ConditionType.Equal, DatabaseName))
                .AddCondition(new Condition(InformationSchemaTables["table_schema"],
                    ConditionType.Equal, "public"))
                .AddCondition(new Condition(InformationSchemaTables["table_type"], ConditionType.Equal, "BASE TABLE"));
            return FetchData(connection, query);
        }

        /// <summary>
        /// Rebuilds table metadata from the live database. The table is cleared first, then one
        /// field is added per column. If no columns come back, null is returned and the passed
        /// table stays empty. Exceptions are logged and rethrown.
        /// </summary>
        public virtual iMetaDataTable GetSchema(IDbConnection connection, iMetaDataTable table)
        {
            if (string.IsNullOrEmpty(table?.Name))
                throw new Exception("Missing table of tablename");
            // A table without a provider is bound to this one before anything is read.
            if (table.Provider == null)
                table.Provider = this;
            try
            {
                table.Clear();
                var fields = GetSchemaTable(connection, table.Name);
                if (fields.IsEmpty())
                    return null;
                {
                    var fColumn = InformationSchemaColumn["column_name"];
                    var fCharLength = InformationSchemaColumn["character_maximum_length"];
                    var fPrecision = InformationSchemaColumn["numeric_precision"];
                    var fIsNullable = InformationSchemaColumn["is_nullable"];
                    var fDataType = InformationSchemaColumn["data_type"];
                    var fIdentityGeneration = InformationSchemaColumn["identity_generation"];
                    var fIdentity = InformationSchemaColumn["is_identity"];
                    foreach (var dictionary in fields)
                    {
                        ulong length = 0;
                        var metaDataField = new MetaDataField(dictionary[fColumn].ToString(), typeof(string));
                        // Length comes from character_maximum_length for character columns and
                        // otherwise from numeric_precision, so VARCHAR(50) gives 50 and an integer
                        // column gives its precision, 32. When neither value parses, Length is not
                        // set here.
                        if (ulong.TryParse(dictionary[fCharLength].ToString(), out length))
                            metaDataField.Length = length;
                        else if (ulong.TryParse(dictionary[fPrecision].ToString(), out length))
                            metaDataField.Length = length;
                        // information_schema reports is_nullable as YES or NO; anything that does
                        // not convert to YES sets NotNull.
                        metaDataField.NotNull = ConvertValue.To<SchemaBoolean?>(dictionary[fIsNullable]) != SchemaBoolean.YES;
                        // The field starts out as a string and takes the mapped type; GetFieldType
                        // throws, rather than returning null, for names it does not know.
                        var fieldType = GetFieldType(dictionary[fDataType].ToString());
                        if (fieldType != null)
                            metaDataField.FieldType = fieldType;
                        table.Add(metaDataField);
                        var valIdentity = dictionary[fIdentity].ToString();
                        // An identity column is marked as the primary key.
                        if (ConvertValue.To<SchemaBoolean?>(valIdentity) == SchemaBoolean.YES)
                            metaDataField.PrimaryKey = true;
                        var valIdentityGeneration = dictionary[fIdentityGeneration].ToString();
                        // Only ALWAYS marks the field as automatic; any other identity_generation
                        // value matches no case and leaves the field as it is.
                        switch (ConvertValue.To<SchemaIdentityGeneration?>(valIdentityGeneration))
                        {
                            case SchemaIdentityGeneration.ALWAYS:
                                metaDataField.Automatically = true;
                                break;
                        }
                    }
                }

                // Indexes are reloaded once all fields exist, through the table's own
                // RefreshIndexes.
                table.RefreshIndexes(connection);
                return table;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the names of the base tables in the public schema of the current database, using
        /// the same filter as GetSchemaTables.
        /// </summary>
        public string[] GetTableNames(IDbConnection connection)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            var query = new Query()
                .SetTable(InformationSchemaTables)
                .AddCondition(new Condition(InformationSchemaTables["table_catalog"], ConditionType.Equal, DatabaseName))
                .AddCondition(new Condition(InformationSchemaTables["table_schema"],
                    ConditionType.Equal, "public"))
                .AddCondition(new Condition(InformationSchemaTables["table_type"], ConditionType.Equal, "BASE TABLE"));
            var r = FetchData(connection, query);
            return r.Select(r => (string)r[InformationSchemaTables["table_name"]]).ToArray();
        }

        /// <summary>
        /// Drop table from metadata
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="metaData"></param>
        /// <returns></returns>
        public virtual ProviderResult DropTable(IDbConnection connection, iMetaDataTable metaData)
        {
            // Schema changes are refused entirely while DisableSchemaUpdates is set, before any
            // connection work.
            if (DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            if (connection.State != ConnectionState.Open)
                connection.Open();
            // A system table is refused with an exception, not with a failed result.
            if (metaData.SystemTable)
                throw new DroppingSystemTablesNotAllowedOrmException(metaData);
            // The name is quoted, so its case is kept, and IF EXISTS makes dropping a missing
            // table succeed.
            return ExecuteQuery(connection, "DROP TABLE IF EXISTS \"" + metaData.Name + "\"");
        }

        /// <summary>
        /// Create the table
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="metaData"></param>
        /// <param name="drop"></param>
        /// <returns>
        /// Returns true when OK
        /// </returns>
        public virtual ProviderResult CreateTableFromMetaData(IDbConnection connection, iMetaDataTable metaData, bool drop)
        {
            if (DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            if (connection.State != ConnectionState.Open)
                connection.Open();
            // The drop's own result is discarded; only the result of CREATE TABLE is returned.
            if (drop)
                DropTable(connection, metaData);
            if (metaData.Count > 0)
            {
                int i = 0;
                var sqlCreateTable = new StringBuilder();
                // The table name is not quoted, so PostgreSQL folds it to lower case, while
                // GetSqlField quotes each column name. For table t with an Int32 primary key Id
                // and a nullable 50-character string Name, the text is CREATE TABLE t ("Id"
                // INTEGER PRIMARY KEY GENERATED ALWAYS AS IDENTITY ,\n"Name" VARCHAR(50) NULL
                // COLLATE utf8_ci).
                sqlCreateTable.Append("CREATE TABLE ").Append(metaData.Name).Append(" (");
                foreach (var imdf in metaData)
                {
                    // Reserved words are checked while the statement is built and before any SQL
                    // is sent, so one bad name stops the whole table.
                    if (ReservedWords.Any(w => string.Equals(w, imdf.Name, StringComparison.OrdinalIgnoreCase)))
                        throw new Exception("Fieldname " + imdf.Name + " is a reserved word");
                    // A separator goes before every field except the first.
                    if (i++ > 0)
                        sqlCreateTable.Append(",\n");
                    sqlCreateTable.Append(GetSqlField(imdf));
                }
                sqlCreateTable.Append(")");
                return ExecuteQuery(connection, sqlCreateTable.ToString());
            }
            // A table without fields is reported as a failed result and never sent to the server.
            var result = new ProviderResult(false);
            result.OK = false;
            result.Error = "No fields available to create a table";
            return result;
        }

        /// <summary>
        /// Rename a field in database
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="mdt"></param>
        /// <param name="field"></param>
        /// <param name="newName"></param>
        /// <returns>
        /// True when OK
        /// </returns> 
        public virtual ProviderResult MetaDataFieldRename(IDbConnection conn, iMetaDataTable mdt, iMetaDataField field, string newName)
        {
            if (DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            // Only the new name is validated, and the table name, old name and new name all go
            // into the statement unquoted.
            if (!ValidateFieldNameAllowed(newName))
                throw new OrmFieldNameNotAllowedException(newName);
            string sql = string.Format("ALTER TABLE {0} RENAME COLUMN {1} TO {2}", mdt.Name, field.Name, newName);
            return ExecuteQuery(conn, sql);
        }

        /// <summary>
        /// Add a field in database
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="mdt"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public virtual ProviderResult MetaDataAddField(IDbConnection conn, iMetaDataTable mdt, iMetaDataField field)
        {
            if (DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            if (!ValidateFieldNameAllowed(field))
                throw new OrmFieldNameNotAllowedException(field);
            // A field already present under that name is altered instead of added, so this call
            // also updates an existing field's definition.
            if (mdt.Contains(field.Name))
                return MetaDataAlterField(conn, mdt, field);
            // Indexes are on here, so a new primary key field gets its PRIMARY KEY clause.
            var sql = string.Format("ALTER TABLE {0} ADD {1}", mdt.Name, GetSqlField(field));
            if (Settings.DebugSql)
                Logger?.LogInformation($"sql=" + sql);
            var pr = ExecuteQuery(conn, sql);
            // The field is added to the metadata whatever the ALTER result was.
            mdt.Add(field);
            return pr;
        }

        /// <summary>
        /// Emits statements only for what differs between the stored field and the requested one:
        /// SET or DROP NOT NULL when the null rule changes, and a TYPE change when the normalized
        /// type differs or, for strings, the length does. Both statements go into one command text.
        /// A string column c going from length 50 to 100 gives "ALTER TABLE t ALTER COLUMN c TYPE
        /// VARCHAR(100) COLLATE utf8_ci;".
        /// </summary>
        public virtual ProviderResult MetaDataAlterField(IDbConnection connection, iMetaDataTable mdt, iMetaDataField field)
        {
            if (DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            if (!ValidateFieldNameAllowed(field))
                throw new OrmFieldNameNotAllowedException(field);
            // The stored field is looked up by name in mdt, so it must already exist there, which
            // is the only case in which MetaDataAddField calls this method.
            var destField = mdt[field.Name];
            var sql = new StringBuilder();
            if (destField.NotNull != field.NotNull)
            {
                if (field.NotNull)
                    sql.AppendFormat("ALTER TABLE {0} ALTER COLUMN {1} SET NOT NULL;\n", mdt.Name, field.Name);
                else
                    sql.AppendFormat("ALTER TABLE {0} ALTER COLUMN {1} DROP NOT NULL;\n", mdt.Name, field.Name);
            }
            var destType = destField.FieldType.NormalizeFieldType();
            if (destType != field.FieldType.NormalizeFieldType()
                || (destType == typeof(string) && destField.Length != field.Length)
                )
            {
                sql.AppendFormat("ALTER TABLE {0} ALTER COLUMN {1} TYPE {2};", mdt.Name, field.Name, GetSqlFieldTypeDefinition(field, false));
            }

            return ExecuteQuery(connection, sql.ToString());
        }

        /// <summary>
        /// Maps a field to the storage type family used for comparisons and DDL. Enum fields count
        /// as int. Byte, sbyte and both 16-bit types become Int16, matching the INT2 column type,
        /// and unsigned types share the signed type of their size. Guid and Vector pass through,
        /// and any other type throws NotImplementedException.
        /// </summary>
        public virtual Type NormalizeTypeFieldType(iMetaDataField field)
        {
            if (field.IsEnum)
                return typeof(int);
            var t = field.FieldType.NormalizeFieldType();
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean:
                    return typeof(bool);
                case TypeCode.DateTime:
                    return typeof(DateTime);
                case TypeCode.Decimal:
                    return typeof(decimal);
                case TypeCode.Single:
                case TypeCode.Double:
                    return typeof(double);
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                    return typeof(Int16);
                case TypeCode.Int32:
                case TypeCode.UInt32:
                    return typeof(Int32);
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return typeof(Int64);
                case TypeCode.Char:
                case TypeCode.String:
                    return typeof(string);
                case TypeCode.Object:
                    if (t == typeof(Guid))
                        return t;
                    if (t == typeof(Vector))
                        return t;
                    throw new NotImplementedException();
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Drop a field from database
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="imdt"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public virtual ProviderResult MetaDataDropField(IDbConnection conn, iMetaDataTable imdt, iMetaDataField field)
        {
            // Refused while DisableSchemaUpdates is set. The column name is quoted and the table
            // name is not.
            if (DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            var sql = string.Format("alter table {0} DROP COLUMN \"{1}\"", imdt.Name, field.Name);
            if (Settings.DebugSql) Log($"sql=" + sql);

            return ExecuteQuery(conn, sql);
        }

        /// <summary>
        /// Drop a list of fields from database
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="imdt"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        public virtual ProviderResult MetaDataDropField(IDbConnection conn, iMetaDataTable imdt, MetaDataFieldCollection fields)
        {
            // Refused while DisableSchemaUpdates is set, like every other schema change here.
            if (DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            var sb = new StringBuilder();
            // Every field is checked for membership before any SQL runs, so one unknown field
            // aborts the whole drop. Fields a and b on table t give one statement: ALTER TABLE t
            // DROP COLUMN "a", DROP COLUMN "b".
            foreach (var f in fields)
            {
                if (!imdt.Contains(f))
                    throw new Exception("Field " + f.StrongName + " not a member of table " + imdt.Name);
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(string.Format("DROP COLUMN \"{0}\"", f.Name));
            }
            // The ALTER TABLE prefix is inserted last, because the loop relies on sb.Length to
            // place the separating commas.
            sb.Insert(0, $"ALTER TABLE {imdt.Name} ");
            if (Settings.DebugSql)
                Log($"sql={sb}");
            return ExecuteQuery(conn, sb.ToString());
        }

        /// <summary>
        /// Get the field definition in string
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        protected virtual string GetSqlField(iMetaDataField field)
        {
            // Full definition, including the key and null clauses, as used by CREATE TABLE and
            // ADD.
            return GetSqlField(field, true);
        }

        protected virtual string GetSqlField(iMetaDataField field, bool UseIndexes)
        {
            var sqlField = new StringBuilder();
            // The name is quoted so its case is kept.
            sqlField.Append($"\"{field.Name}\" ");
            sqlField.Append(GetSqlFieldDefinition(field, UseIndexes));
            return sqlField.ToString();
        }

        /// <summary>
        /// Override point between the field name and its type text; by default the type definition
        /// is the whole definition.
        /// </summary>
        protected virtual string GetSqlFieldDefinition(iMetaDataField field, bool UseIndexes)
        {
            return GetSqlFieldTypeDefinition(field, UseIndexes);
        }

        /// <summary>
        /// Builds the column type and constraints. With UseIndexes false, as when altering a
        /// column, no PRIMARY KEY, NULL or NOT NULL clause is added.
        /// </summary>
        protected virtual string GetSqlFieldTypeDefinition(iMetaDataField field, bool UseIndexes)
        {
            var sqlField = new StringBuilder();
            // byIdentity marks the numeric types for which a primary key becomes an identity
            // column.
            bool byIdentity = false;
            if (field.IsEnum)
            {
                // Enums are stored as their integer values.
                sqlField.Append("integer");
            }
            else
            {
                switch (Type.GetTypeCode(NormalizeTypeFieldType(field)))
                {
                    case TypeCode.String:
                        // A Length above 400 gives TEXT; otherwise VARCHAR carries the length as
                        // declared.
                        if (field.Length > MaxLengthVarchar)
                            sqlField.Append("TEXT");
                        else
                            sqlField.Append($"VARCHAR({field.Length})");
                        break;
                    case TypeCode.Char:
                        sqlField.Append("VARCHAR(1)");
                        break;
                    case TypeCode.Boolean:
                        sqlField.Append("BOOLEAN");
                        break;
                    case TypeCode.DateTime:
                        // DateTime values are stored as timestamps with time zone.
                        sqlField.Append("TIMESTAMPTZ");
                        break;
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                        byIdentity = true;
                        sqlField.Append("INT2");
                        break;
                    case TypeCode.Decimal:
                        byIdentity = true;
                        sqlField.Append("DECIMAL(32,5)");
                        break;
                    case TypeCode.Single:
                    case TypeCode.Double:
                        byIdentity = true;
                        sqlField.Append("REAL");
                        break;
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                        byIdentity = true;
                        sqlField.Append("INTEGER");
                        break;
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                        byIdentity = true;
                        sqlField.Append("BIGINT");
                        break;
                    // Guid and Vector are tested against the field's declared type. Vector uses
                    // Length as its dimension count, so Length 3 gives VECTOR(3).
                    case TypeCode.Object:
                        if (field.FieldType == typeof(Guid))
                        {
                            sqlField.Append("UUID");
                        }
                        else if (field.FieldType == typeof(Vector))
                        {
                            sqlField.Append($"VECTOR({field.Length})");
                        }
                        else
                            throw new InvalidFieldTypeException(field.Name, field.FieldType);
                        break;
                    default:
                        throw new InvalidFieldTypeException(field.Name, field.FieldType);
                }
            }


            // A numeric primary key becomes an identity generated always, which PostgreSQL fills
            // itself and SqlInsert reads back through lastval(); a Guid or string key gets a plain
            // PRIMARY KEY. Primary keys get no NOT NULL clause here, because PRIMARY KEY already
            // implies it. A 32-bit key gives "INTEGER PRIMARY KEY GENERATED ALWAYS AS IDENTITY ".
            if (UseIndexes && field.PrimaryKey && byIdentity)
                sqlField.Append(" PRIMARY KEY GENERATED ALWAYS AS IDENTITY ");
            else if (UseIndexes && field.PrimaryKey)
                sqlField.Append(" PRIMARY KEY ");
            // ALTER COLUMN ... TYPE takes no NULL or NOT NULL; MetaDataAlterField changes that apart.
            else if (!UseIndexes) { }
            else if (field.NotNull || field.PrimaryKey)
                sqlField.Append(" NOT NULL");
            else
                sqlField.Append(" NULL");


            // The collation comes after all other clauses and applies only to string and char
            // fields.
            var ft = Type.GetTypeCode(NormalizeTypeFieldType(field));
            if (ft == TypeCode.Char || ft == TypeCode.String)
                sqlField.Append($" COLLATE {DefaultCollate}");
            return sqlField.ToString();

        }

        /// <summary>
        /// Maps a join condition to its SQL operator. Like and NotLike become the case-insensitive
        /// regex operators ~* and !~*, not LIKE, and any value not listed falls through the shared
        /// default label to "=".
        /// </summary>
        public static string JoinConditionToString(eJoinCondition jc)
        {
            switch (jc)
            {
                case eJoinCondition.Like:
                    return "~* ";
                case eJoinCondition.NotLike:
                    return "!~* ";
                case eJoinCondition.NotEqual:
                    return "!=";
                default:
                case eJoinCondition.Equal:
                    return "=";
            }
        }

        /// <summary>
        /// The explicit interface members forward to the base class, so the interface exposes the
        /// base values.
        /// </summary>
        string iDBProvider.ParameterSymbol => base.ParameterSymbol;

        IProviderFeatures iDBProvider.Features
        {
            get => base.Features;
            set => base.Features = value;
        }
        ILogger iDBProvider.Logger
        {
            get => base.Logger;
            set => base.Logger = value;
        }

        void iDBProvider.Log(string Message) => base.Log(Message);

        /// <summary>
        /// Used to read YES values from information_schema; only YES is declared, because the code
        /// only tests for it.
        /// </summary>
        public enum SchemaBoolean
        {
            YES,
        }

        /// <summary>
        /// Used to read identity_generation, where only ALWAYS is tested.
        /// </summary>
        public enum SchemaIdentityGeneration
        {
            ALWAYS,
        }
    }
}
