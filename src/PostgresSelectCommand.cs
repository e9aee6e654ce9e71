/*
 * Renders a Query into a PostgreSQL SELECT and records which result alias maps to which metadata
 * field. RenderQuery appends the select list, FROM, joins, WHERE, GROUP BY, ORDER BY and LIMIT in
 * that order. Each clause is added only when its parser returns text, and every parser adds its
 * parameters to the same command. ParseSelectedFields writes the select list and builds the alias
 * map kept in _SelectedFields. SelectedFields, FieldAliasing and FieldList read that map, so
 * RenderQuery or BuildCommand must run first.
 */
using System;
using System.Linq;
using System.Text;
using QuaraNo.Common.Collections;
using QuaraNo.Orm.Entities;
using QuaraNo.Common.Extensions;
using System.Collections.Generic;
using System.Data;
using QuaraNo.Common.Convert;

namespace QuaraNo.Orm.Npgsql
{
    public class PostgresSelectCommand : PostgresSqlCommandBase, DataAccessSelect
    {
        public PostgresSelectCommand(PostgresProvider provider, Query query)
        {
            this._provider = provider;
            this.Query = query;
        }
        /// <summary>
        /// Keyed by the alias written into the SQL; replaced on each RenderQuery call.
        /// </summary>
        private Dictionary<string, iMetaDataField> _SelectedFields = null;
        public virtual Dictionary<string, iMetaDataField> SelectedFields
        {
            get
            {
                // Returns a copy, so changes by callers do not reach the stored map.
                return new Dictionary<string, iMetaDataField>(_SelectedFields);
            }
        }
        /// <summary>
        /// Inverts the alias map so that a field can look up the name its column has in the result.
        /// </summary>
        public virtual Dictionary<iMetaDataField, string> FieldAliasing
        {
            get {
                Dictionary<iMetaDataField, string> list = new Dictionary<iMetaDataField, string>();
                foreach (var kv in _SelectedFields)
                {
                    list.Add(kv.Value, kv.Key);
                }
                return list;
            }
        }
        
        /// <summary>
        /// Lists the mapped fields, reading them key by key from the alias map.
        /// </summary>
        public virtual List<iMetaDataField> FieldList
        {
            get
            {
                List<iMetaDataField> list = new List<iMetaDataField>();
                foreach (var key in _SelectedFields.Keys)
                {
                    list.Add(_SelectedFields[key]);
                }
                return list;
            }
        }
        public override global::Npgsql.NpgsqlCommand BuildCommand()
        {
            // The alias map in output.Item2 is not returned here but stays in _SelectedFields.
            var cm = new global::Npgsql.NpgsqlCommand();
            
            var output = RenderQuery(cm);
            cm.CommandText = output.Item1;
            return cm;
        }
        /// <summary>
        /// Returns the SQL text and the alias map, and also sets the command's text.
        /// </summary>
        public virtual (string, Dictionary<string, iMetaDataField>) RenderQuery(global::Npgsql.NpgsqlCommand command)
        {
            var sql = new System.Text.StringBuilder();
            sql.Append("SELECT ");
            // Writes the select list straight into sql; an inline condition in it can add
            // parameters to the command.
            _SelectedFields = ParseSelectedFields(command, sql, Query);

            sql.Append(" FROM ")
                .Append(this.Quote(this.Query.Table));

            // The ?. makes a null join list act like an empty one.
            if (this.Query.Joins?.Count > 0)
            {
                sql.Append(" ")
                   .Append(ParseJoin(command, Query.Table, Query.Joins));
            }
            // A null or empty result from any clause parser means the clause is left out.
            string whereclause = ParseConditions(command, this.Query.Conditions);
            if (whereclause != null && whereclause.Length > 0)
            {
                sql.Append(" WHERE ")
                    .Append(whereclause);
            }

            // GROUP BY comes after WHERE and before ORDER BY and LIMIT, the order PostgreSQL
            // requires.
            string groupclause = ParseGroupBy(command, this.Query.GroupBy);
            if (groupclause != null && groupclause.Length > 0)
            {
                sql.Append(" GROUP BY ")
                    .Append(groupclause);
            }

            string orderclause = ParseOrderBy(command, this.Query.OrderBy);
            if (orderclause != null && orderclause.Length > 0)
            {
                sql.Append(" ORDER BY ")
                    .Append(orderclause);
            }

            // LIMIT is always last, built by the base-class parser from Query.Limit.
            string limitclause = ParseLimit(command, this.Query.Limit);
            if (limitclause != null && limitclause.Length > 0)
            {
                sql.Append(" LIMIT ")
                    .Append(limitclause);
            }

            command.CommandText = sql.ToString() ;

            return (sql.ToString(), _SelectedFields);
        }

