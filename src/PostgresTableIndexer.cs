/*
 * Reads and changes the PostgreSQL indexes of a table described by metadata. GetIndexes reads the
 * system catalogs, which give one row per indexed column, and merges those rows into MetaDataIndex
 * entries whose names have the table prefix removed. Add and Drop put the table prefix back and
 * run CREATE INDEX or DROP INDEX, and they do nothing for primary-key indexes. The overloads
 * without a connection get one from the provider and dispose it afterwards. Add and Drop throw
 * while DisableSchemaUpdates is set, and errors from the statement itself come back in the
 * ProviderResult.
 */
using System.Data;
using System.Text;
using Npgsql;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Exceptions;
using QuaraNo.Common.Extensions;

namespace QuaraNo.Orm.Npgsql;

public class PostgresTableIndexer : iDBProviderIndexHandler {
    private PostgresProvider _provider;

    public PostgresTableIndexer(PostgresProvider provider) {
        _provider = provider;
    }

    public MetaDataIndexCollection? GetIndexes(iMetaDataTable imdt) {
        using IDbConnection conn = _provider.DbConnection;
        return GetIndexes(conn, imdt);
    }

    /// <summary>
    /// {0} is the table name, compared as a case-sensitive literal, and relkind 'r' keeps only
    /// ordinary tables. array_position orders each index's columns by their position in the index
    /// key.
    /// </summary>
    const string GetIndexesQuery="select " +
        "    t.relname as table_name, " +
        "    i.relname as index_name, " +
        "    a.attname as column_name, " +
        "    ix.indisunique as is_unique " +
        "from " +
        "    pg_class t, " +
        "    pg_class i, " +
        "    pg_index ix, " +
        "    pg_attribute a " +
        "where " +
        "    t.oid = ix.indrelid " +
        "    and i.oid = ix.indexrelid " +
        "    and a.attrelid = t.oid " +
        "    and a.attnum = ANY(ix.indkey) " +
        "    and t.relkind = 'r' " +
        "    and t.relname = '{0}' order by " +
        "    t.relname, " +
        "    i.relname, " +
        "    array_position(ix.indkey, a.attnum);";

    protected virtual List<PostgresIndexModel> GetIndexFromDb(IDbConnection connection, iMetaDataTable imdt) {
        // These fields name the result columns, so FetchWithCallback can hand each row over as
        // values keyed by these field objects.
        MetaDataField tableName = new MetaDataField("table_name", typeof(string));
        MetaDataField indexName = new MetaDataField("index_name", typeof(string));
        MetaDataField columnName = new MetaDataField("column_name", typeof(string));
        MetaDataField isUnique = new MetaDataField("is_unique", typeof(bool));

        Dictionary<string, iMetaDataField> mdts = new Dictionary<string, iMetaDataField>() {
            { tableName.Name, tableName },
            { indexName.Name, indexName },
            { columnName.Name, columnName },
            { isUnique.Name, isUnique }
        };
        List<PostgresIndexModel> result=new List<PostgresIndexModel>();
       
        // The callback runs once for each row and appends one model per indexed column.
        _provider.FetchWithCallback(
            connection, 
            (QueryCommandTimeout)1,
            string.Format(GetIndexesQuery,imdt.Name?.Replace("'", "''")),
            mdts, 
            new FetchDelegate((int number, Dictionary<iMetaDataField, object?> values) => {
                result.Add(new PostgresIndexModel()
                {
                    TableName = values.ByField<string>(tableName),
                    IndexName = values.ByField<string>(indexName),
                    ColumnName = values.ByField<string>(columnName),
                    IsUnique = values.ByField<bool>(isUnique)
                });
            })
        );
        return result;
    }

    public MetaDataIndexCollection? GetIndexes(IDbConnection connection, iMetaDataTable imdt) {
        // This stays null when the catalog returns no rows, so a table with no indexes gives null
        // and not an empty collection.
        MetaDataIndexCollection result = null;
        if (imdt == null || imdt.Count <= 0) {
            return null;
        }

        // The query returns one row per indexed column, so rows of the same index are merged by
        // name. Columns are added in the order the rows arrive, which is table, index name, then
        // key position.
        foreach (PostgresIndexModel indexFromDb in GetIndexFromDb(connection, imdt)) {
            if (result == null) {
                result = new MetaDataIndexCollection();
            }
           
            // This removes the "table_" prefix that Add puts on names. With table orders,
            // "orders_by_date" becomes "by_date" and "orders_pkey" becomes "pkey".
            string indexName = indexFromDb.IndexName.StartsWith(indexFromDb.TableName + "_") ? indexFromDb.IndexName.Substring(indexFromDb.TableName.Length + 1) : indexFromDb.IndexName;

            iMetaDataIndex index;
            // The first row of an index creates its entry. Later rows with the same stripped name
            // only add columns.
            if ((index = result[indexName]) == null) {
                // A primary key is known only by its name ending in "pkey", compared without
                // regard to case. It does not come from the catalog.
                bool isPrimary = indexName.EndsWith(PrimaryKeyEnd, StringComparison.OrdinalIgnoreCase);
                bool isUnique = indexFromDb.IsUnique;
                result.Add(index = new MetaDataIndex() { 
                    Name= indexName, 
                    Type = isPrimary ? eMetaDataIndexType.Primary : isUnique ? eMetaDataIndexType.Unique : eMetaDataIndexType.Normal 
                });
            }
            iMetaDataField tableField;
            // Columns that the metadata table does not know are skipped, so an index can hold
            // fewer fields than it has in the database.
            if ((tableField= imdt[indexFromDb.ColumnName])!=null) {
                index.List.Add(tableField);
            }
        }
        return result;
   }

