/*
 * Holds the contracts every database provider meets, together with the shared base code behind
 * them. ProviderBase.Save decides between updating and inserting by looking at the primary key
 * value of a record: a key marked as read from the database means update, anything else means
 * insert. The abstract SqlUpdate and SqlInsert do the work and report through the ProviderResult
 * that Save creates and returns. SetDataSourceValue is the call that marks a value as read.
 * ProviderCommandBase copies conditions onto an alias table for the command classes. The entity
 * types map rows to objects, and the exception types carry fixed messages.
 */
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.MetaData;

namespace QuaraNo.Orm
{
    public interface iDBProvider
    {
        /// <summary>
        /// The prefix a provider puts before parameter names in its SQL.
        /// </summary>
        string ParameterSymbol { get; }
        IProviderFeatures Features { get; set; }
        ILogger Logger { get; set; }
        void Log(string Message);
    }

    public interface iDBProviderIndexes
    {
        MetaDataIndexCollection GetIndexes(IDbConnection connection, iMetaDataTable table);
    }

    public interface IDBProviderFromEnvironment
    {
    }

    public interface DataAccessSelect
    {
    }

    public interface iDBProviderIndexHandler
    {
        MetaDataIndexCollection GetIndexes(IDbConnection connection, iMetaDataTable table);
        MetaDataIndexCollection GetIndexes(iMetaDataTable table);
        ProviderResult Add(iMetaDataTable table, iMetaDataIndex index);
        ProviderResult Add(IDbConnection connection, iMetaDataTable table, iMetaDataIndex index);
        ProviderResult Drop(iMetaDataTable table, iMetaDataIndex index);
        ProviderResult Drop(IDbConnection connection, iMetaDataTable table, iMetaDataIndex index);
    }

    public interface IProviderFeatures
    {
        bool PrimaryKeyUpdateAllowed { get; }
    }

    /// <summary>The command timeout in seconds; Default keeps the driver's own.</summary>
    public enum QueryCommandTimeout
    {
        /// <summary>
        /// Other values are cast from the number of seconds, so (QueryCommandTimeout)30 sets thirty
        /// seconds.
        /// </summary>
        Default = 0
    }

    /// <summary>Called for each row with its zero-based number; the dictionary is reused.</summary>
    public delegate void FetchDelegate(int number, Dictionary<iMetaDataField, object> values);

    /// <summary>
    /// OK starts false, so a result that nothing sets counts as a failure.
    /// </summary>
    public class ProviderResult
    {
        public ProviderResult()
        {
        }

        public ProviderResult(bool ok)
        {
            OK = ok;
        }

        public bool OK { get; set; }
        public string Error { get; set; }
        public Exception Ex { get; set; }
        public string Sql { get; set; }
        public int AffectedRows { get; set; }

        public void Set(bool ok)
        {
            OK = ok;
        }

        /// <summary>
        /// Copies the message into Error, which is the text the example program prints.
        /// </summary>
        public void Set(Exception ex)
        {
            OK = false;
            Ex = ex;
            Error = ex.Message;
        }
    }

    /// <summary>
    /// What every database provider shares: settings, features, logging, and the save path that
    /// inserts a new record or updates a stored one.
    /// </summary>
    public abstract class ProviderBase
    {
        /// <summary>
        /// The first character must be a letter or underscore and the rest letters, digits or
        /// underscores; "amount" and "_x1" pass, while "2nd" and "first name" fail.
        /// </summary>
        private static readonly Regex FieldNamePattern = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

        protected iMetaDataCollectionProvider _MetaDataCollection;

        protected ProviderBase(string parameterSymbol)
        {
            ParameterSymbol = parameterSymbol;
        }

        protected string ParameterSymbol { get; }
        public IProviderFeatures Features { get; set; }
        public ILogger Logger { get; set; }
        /// <summary>
        /// Starts with empty settings, so it is never null unless a caller replaces it.
        /// </summary>
        public EntityProviderHandlerSettings Settings { get; set; } = new EntityProviderHandlerSettings();
        public bool DisableSchemaUpdates { get; set; }
        public abstract string DatabaseName { get; }
        public abstract string ConnectionString { get; }

