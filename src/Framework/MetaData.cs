/*
 * Describes tables, fields and indexes as metadata that the providers turn into SQL. A
 * MetaDataTable keeps its fields in the order they are added and sets itself as the Parent of each
 * MetaDataField it receives, which is what makes a field's StrongName read "table.field". Name
 * lookups on tables and index collections ignore case and return the first match. The derived
 * field classes each stand for a selected column: a conversion or aggregation of a table field, an
 * alias, a raw expression, a coalesce or a condition. An alias table copies the fields of another
 * table under its own name. Indexes come from the table's Provider on request and start out empty.
 */
using System.Collections;
using System.Data;
using QuaraNo.Orm.MetaData;

namespace QuaraNo.Orm
{
    /// <summary>
    /// A column as the providers see it; an implementation other than MetaDataField gets no Parent
    /// from MetaDataTable.Add.
    /// </summary>
    public interface iMetaDataField
    {
        string Name { get; }
        /// <summary>"table.field", or the bare name for a field without a table.</summary>
        string StrongName { get; }
        iMetaDataTable Parent { get; }
        Type FieldType { get; }
        bool PrimaryKey { get; }
        /// <summary>The database generates the value (identity).</summary>
        bool Automatically { get; }
        bool NotNull { get; }
        bool IsEnum { get; }
        /// <summary>The VARCHAR length, or the VECTOR dimension.</summary>
        ulong Length { get; }
        /// <summary>A client-side default, applied to a null value before an insert.</summary>
        Func<object> GetDefault { get; }
    }

    /// <summary>
    /// Lets a provider reach the field behind an alias while selecting it under the alias name.
    /// </summary>
    public interface iMetaDataAliasField : iMetaDataField
    {
        iMetaDataField AliasedField { get; }
    }

    /// <summary>
    /// A table's fields, enumerated in the order they were added.
    /// </summary>
    public interface iMetaDataTable : IEnumerable<iMetaDataField>
    {
        string Name { get; }
        string Database { get; }
        int Count { get; }
        /// <summary>The field of that name, ignoring case, or null.</summary>
        iMetaDataField this[string name] { get; }
        bool Contains(iMetaDataField field);
        bool Contains(string fieldName);
        iMetaDataField PrimaryKey { get; }
        bool SystemTable { get; }
        iDBProvider Provider { get; set; }
        DateTime LastUpdateTime { get; }
        void SetLastUpdateTime();
        MetaDataIndexCollection Indexes { get; }
        void RefreshIndexes(IDbConnection connection);
        void Clear();
        void Add(iMetaDataField field);
    }

    public enum eMetaDataIndexType
    {
        Primary,
        Unique,
        Normal
    }

    public interface iMetaDataIndex
    {
        string Name { get; }
        eMetaDataIndexType Type { get; }
        List<iMetaDataField> List { get; }
        int Count { get; }
    }

    /// <summary>
    /// A settable index description; List holds the index's fields and Count is their number.
    /// </summary>
    public class MetaDataIndex : iMetaDataIndex
    {
        public string Name { get; set; }
        public eMetaDataIndexType Type { get; set; }
        public List<iMetaDataField> List { get; } = new List<iMetaDataField>();
        public int Count => List.Count;
    }

    /// <summary>
    /// Indexes of one table, filled by a provider through Add.
    /// </summary>
    public class MetaDataIndexCollection
    {
        private readonly List<iMetaDataIndex> _indexes = new List<iMetaDataIndex>();

        public void Add(iMetaDataIndex index) => _indexes.Add(index);

        /// <summary>The index of that name, ignoring case, or null.</summary>
        public iMetaDataIndex this[string name] =>
            _indexes.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Count => _indexes.Count;
    }

    public class MetaDataField : iMetaDataField
    {
        public MetaDataField(string name, Type type)
        {
            Name = name;
            FieldType = type;
        }