    public ProviderResult Add(iMetaDataTable mdt, iMetaDataIndex index) {
        // The check is done here and again in the connection overload, because both overloads are
        // public.
        if (_provider.DisableSchemaUpdates) {
            throw new OrmNotAllowedToUpdateSchemaException();
        }

        using (IDbConnection conn = _provider.DbConnection) {
            return Add(conn, mdt, index);
        }
    }

    public virtual ProviderResult Add(IDbConnection connection, iMetaDataTable mdt, iMetaDataIndex index) {
        if (_provider.DisableSchemaUpdates) {
            throw new OrmNotAllowedToUpdateSchemaException();
        }

        ProviderResult result = new ProviderResult(false);
        // Primary indexes are left to the table definition, so for them this returns with OK still
        // false.
        if (index.Type != eMetaDataIndexType.Primary) {
            StringBuilder query = new StringBuilder()
                .Append("CREATE ").Append(index.Type == eMetaDataIndexType.Unique ? "UNIQUE " : string.Empty)
                .Append("INDEX ");

            /*
             Prefix the index name with the table name to guarantee a cross table unique name
             */
            query.Append($"{mdt.Name}_{index.Name}");

            // Column names are joined in the order of index.List and written without quotes.
            query.Append(" ON ").Append(mdt.Name).Append(" (")
                .Append(index.List.Select(i => i.Name).Combine(", "))
                .Append(") ");

            using (NpgsqlCommand cmd = new NpgsqlCommand()) {
                cmd.CommandText = query.ToString();
                cmd.Connection = (NpgsqlConnection?)connection;
                // The connection is opened only when needed and is not closed here. The caller
                // owns it.
                if (connection.State != ConnectionState.Open) {
                    connection.Open();
                }

                if (_provider.Settings.DebugSql) {
                    _provider.DebugCommand(cmd);
                }

                try {
                    cmd.ExecuteNonQuery();
                    result.OK = true;
                }
                catch (Exception ex) {
                    // On failure OK stays false and the SQL text is kept with the error.
                    result.Set(ex);
                    result.Sql = cmd.CommandText; 
                }
            }
        }
        return result;
    }

    public ProviderResult Drop(iMetaDataTable mdt, iMetaDataIndex index) {
        if (_provider.DisableSchemaUpdates) {
            throw new OrmNotAllowedToUpdateSchemaException();
        }

        using (IDbConnection conn = _provider.DbConnection) {
            return Drop(conn, mdt, index);
        }
    }

    public ProviderResult Drop(IDbConnection connection, iMetaDataTable imdt, iMetaDataIndex index) {
        if (_provider.DisableSchemaUpdates) {
            throw new OrmNotAllowedToUpdateSchemaException();
        }

        ProviderResult result = new ProviderResult(false);
        if (index.Type != eMetaDataIndexType.Primary) {
            // This uses the same table_index naming as Add, so it drops exactly what Add created.
            string query = $"DROP INDEX {imdt.Name}_{index.Name}";
            try {
                using (NpgsqlCommand cmd = new NpgsqlCommand()) {
                    cmd.Connection = (NpgsqlConnection?)connection;
                    cmd.CommandText = query;
                    if (connection.State != ConnectionState.Open) {
                        connection.Open();
                    }

                    if (_provider.Settings.DebugSql) {
                        _provider.DebugCommand(cmd);
                    }

                    cmd.ExecuteNonQuery();
                    result.OK = true;
                }
            }
            catch (Exception ex) {
                result.Set(ex);
                result.Ex = ex;
                result.Sql = query;
            }
        }
        return result;
    }

    /// <summary>
    /// PostgreSQL's default names for primary-key constraints end in _pkey.
    /// </summary>
    public const string PrimaryKeyEnd = "pkey";

    /// <summary>
    /// One catalog row: a single column of a single index, together with the uniqueness flag of
    /// that index.
    /// </summary>
    public class PostgresIndexModel {
        public string? TableName { get; set; }
        public string? IndexName { get; set; }
        public string? ColumnName { get; set; }
        public bool IsUnique { get; set; }
    }
}
