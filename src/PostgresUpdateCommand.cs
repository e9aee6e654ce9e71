/*
 * Renders a PostgreSQL UPDATE into an NpgsqlCommand from a Query and its field values. Only dirty
 * fields are written, and primary keys are dropped unless the provider's features allow updating
 * them. Each field becomes a raw expression, a column reference, a null literal or a parameter
 * added to the same command. Because UPDATE has no join, ORDER BY or LIMIT, any of these moves the
 * row selection into a ctid subquery.
 */
using System.Text;
using Npgsql;
using System.Data.Common;
using QuaraNo.Orm;

namespace QuaraNo.Orm.Npgsql;

public class PostgresUpdateCommand : PostgresSqlCommandBase
{
    public PostgresUpdateCommand(PostgresProvider provider, Query query, FieldValueCollection values)
    {
        _provider = provider;
        this.Query = query;
        Values = values;
    }

    public virtual FieldValueCollection Values { get; set; }
    /// <summary>
    /// Quoting flag for SET target columns; referenced source columns are always quoted with true.
    /// </summary>
    public virtual bool strongFieldNames => false;

    public override NpgsqlCommand BuildCommand()
    {
        NpgsqlCommand command = new NpgsqlCommand();
        StringBuilder builder = new StringBuilder();
        string sql = null;
        var skipPk = !_provider.Features.PrimaryKeyUpdateAllowed;
        int count = 0;

        builder.Append("UPDATE ").Append(Quote(Query.Table)).Append(" SET ");
        foreach (FieldValue fv in Values)
        {
            var imdf = fv.MetaData;
            if (!fv.IsDirty || (imdf.PrimaryKey && skipPk)) continue;
            // Post-increment puts a comma before every written field except the first.
            if (count++ > 0) { builder.Append(", "); }
            AddField(command, imdf, fv, builder);
        }

        // PostgreSQL's UPDATE takes no join, ORDER BY or LIMIT: with any of them the rows are chosen
        // by a subquery on ctid.
        var join = ParseJoin(command, this.Query.Table, this.Query.Joins);
        sql = ParseConditions(command, this.Query.Conditions);
        var order = ParseOrderBy(command, this.Query.OrderBy);
        var limit = ParseLimit(command, this.Query.Limit);
        // Example: no join or order, MaxRows 10 and condition c give WHERE t.ctid IN (SELECT
        // t.ctid FROM t WHERE c LIMIT 10), where t is the quoted table and the empty join text
        // follows FROM.
        var subquery = join.Length + order.Length + limit.Length > 0;
        if (subquery) { builder.Append(" WHERE ").Append(Quote(Query.Table)).Append(".ctid IN (SELECT ").Append(Quote(Query.Table)).Append(".ctid FROM ").Append(Quote(Query.Table)).Append(" ").Append(join); }
        if (!string.IsNullOrEmpty(sql)) { builder.Append(" WHERE ").Append(sql); }
        if (!string.IsNullOrEmpty(order)) { builder.Append(" ORDER BY ").Append(order); }
        if (!string.IsNullOrEmpty(limit)) { builder.Append(" LIMIT ").Append(limit); }
        if (subquery) { builder.Append(")"); }
        command.CommandText = builder.ToString();
        return command;
    }

    protected virtual void AddField(NpgsqlCommand command, iMetaDataField imdf, FieldValue fv, StringBuilder sql)
    {
        string filler = null;

        // Checks run in this order, so a FieldValueExpression's text is inserted verbatim, and a
        // value is parameterised only when it matches none of the special kinds and is not null.
        if (fv.Value is FieldValueExpression)
        {
            var expression = (FieldValueExpression)fv.Value;
            sql.Append(Quote(imdf, strongFieldNames)).Append("=").Append(expression.Expression);
            return;
        }
        if (fv.Value is SqlExpression)
        {
            filler = RenderSqlExpression(command, fv.Value as SqlExpression);
            sql.Append(Quote(imdf, strongFieldNames)).Append("=").Append(filler);
            return;
        }
        
        if (fv.Value is iMetaDataField)
        {
            sql.Append(Quote(imdf, strongFieldNames)).Append("=").Append(Quote((iMetaDataField)fv.Value, true));
            return;
        }
        
        if (fv.Value is ConditionValueFieldReference)
        {
            sql.Append(Quote(imdf, strongFieldNames)).Append("=").Append(Quote(((ConditionValueFieldReference)fv.Value).Field, true));
            return;
        }
        
        if (fv.isNull)
        {
            sql.Append(Quote(imdf, strongFieldNames)).Append("=null");
            return;
        }
        
        filler = AddParameter(command, imdf.FieldType, fv);
        sql.Append(Quote(imdf, strongFieldNames)).Append("=").Append(filler);
    }

    protected override string ParseLimit(NpgsqlCommand command, Limit limit)
    {
        var sql = new StringBuilder();
        // Zero or negative MaxRows yields an empty string, so no LIMIT is emitted and the limit
        // does not force the subquery.
        if (limit != null && limit.MaxRows > 0)
        {
            sql.Append(limit.MaxRows.ToString());
        }
        return sql.ToString();
    }
}