        public string Name { get; }
        /// <summary>
        /// Built anew on each read from the current Parent; for example, "id" in "example_fruit"
        /// gives "example_fruit.id", and "id" with no Parent gives "id".
        /// </summary>
        public string StrongName => Parent == null ? Name : Parent.Name + "." + Name;
        public iMetaDataTable Parent { get; set; }
        public Type FieldType { get; set; }
        public bool PrimaryKey { get; set; }
        public bool Automatically { get; set; }
        public bool NotNull { get; set; }
        /// <summary>
        /// Looks through Nullable, so a field of a nullable enum type counts as an enum; a field
        /// with no type gives false.
        /// </summary>
        public bool IsEnum => FieldType != null && FieldType.NormalizeFieldType().IsEnum;
        public ulong Length { get; set; }
        public Func<object> GetDefault { get; set; }
    }

    public class MetaDataFieldCollection : IEnumerable<iMetaDataField>
    {
        private readonly List<iMetaDataField> _fields = new List<iMetaDataField>();

        public MetaDataFieldCollection()
        {
        }

        /// <summary>
        /// Copies the table's fields as they are at construction; fields added to the table later
        /// do not appear here.
        /// </summary>
        public MetaDataFieldCollection(iMetaDataTable table)
        {
            _fields.AddRange(table);
        }

        /// <summary>
        /// Returns the collection so that calls can be chained.
        /// </summary>
        public MetaDataFieldCollection Add(iMetaDataField field)
        {
            _fields.Add(field);
            return this;
        }

        public void Clear() => _fields.Clear();
        public int Count => _fields.Count;

        public IEnumerator<iMetaDataField> GetEnumerator() => _fields.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A selected column given as raw SQL; text starting with "select" runs as a scalar subquery.
    /// </summary>
    public class MetaDataExpression : MetaDataField
    {
        /// <summary>
        /// The type is object because the value's type comes from the SQL.
        /// </summary>
        public MetaDataExpression(string name, string valueExpression) : base(name, typeof(object))
        {
            ValueExpression = valueExpression;
        }

        public string ValueExpression { get; }
    }

    /// <summary>The first non-null value of the given fields, selected under its own name.</summary>
    public class MetaDataCoalesceField : MetaDataField
    {
        /// <summary>
        /// The fields are kept in the order given, which is the order a coalesce tests them.
        /// </summary>
        public MetaDataCoalesceField(string name, params iMetaDataField[] fields) : base(name, typeof(object))
        {
            Fields = fields;
        }

        public IEnumerable<iMetaDataField> Fields { get; }
    }

    /// <summary>A condition selected as a boolean column.</summary>
    public class MetaDataFieldConditionAlias : MetaDataField
    {
        public MetaDataFieldConditionAlias(string name, ICondition condition) : base(name, typeof(bool))
        {
            Condition = condition;
        }

        public ICondition Condition { get; }
    }

    /// <summary>A table field wrapped in a conversion; it keeps the field's name, table and type.</summary>
    public class MetaDataFieldWithConversion : MetaDataField
    {
        /// <summary>
        /// Parent is copied but the wrapper is not added to the table, so StrongName matches the
        /// wrapped field while the table's field list stays unchanged.
        /// </summary>
        public MetaDataFieldWithConversion(iMetaDataField field, FieldConversion conversion) : base(field.Name, field.FieldType)
        {
            Parent = field.Parent;
            Conversion = conversion;
        }

        public FieldConversion Conversion { get; }
    }

    /// <summary>
    /// A table field wrapped in an aggregation; it keeps the field's name, table and type. A SUM
    /// with a Condition sums that condition instead of the field.
    /// </summary>
    public class MetaDataFieldWithAggregation : MetaDataField
    {
        /// <summary>
        /// Takes the field's name, table and type the same way as the conversion wrapper; Condition
        /// is set afterwards when it is needed.
        /// </summary>
        public MetaDataFieldWithAggregation(iMetaDataField field, FieldAggregation aggregation) : base(field.Name, field.FieldType)
        {
            Parent = field.Parent;
            Aggregation = aggregation;
        }

        public FieldAggregation Aggregation { get; }
        public ICondition Condition { get; set; }
    }

    /// <summary>A field selected under another name.</summary>
    public class MetaDataAliasField : MetaDataField, iMetaDataAliasField
    {
        /// <summary>
        /// Only the alias and the type are taken; Parent stays null, so StrongName is the bare
        /// alias.
        /// </summary>
        public MetaDataAliasField(string alias, iMetaDataField field) : base(alias, field.FieldType)
        {
            AliasedField = field;
        }