        public void Log(string message)
        {
            // The message goes in as an argument of a fixed template, so braces in SQL are not
            // read as placeholders; with no Logger nothing is written.
            Logger?.LogInformation("{Message}", message);
        }

        /// <summary>Logs the command's SQL and each parameter as name=value.</summary>
        public void DebugCommand(IDbCommand command)
        {
            // Produces one line "sql=" plus the command text, then one "name=value" line for each
            // parameter.
            var text = new StringBuilder("sql=").Append(command.CommandText);
            foreach (IDataParameter parameter in command.Parameters)
                text.Append('\n').Append(parameter.ParameterName).Append('=').Append(DebugValueForParameter(parameter.Value));
            Log(text.ToString());
        }

        protected virtual string DebugValueForParameter(object value)
        {
            // A null value is shown as the text "null".
            return value?.ToString() ?? "null";
        }

        protected void UpdateCommandTimeout(IDbConnection connection, IDbCommand command, QueryCommandTimeout commandTimeout)
        {
            // Zero and negative values leave the command's timeout as it is.
            if ((int)commandTimeout > 0)
                command.CommandTimeout = (int)commandTimeout;
        }

        /// <summary>
        /// Updates the record when its primary key value was read from the database, else inserts
        /// it.
        /// </summary>
        public ProviderResult Save(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataTable metaData, FieldValueCollection values)
        {
            var result = new ProviderResult();
            // A table without a primary key has a null key here, so every save of it inserts.
            var key = metaData.PrimaryKey == null ? null : values[metaData.PrimaryKey];
            // The choice rests on FromDataSource alone; for example, a new record with an id typed
            // in by the caller is still inserted.
            if (key != null && key.FromDataSource)
                SqlUpdate(connection, commandTimeout, metaData, values, result);
            else
                SqlInsert(connection, commandTimeout, metaData, values, result);
            return result;
        }

        protected abstract void SqlUpdate(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataTable metaData, FieldValueCollection values, ProviderResult result);

        protected abstract void SqlInsert(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataTable metaData, FieldValueCollection values, ProviderResult result);

        protected void SetDataSourceValue(iEntity entity, iMetaDataField field, object value)
        {
            // Stores the value through the FieldValue, then marks it as read so that a later Save
            // updates the record.
            var fieldValue = entity.Values[field];
            fieldValue.SetValueAsType(value);
            SetDataSourceValue(fieldValue);
        }

        protected void SetDataSourceValue(FieldValue value)
        {
            value.FromDataSource = true;
        }

        /// <summary>Gives each null value whose field has a client-side default that default.</summary>
        protected void SetDefaultValues(iMetaDataTable metaData, FieldValueCollection values)
        {
            foreach (var field in metaData)
            {
                var value = values[field];
                // Skips a field that has no entry in the collection, and leaves a value that is
                // already set untouched.
                if (field.GetDefault != null && value != null && value.isNull)
                    value.Value = field.GetDefault();
            }
        }

        protected Type GetConversionType(iMetaDataField field)
        {
            // Returns the declared type as it is, so a nullable type stays nullable.
            return field.FieldType;
        }

        protected bool ValidateFieldNameAllowed(string name)
        {
            // A null name is refused without reaching the pattern.
            return name != null && FieldNamePattern.IsMatch(name);
        }

        protected bool ValidateFieldNameAllowed(iMetaDataField field)
        {
            return ValidateFieldNameAllowed(field.Name);
        }
    }

    public abstract class ProviderCommandBase
    {
        protected bool IsDataSourceValue(FieldValue value)
        {
            return value.FromDataSource;
        }

        /// <summary>
        /// A copy of the condition, nested collections included, whose fields are the same-named
        /// fields of the alias table.
        /// </summary>
        protected ICondition RewriteConditionsToAliasTable(ICondition condition, iMetaDataTable aliasTable)
        {
            if (condition is ConditionCollection collection)
            {
                // Each nested collection is copied with its own Where, so the grouping and joining
                // of the original stay the same.
                var copy = new ConditionCollection { Where = collection.Where };
                foreach (var item in collection)
                    copy.Add(RewriteConditionsToAliasTable(item, aliasTable));
                return copy;
            }
            if (condition is Condition single)
            {
                // A field with no same-named field in the alias table keeps the original field.
                return new Condition(aliasTable[single.MetaDataField.Name] ?? single.MetaDataField, single.ConditionType, single.Value)
                {
                    Where = single.Where,
                    FieldFormat = single.FieldFormat,
                    ValueFormat = single.ValueFormat
                };
            }
            // Any other kind of condition is returned as the same instance.
            return condition;
        }
    }
}