        protected virtual Dictionary<string, iMetaDataField> ParseSelectedFields(global::Npgsql.NpgsqlCommand command, StringBuilder sql, Query query)
        {
            // i is raised before each field's alias is made, so the first field gets _fld1, the
            // second _fld2 and so on.
            int i = 0;
            string alias = null;
            // Aliases default to positional names; the query option switches plain, converted and
            // aggregated fields to their own names, written unquoted.
            bool useUniqueAlias = true;
            if(query.QueryOptions != null && query.QueryOptions.SQLDontUseUniqueAlias)
            {
                useUniqueAlias = false;
            }
            Dictionary<string, iMetaDataField> list = new Dictionary<string, iMetaDataField>();
            MetaDataFieldCollection fields = query.Fields;
            // With no fields listed, the field set falls back to a collection built from the
            // query's table.
            if (fields == null || fields.Count == 0)
            {
                fields = new MetaDataFieldCollection(query.Table);
            }
            // Distinct drops repeated fields by their equality, so a field listed twice is
            // selected once.
            foreach (iMetaDataField imdr in fields.ToList().Distinct())
            {
                if (i++ > 0)
                {
                    sql.Append(", ");
                }
                // For coalesce fields a and b named x this gives COALESCE(a,b) AS x, each name
                // quoted; the field's own name is the alias whatever the option says, and an empty
                // list throws.
                if (imdr is MetaDataCoalesceField)
                {
                    MetaDataCoalesceField field = imdr as MetaDataCoalesceField;
                    if (field.Fields.IsEmpty())
                    {
                        throw new System.Exception("No fields available for coalesce field reference");
                    }
                    int j = 0;
                    sql.Append("COALESCE(");
                    foreach (iMetaDataField jmdr in field.Fields)
                    {
                        sql.Append((j++ > 0 ? "," : string.Empty))
                            .Append(Quote(jmdr));
                    }
                    sql.Append(")");
                    sql.Append(" AS ")
                        .Append(Quote(field.Name));
                    list.Add(field.Name, imdr);
                }
                else if (imdr is MetaDataExpression)
                {
                    MetaDataExpression field = (MetaDataExpression)imdr;
                    // Text starting with select, in any case, is wrapped in parentheses so that it
                    // works as a scalar subquery.
                    bool select = field.ValueExpression.StartsWith("select", StringComparison.OrdinalIgnoreCase);
                    if (select)
                    {
                        sql.Append("(");
                    }
                    sql.Append(field.ValueExpression);
                    if (select)
                    {
                        sql.Append(")");
                    }
                    // An expression with no name takes the positional alias; continue applies only
                    // when UniqueAlias yields null, and then the expression stays in the SQL
                    // without an alias or a map entry.
                    if (string.IsNullOrEmpty(alias = field.Name))
                    {
                        if ((alias = UniqueAlias(i)) == null) { continue; }
                    }
                    sql.Append(" AS ")
                        .Append(Quote(alias));
                    list.Add(alias, imdr);
                }
                else if (imdr is MetaDataFieldConditionAlias)
                {
                    // The condition is rendered inline in parentheses as a boolean column under
                    // the field's quoted name.
                    MetaDataFieldConditionAlias field = imdr as MetaDataFieldConditionAlias;
                    sql
                        .Append("(")
                        .Append(ParseInlineCondition(command, field.Condition))
                        .Append(")")
                        .Append(" as ")
                        .Append(Quote(field.Name));
                    list.Add(field.Name, imdr);
                }
                else if (imdr is MetaDataFieldWithConversion)
                {
                    MetaDataFieldWithConversion field = (MetaDataFieldWithConversion)imdr;
                    // Converted and aggregated fields pick their alias the same way as plain
                    // fields.
                    alias = useUniqueAlias ? UniqueAlias(i) : imdr.Name;
                    // IS NULL and IS NOT NULL give boolean columns and Date applies DATE(); any
                    // other conversion throws.
                    switch (field.Conversion)
                    {
                        case FieldConversion.IsNull:
                            sql.AppendFormat("({0} IS NULL)", Quote(imdr, true))
                                .Append(" as ")
                                .Append(alias);
                            list.Add(alias, imdr);
                            break;
                        case FieldConversion.IsNotNull:
                            sql.AppendFormat("({0} IS NOT NULL)", Quote(imdr, true))
                                .Append(" as ")
                                .Append(alias);
                            list.Add(alias, imdr);
                            break;
                        case FieldConversion.Date:
                            sql.AppendFormat("DATE({0})", Quote(imdr, true))
                                .Append(" as ")
                                .Append(alias);
                            list.Add(alias, imdr);
                            break;
                        default:
                            throw new System.NotImplementedException();
                    }

                }
                else if (imdr is MetaDataFieldWithAggregation)
                {
                    MetaDataFieldWithAggregation field = (MetaDataFieldWithAggregation)imdr;
                    alias = useUniqueAlias ? UniqueAlias(i) : imdr.Name;
                    switch (field.Aggregation)
                    {
                        case FieldAggregation.List:
                            // For example, with separator ',' this gives string_agg(distinct
                            // col::text, ',') as _fld2; the separator is written into a quoted
                            // literal, not a parameter.
                            sql.AppendFormat("string_agg(distinct {0}::text, '{1}')", Quote(imdr, true), GroupConcatSeparator)
                                .Append(" as ")
                                .Append(alias);
                            list.Add(alias, imdr);
                            break;
                        case FieldAggregation.CountDistinct:
                            sql.AppendFormat("COUNT(DISTINCT({0}))", Quote(imdr, true))
                                .Append(" as ")
                                .Append(alias);
                            list.Add(alias, imdr);
                            break;
                        case FieldAggregation.Distinct:
                            sql.AppendFormat("DISTINCT({0})", Quote(imdr, true))
                                .Append(" as ")
                                .Append(alias);
                            list.Add(alias, imdr);
                            break;
                        case FieldAggregation.Count:
                            sql.AppendFormat("COUNT({0})", Quote(imdr, true))
                                .Append(" as ")
                                .Append(alias);
                            list.Add(alias, imdr);
                            break;
                        case FieldAggregation.Year:
                            // Year is listed among the aggregations but extracts the year from
                            // each row's value.
                            sql.AppendFormat("EXTRACT(YEAR FROM {0})", Quote(imdr, true))
                                .Append(" as ")
                                .Append(alias);
                            list.Add(alias, imdr);
                            break;
                        case FieldAggregation.Sum:

                            // the MetaDataFieldWithAggregation type is used to support, also, conditional 
                            // aggregates.  Detect that situation and handle as a special case: the
                            // condition counts as 1 where it holds and 0 where it does not.
                            if (field.Condition != null)
                            {
                                // For example, a condition holding on 3 of 5 rows casts to
                                // 1,1,1,0,0 and sums to 3.
                                sql.AppendFormat("SUM(({0})::int)", ParseCondition(command, field.Condition))
                                .Append(" as ")
                                .Append(alias);
                                list.Add(alias, imdr);
                            }
                            else
                            {
                                sql.AppendFormat("SUM({0})", Quote(imdr, true))
                                .Append(" as ")
                                .Append(alias);
                                list.Add(alias, imdr);
                            }
                            break;
                        case FieldAggregation.Max:
                            sql.AppendFormat("MAX({0})", Quote(imdr, true))
                                .Append(" as ")
                                .Append(alias);
                            list.Add(alias, imdr);
                            break;
                        case FieldAggregation.Min:
                            sql.AppendFormat("MIN({0})", Quote(imdr, true))
                                .Append(" as ")
                                .Append(alias);
                            list.Add(alias, imdr);
                            break;
                        default:
                            throw new System.NotImplementedException();
                    }
                }
                else if (imdr is iMetaDataAliasField)
                {
                    var alsField = imdr as iMetaDataAliasField;
                    // The aliased field's StrongName is written as it is, unquoted, under the
                    // alias field's own quoted name.
                    sql.Append(alsField.AliasedField.StrongName).Append(" as ").Append(Quote(alsField.Name));
                    list.Add(alsField.Name, imdr);
                }
                else if (imdr != null)
                {
                    // With the option set, two fields that share a name produce the same key, and
                    // Add throws on the repeat.
                    if(useUniqueAlias) { 
                        alias = UniqueAlias(i);
                    } else {
                        alias = imdr.Name;
                    }
                    sql.Append(Quote(imdr, true)).Append(" as ").Append(alias);
                    list.Add(alias, imdr);
                }
            }
            return list;
        }

        /// <summary>
        /// Builds the positional alias from the counter; for example, 3 gives _fld3.
        /// </summary>
        protected virtual string UniqueAlias(int counter)
        {
            return $"_fld{counter}";
        }

        /// <summary>
        /// Match conditions cannot be inlined and throw; any other condition is wrapped in a
        /// one-item collection for the collection parser.
        /// </summary>
        protected virtual string ParseInlineCondition(global::Npgsql.NpgsqlCommand cm, ICondition condition)
        {
            if (condition is ConditionMatch)
            {
                throw new NotImplementedException();
            }
            return this.ParseConditions(cm, new ConditionCollection(condition));
        }
    }
}