        public iMetaDataField AliasedField { get; }
    }

    /// <summary>
    /// A table under an alias: its fields are copies of the table's fields that belong to the
    /// alias, so they render as "alias.column".
    /// </summary>
    public class MetaDataAliasTable : MetaDataTable
    {
        /// <summary>
        /// The alias is passed as the table name with no database, so the copied fields render
        /// under the alias.
        /// </summary>
        public MetaDataAliasTable(string alias, iMetaDataTable table) : base(null, alias)
        {
            AliasedTable = table;
            foreach (var field in table)
            {
                // Each copy is new, so Add makes the alias table its Parent; the fields of the
                // aliased table keep their own Parent.
                Add(new MetaDataField(field.Name, field.FieldType)
                {
                    Length = field.Length,
                    NotNull = field.NotNull,
                    PrimaryKey = field.PrimaryKey,
                    Automatically = field.Automatically
                });
            }
        }

        /// <summary>
        /// The table the alias stands for, whose fields are left untouched.
        /// </summary>
        public iMetaDataTable AliasedTable { get; }
    }

    public enum FieldConversion
    {
        IsNull,
        IsNotNull,
        Date
    }

    public enum FieldAggregation
    {
        Sum,
        Distinct,
        Count,
        Max,
        Min,
        Year,
        CountDistinct,
        List
    }
}

namespace QuaraNo.Orm.MetaData
{
    public interface iMetaDataCollectionProvider
    {
    }

    public class MetaDataCollection : iMetaDataCollectionProvider
    {
    }

    /// <summary>The type GetSchema gives a column of a user-defined type.</summary>
    public class OrmUserDefinedField
    {
    }

    /// <summary>
    /// The concrete table used by the providers and the example program.
    /// </summary>
    public class MetaDataTable : iMetaDataTable
    {
        private readonly List<iMetaDataField> _fields = new List<iMetaDataField>();

        public MetaDataTable(string database, string name)
        {
            Database = database;
            Name = name;
        }

        public string Name { get; }
        public string Database { get; }
        public int Count => _fields.Count;

        /// <summary>
        /// When two fields share a name regardless of case, the one added first is returned.
        /// </summary>
        public iMetaDataField this[string name] =>
            _fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(iMetaDataField field) => _fields.Contains(field);
        /// <summary>
        /// Compares by name, ignoring case, whereas the other overload compares field instances.
        /// </summary>
        public bool Contains(string fieldName) => this[fieldName] != null;
        /// <summary>
        /// The first field flagged as a key, or null when there is none; any later key field is not
        /// returned here.
        /// </summary>
        public iMetaDataField PrimaryKey => _fields.FirstOrDefault(f => f.PrimaryKey);
        public bool SystemTable { get; set; }
        public iDBProvider Provider { get; set; }
        public DateTime LastUpdateTime { get; private set; }
        /// <summary>
        /// Stores the local time of the call.
        /// </summary>
        public void SetLastUpdateTime() => LastUpdateTime = DateTime.Now;
        /// <summary>
        /// Starts empty and is only replaced by RefreshIndexes.
        /// </summary>
        public MetaDataIndexCollection Indexes { get; private set; } = new MetaDataIndexCollection();

        public void RefreshIndexes(IDbConnection connection)
        {
            // Provider must be set and implement iDBProviderIndexes, or the cast throws; a null
            // answer becomes an empty collection, so Indexes is never null.
            Indexes = ((iDBProviderIndexes)Provider).GetIndexes(connection, this) ?? new MetaDataIndexCollection();
        }

        public void Clear() => _fields.Clear();

        public void Add(iMetaDataField field)
        {
            // Adding the same field to a second table moves its Parent to that table and changes
            // its StrongName.
            if (field is MetaDataField own)
                own.Parent = this;
            _fields.Add(field);
        }

        /// <summary>
        /// Returns the table so that fields can be chained, as in the example program.
        /// </summary>
        public MetaDataTable Add(string fieldName, Type fieldType)
        {
            Add(new MetaDataField(fieldName, fieldType));
            return this;
        }

        public IEnumerator<iMetaDataField> GetEnumerator() => _fields.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
