/*
 * Builds a PostgreSQL INSERT for one metadata table from a collection of field values.
 * BuildCommand walks the table's fields in their order and decides for each field whether it
 * belongs in the column list. It hands each chosen field to AddField, which writes the quoted
 * column name and a matching value: expression text, a rendered SQL expression, another column, a
 * null literal or a new parameter. The command comes from the provider, so its parameters and its
 * text are held on that one object.
 */
using System;
using System.Text;
using QuaraNo.Common.Convert;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Orm.Npgsql
{
    public class PostgresInsertCommand : PostgresSqlCommandBase
    {
        public PostgresInsertCommand(PostgresProvider provider, iMetaDataTable MetaData, FieldValueCollection values)
        {
            this._provider = provider;
            this._table = MetaData;
            this.Values = values;
        }

        private iMetaDataTable _table = null;

        private FieldValueCollection _values = null;

        public FieldValueCollection Values
        {
            get
            {
                return this._values;
            }
            set
            {
                this._values = value;
            }
        }

        public override global::Npgsql.NpgsqlCommand BuildCommand()
        {
            var cm = this._provider.CreateCommand();

            var sql = new System.Text.StringBuilder();
            System.Text.StringBuilder fields = new System.Text.StringBuilder();
            System.Text.StringBuilder valuestr = new System.Text.StringBuilder();
            // Counts written columns so that a separator goes before every column but the first;
            // both lists grow together, which keeps column and value positions matched.
            int i = 0;

            sql.AppendFormat("INSERT INTO {0} ", this.Quote(_table));
            foreach (iMetaDataField imdf in _table)
            {
                // The ?. guards a field with no entry in the collection, which then has a null
                // value.
                FieldValue fValue = this.Values[imdf];
                object value = fValue?.Value;

                // A column is written when it is neither a primary key nor automatic, or when its
                // value was changed and is not a data-source value. The && binds tighter than ||,
                // so the first pair is tested as one unit. A key column with no value in the
                // collection is left out.
                if (!imdf.PrimaryKey && !imdf.Automatically || (fValue != null && fValue.IsDirty && !IsDataSourceValue(fValue)))
                {
                    if (i++ > 0)
                    {
                        fields.Append(", ");
                        valuestr.Append(", ");
                    }
                    // A non-key, non-automatic field with no entry still gets a column here, and
                    // AddField writes it as null.
                    AddField(cm, imdf, value, fields, valuestr);
                }
            }
            sql.Append("(")
                .Append(fields.ToString())
                .Append(") VALUES (")
                .Append(valuestr.ToString())
                .Append(")");

            cm.CommandText = sql.ToString();
            return cm;
        }

        /// <summary>
        /// Returns the parameter name only when a parameter was added; every other branch writes
        /// its value inline and returns null.
        /// </summary>
        protected virtual string AddField(global::Npgsql.NpgsqlCommand command, iMetaDataField imdf, object value, System.Text.StringBuilder fieldStr, System.Text.StringBuilder valueStr)
        {
            // The expression text goes into VALUES exactly as given, with no parameter.
            if (value is FieldValueExpression)
            {
                fieldStr.Append(Quote(imdf));
                valueStr.Append(((FieldValueExpression)value).Expression);
                return null;
            }
            else
            {
                SqlExpression sqlExpression = value as SqlExpression;
                if (sqlExpression != null)
                {
                    // The renderer places what the expression needs on the command and returns the
                    // text that stands for it in VALUES.
                    string paramName = RenderSqlExpression(command, sqlExpression);
                    fieldStr.Append(Quote(imdf));
                    valueStr.Append(paramName);
                    return null;
                }
                else if (value is iMetaDataField)
                {
                    fieldStr.Append(Quote(imdf));
                    // A field as value copies another column, so VALUES names that column instead
                    // of a literal.
                    valueStr.Append(Quote((iMetaDataField)value,true));
                    return null;
                }
                else if (value is ConditionValueFieldReference)
                { 
                    fieldStr.Append(Quote(imdf));
                    valueStr.Append(Quote(((ConditionValueFieldReference)value).Field,true));
                    return null;
                }
                else if (value == null || value == DBNull.Value)
                {
                    fieldStr.Append(Quote(imdf));
                    valueStr.Append("null");
                    return null;
                }
                else
                {
                    // The parameter is typed from the column's field type, not from the runtime
                    // type of the value.
                    string valueAddressStr = AddParameter(command, imdf.FieldType, value);
                    fieldStr.Append(Quote(imdf));
                    valueStr.Append(valueAddressStr);
                    return valueAddressStr;
                }
            }
        }
    }
}
