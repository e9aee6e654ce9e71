using System.Collections;

namespace QuaraNo.Orm
{
    /// <summary>The value of one field of a record.</summary>
    public class FieldValue
    {
        private object _value;

        public FieldValue(iMetaDataField field)
        {
            MetaData = field;
        }

        public iMetaDataField MetaData { get; }

        /// <summary>Setting it marks the value dirty and no longer read from the database.</summary>
        public object Value
        {
            get => _value;
            set
            {
                _value = value;
                IsDirty = true;
                FromDataSource = false;
            }
        }

        public bool IsDirty { get; set; }
        public bool isNull => _value == null || _value is DBNull;

        /// <summary>The value came from the database (ProviderBase.SetDataSourceValue).</summary>
        internal bool FromDataSource { get; set; }

        public void SetValueAsType(object value)
        {
            Value = ConvertValue.ConvertTo(MetaData.FieldType, value);
        }

        public override string ToString() => _value?.ToString();
    }

    /// <summary>One FieldValue for every field of a table.</summary>
    public class FieldValueCollection : IEnumerable<FieldValue>
    {
        private readonly List<FieldValue> _values;

        public FieldValueCollection(iMetaDataTable table)
        {
            _values = table.Select(f => new FieldValue(f)).ToList();
        }

        /// <summary>The value of the field, or null for a field of another table.</summary>
        public FieldValue this[iMetaDataField field] => _values.FirstOrDefault(v => v.MetaData == field);

        public bool IsDirty => _values.Any(v => v.IsDirty);

        public void ResetDirty()
        {
            foreach (var value in _values)
                value.IsDirty = false;
        }

        public IEnumerator<FieldValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A value given as raw SQL, written without a parameter.</summary>
    public class FieldValueExpression
    {
        public FieldValueExpression(string expression)
        {
            Expression = expression;
        }

        public string Expression { get; }
    }

    /// <summary>
    /// A value computed in SQL from a chain of items, such as IfNull(field, 0) then AddValue(1).
    /// </summary>
    public class SqlExpression
    {
        public List<SqlExpressionItem> Items { get; } = new List<SqlExpressionItem>();

        public SqlExpression IfNull(params object[] values) => With(new SqlExpressionIfNull { Values = values });
        public SqlExpression Concat(params object[] values) => With(new SqlExpressionConcat { Values = values });
        public SqlExpression AddValue(object value) => With(new SqlExpressionAddValue { Values = new[] { value } });
        public SqlExpression Now() => With(new SqlExpressionNow());

        private SqlExpression With(SqlExpressionItem item)
        {
            Items.Add(item);
            return this;
        }

        public abstract class SqlExpressionItem
        {
            public object[] Values { get; set; }
        }

        public class SqlExpressionIfNull : SqlExpressionItem
        {
        }

        public class SqlExpressionConcat : SqlExpressionItem
        {
        }

        public class SqlExpressionAddValue : SqlExpressionItem
        {
        }

        public class SqlExpressionNow : SqlExpressionItem
        {
        }
    }
}