namespace QuaraNo.Orm.Entities
{
    /// <summary>A caller's record: its table and one value for each field.</summary>
    public interface iEntity
    {
        /// <summary>
        /// The table whose fields key Values.
        /// </summary>
        iMetaDataTable MetaDataTable { get; }
        FieldValueCollection Values { get; }
        void ResetDirty();
    }

    /// <summary>A caller's handle on a field of an entity.</summary>
    public interface iEntityField
    {
        iMetaDataField Field { get; }
    }

    /// <summary>Builds a T from a row through the setters mapped to each field.</summary>
    public class EntityProjectorMapping<T> where T : new()
    {
        /// <summary>
        /// The setters run in the order they were mapped.
        /// </summary>
        private readonly List<(iMetaDataField Field, Action<T, object> Setter)> _mappings = new List<(iMetaDataField, Action<T, object>)>();

        public EntityProjectorMapping<T> Map(iMetaDataField field, Action<T, object> setter)
        {
            _mappings.Add((field, setter));
            return this;
        }

        public T FromDictionary(Dictionary<iMetaDataField, object> values)
        {
            // Builds a new T on each call; fields missing from the row leave their members at what
            // the constructor set.
            var item = new T();
            foreach (var mapping in _mappings)
            {
                if (values.TryGetValue(mapping.Field, out var value))
                    mapping.Setter(item, value is DBNull ? null : value);
            }
            return item;
        }
    }

    public class EntityProviderHandlerSettings
    {
        public string ConnectionString { get; set; }
        public bool DebugSql { get; set; }

        /// <summary>The same flag as DebugSql.</summary>
        public bool SqlDebug
        {
            // Reading or writing either name changes the same value.
            get => DebugSql;
            set => DebugSql = value;
        }

        public Dictionary<string, object> AdditionalSettings { get; } = new Dictionary<string, object>();
    }
}

namespace QuaraNo.Orm.Extensions
{
    using QuaraNo.Orm.Entities;

    public static class FieldExtensions
    {
        /// <summary>The table field behind an entity field; any other field stays as it is.</summary>
        public static iMetaDataField NormalizeEntityField(this iMetaDataField field)
        {
            // A field that is also an entity field gives its table field, and falls back to itself
            // when that field is null.
            return (field as iEntityField)?.Field ?? field;
        }
    }
}

namespace QuaraNo.Orm.Exceptions
{
    public class OrmException : Exception
    {
        public OrmException(string message) : base(message)
        {
        }
    }

    public class UnknownConditionTypeException : OrmException
    {
        public UnknownConditionTypeException() : base("Unknown condition type")
        {
        }
    }

    public class OrmNotAllowedToUpdateSchemaException : OrmException
    {
        public OrmNotAllowedToUpdateSchemaException() : base("Schema updates are disabled")
        {
        }
    }

    public class OrmDataTypeNotImplementedException : OrmException
    {
        public OrmDataTypeNotImplementedException(string dataType) : base("Data type " + dataType + " is not implemented")
        {
        }
    }

    public class DroppingSystemTablesNotAllowedOrmException : OrmException
    {
        public DroppingSystemTablesNotAllowedOrmException(iMetaDataTable table) : base("Dropping the system table " + table.Name + " is not allowed")
        {
        }
    }

    public class OrmFieldNameNotAllowedException : OrmException
    {
        public OrmFieldNameNotAllowedException(string fieldName) : base("Field name " + fieldName + " is not allowed")
        {
        }

        /// <summary>
        /// Uses the field's name for the message.
        /// </summary>
        public OrmFieldNameNotAllowedException(iMetaDataField field) : this(field.Name)
        {
        }
    }

    public class InvalidFieldTypeException : OrmException
    {
        public InvalidFieldTypeException(string fieldName, Type fieldType) : base("Field " + fieldName + " has the unsupported type " + fieldType)
        {
        }
    }
}
