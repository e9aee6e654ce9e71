/*
 * Builds PostgreSQL text for joins, conditions, ordering, grouping, limits and small SQL
 * expressions, and binds every supplied value as a parameter on a shared NpgsqlCommand. Derived
 * commands call these helpers while assembling a statement, passing the same command throughout,
 * because each parameter key comes from the number of parameters already on that command. Field
 * and table names go into the text as they are, while literal values become parameter keys. Join
 * and condition parsing recurse: a query join renders a whole sub-select into the same command,
 * and nested condition collections parse themselves into parenthesised groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using Npgsql;
using Pgvector;
using QuaraNo.Common;
using QuaraNo.Common.Extensions;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Exceptions;
using QuaraNo.Common.Collections;

namespace QuaraNo.Orm.Npgsql {
    /// <summary>
    /// Base for PostgreSQL command builders; BuildCommand is the override point, and the protected
    /// helpers return SQL fragments that a subclass strings together.
    /// </summary>
    public abstract class PostgresSqlCommandBase : ProviderCommandBase {
        /// <summary>
        /// Separator placed between the values that string_agg joins for a FieldAggregation.List
        /// group, so a reader of the single text column can split them back apart.
        /// </summary>
        public const string GroupConcatSeparator = "{-+-}";
        /// <summary>
        /// Per-instance counter for generated sub-query aliases; each query join without its own
        /// alias takes the next number, giving "alias1", then "alias2", and so on within one
        /// builder.
        /// </summary>
        protected int aliasCounter = 0;
        
        protected PostgresProvider _provider { get; set; }
        public     Query           Query     { get; set; }

        /// <summary>
        /// Subclasses that produce a full statement override this; the base version throws
        /// NotImplementedException.
        /// </summary>
        virtual public global::Npgsql.NpgsqlCommand BuildCommand() { throw new NotImplementedException(); }

        /// <summary>
        /// Renders "database.table" when the table names a database and just the table name
        /// otherwise, with no identifier quoting added.
        /// </summary>
        public string Quote(iMetaDataTable table) {
            if (!string.IsNullOrEmpty(table.Database)) return string.Format("{1}.{0}", table.Name, table.Database);
            else return string.Format("{0}", table.Name);
        }
        public string Quote(iMetaDataField field) {
            return string.Format("{0}", field.Name);
        }
        public string Quote(string tableName, iMetaDataField field) {
            return Quote(tableName, field.Name);
        }
        /// <summary>
        /// Joins the two parts with a dot as given, for example ("alias1", "id") gives "alias1.id".
        /// </summary>
        public string Quote(string tableName, string fieldName) {
            return string.Format("{0}.{1}", tableName, fieldName);
        }
        /// <summary>
        /// With strongname set, a field that has a parent table is qualified as "parent.field";
        /// alias fields stay bare in both modes because their name already stands for the aliased
        /// expression.
        /// </summary>
        public string Quote(iMetaDataField field, bool strongname) {
            if (strongname == false) return string.Format("{0}", field.Name);
            if (field is iMetaDataAliasField) return string.Format("{0}", field.Name);

            if (field.Parent != null) return string.Format("{0}.{1}", field.Parent.Name, field.Name);
            else return string.Format("{0}", field.Name);
        }
        /// <summary>
        /// Unlike the other overloads, this one wraps the name in double quotes, which makes
        /// PostgreSQL keep its case and allows reserved words.
        /// </summary>
        public string Quote(string fieldname) {
            return string.Format("\"{0}\"", fieldname);
        }
        /// <summary>
        /// Renders "(sub-select) alias ON alias.column=outer.field" after the join keyword that
        /// ParseJoin has already written.
        /// </summary>
        protected virtual void RenderQueryJoin(global::Npgsql.NpgsqlCommand command, StringBuilder sql, QueryJoin queryJoin) {

            // The sub-select is rendered against the same command, so its parameters take the next
            // keys and the outer and inner values can't collide.
            var subSql = (new PostgresSelectCommand(this._provider, queryJoin.Query)).RenderQuery(command);
            // An explicit TableAlias wins; otherwise the counter is pre-incremented, so the first
            // generated alias is "alias1", not "alias0".
            string aliasName = queryJoin.TableAlias ?? "alias" + (++aliasCounter);

            // The sub-select returns pairs of output alias (Key) and source field (Value); the
            // join needs the alias under which the join field is exposed, and a missing match
            // leaves a default pair with a null Key.
            var qFieldAlias = subSql.Item2.FirstOrDefault(m => m.Value == queryJoin.JoinField);
            if (qFieldAlias.Key == null) throw new OrmException("Subquery join field not found");

            // The outer side of the ON is always strongly named so it is tied to its table even
            // when column names repeat across joined tables.
            sql.Append($"({subSql.Item1}) {aliasName} ON {Quote(aliasName, qFieldAlias.Key)}={Quote(queryJoin.SubQueryField, true)} ");
        }
        /// <summary>
        /// Renders every join in the collection in order into one string of JOIN clauses, or an
        /// empty string when the collection is null or empty.
        /// </summary>
        protected string ParseJoin(global::Npgsql.NpgsqlCommand command, iMetaDataTable Table, JoinCollection JoinColl) {
            //Build A List of Tables we ave used
            List<iMetaDataTable> processtables = new List<iMetaDataTable>() { Table };
            var joinResult = new StringBuilder();

            if (JoinColl != null) {
                // Each join first gets its keyword, then one of three shapes: a sub-query join, a
                // table with a free condition, or a column-to-column join.
                foreach (var baseJoin in JoinColl) {
                    
                    //If we are not the firt join we need to add a space
                    if (joinResult.Length > 0) joinResult.Append(" ");

                    //Add join type
                    switch (baseJoin.Type) {
                    // Outer maps to LEFT JOIN; a type outside these three cases writes no keyword.
                    case JoinType.Inner: joinResult.Append("INNER JOIN "); break;
                    case JoinType.Outer: joinResult.Append("LEFT JOIN "); break;
                    case JoinType.Right: joinResult.Append("RIGHT JOIN "); break;
                    }

                    // Sub-query joins write their own table expression and ON clause, so the loop
                    // moves straight to the next join.
                    if (baseJoin is QueryJoin queryJoin) {
                        this.RenderQueryJoin(command, joinResult, queryJoin);
                        continue;
                    };

                    // A table joined on an arbitrary condition; alias tables are written as
                    // "real_table alias" so later references can use the alias name.
                    if (baseJoin is IQueryConditionJoin sqj) {
                        iMetaDataTable t = sqj.Table;
                        if (t is MetaDataAliasTable matb) {
                            joinResult.Append(Quote(matb.AliasedTable)).Append(" ").Append(matb.Name);
                        } else {
                            joinResult.Append(Quote(t));
                        }
                        // ParseConditions only accepts a collection, so a single condition is
                        // wrapped in a new one-item collection first.
                        var condition = sqj.Condition is ConditionCollection ?
                                    (ConditionCollection)sqj.Condition :
                                    new ConditionCollection(sqj.Condition);
                        var cond = ParseConditions(command, condition);
                        joinResult.Append(" ON (").Append(cond).Append(")");
                        continue;
                    }
                    // For a column join, the side whose table is not yet in the processed list is
                    // the table being joined in; for example, with base table A and Column1 on A,
                    // Column2's table is joined.
                    if (baseJoin is Join join) {
                        //we need to verify if this join is how this table should get joined in
                        // or if we should join the other way around...
                        //lets just see if col1 is already handled...

                        iMetaDataTable tableToJoin = (processtables.Contains(join.Column1.Parent)) ? join.Column2.Parent : join.Column1.Parent;

                        if (tableToJoin is MetaDataAliasTable matd) {
                            joinResult.Append(Quote(matd.AliasedTable)).Append(" ").Append(matd.Name).Append(" "); ;
                        } else {
                            joinResult.Append(Quote(tableToJoin)).Append(" ");
                        }
                        // Writes "ON column2 op column1", both strongly named, with the operator
                        // text coming from the provider.
                        joinResult.Append("ON ").Append(Quote(join.Column2, true)).Append(PostgresProvider.JoinConditionToString(join.JoinCondition)).Append(Quote(join.Column1, true)).Append(" ");

                        // Extra conditions are added after the column match, joined by AND or OR
                        // according to the collection's Where setting and parenthesised so their
                        // own ORs stay grouped.
                        if (join.ConditionCollection != null && join.ConditionCollection.Count > 0) {
                            var cond = ParseConditions(command, join.ConditionCollection);
                            if (cond.Length > 0) joinResult.Append(join.ConditionCollection.Where == WhereCondition.And ? " AND " : " OR ").Append("(").Append(cond).Append(")");
                        }
                    }
                }
            }

            return joinResult.ToString();
        }

        /// <summary>
        /// Writes the SQL aggregate for a field, using its table-qualified StrongName; List has no
        /// case here and throws, and only the group-by path below renders List.
        /// </summary>
        public virtual void AppendAggregatorExpression(StringBuilder builder, MetaDataFieldWithAggregation aggregation) {
            switch (aggregation.Aggregation) {
                case FieldAggregation.Sum:
                    builder.AppendFormat("SUM({0})", aggregation.StrongName);
                    break;
                case FieldAggregation.Year:
                    builder.AppendFormat("EXTRACT(YEAR FROM {0})", aggregation.StrongName);
                    break;
                case FieldAggregation.Distinct:
                    builder.AppendFormat("DISTINCT({0})", aggregation.StrongName);
                    break;
                case FieldAggregation.CountDistinct:
                    builder.AppendFormat("COUNT(DISTINCT({0}))", aggregation.StrongName);
                    break;
                case FieldAggregation.Count:
                    // Written in lower case unlike the others, which PostgreSQL treats
                    // identically.
                    builder.AppendFormat("count({0})", aggregation.StrongName);
                    break;
                case FieldAggregation.Max:
                    builder.AppendFormat("MAX({0})", aggregation.StrongName);
                    break;
                case FieldAggregation.Min:
                    builder.AppendFormat("MIN({0})", aggregation.StrongName);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Wraps a field in a conversion: the null checks yield a boolean expression in parentheses
        /// and Date keeps only the date part.
        /// </summary>
        public virtual void AppendMetaDataFieldWithConversion(StringBuilder builder, MetaDataFieldWithConversion conversion) {
            switch (conversion.Conversion) {
                case FieldConversion.IsNull:
                    builder.AppendFormat("({0} IS NULL)", conversion.StrongName);
                    break;
                case FieldConversion.IsNotNull:
                    builder.AppendFormat("({0} IS NOT NULL)", conversion.StrongName);
                    break;
                case FieldConversion.Date:
                    builder.AppendFormat("DATE({0})", conversion.StrongName);
                    break;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds "COALESCE(a, b, ...)" from mixed clauses, for example a field and the number 0
        /// give "COALESCE(table.col, &lt;par key&gt;)", so the first non-null value wins in SQL.
        /// </summary>
        public virtual StringBuilder ParseCoalesce(global::Npgsql.NpgsqlCommand command, IEnumerable<object> clauses) {
            var sb = new StringBuilder();

            foreach (object clause in clauses) {
                if (sb.Length > 0 && clause != DBNull.Value) sb.Append(", ");

                // Primitives, strings and other non-Object type codes are bound as parameters.
                // Unrecognised objects are bound through their ToString text. Nulls in DBNull are
                // skipped, with no separator written for them.
                switch (Type.GetTypeCode(clause.GetType())) {
                    // For objects the checks run from most specific to most general: aggregation,
                    // conversion, named expression, literal, entity field, plain field, and
                    // finally the object's text as a parameter.
                    case TypeCode.Object:
                        var mdfa = clause as MetaDataFieldWithAggregation;
                        if (mdfa != null) {
                            AppendAggregatorExpression(sb, mdfa);
                        } else {
                            var mdfc = clause as MetaDataFieldWithConversion;
                            if (mdfc != null) {
                                AppendMetaDataFieldWithConversion(sb, mdfc);
                            } else {
                                var mde = clause as MetaDataExpression;
                                if (mde != null) {
                                    if (!string.IsNullOrEmpty(mde.Name)) sb.Append(mde.Name);
                                    else sb.Append(mde.ValueExpression);
                                } else {
                                    var le = clause as LiteralExpression;
                                    if (le != null) {
                                        sb.Append(le.Value);
                                    } else {
                                        var ief = clause as iEntityField;
                                        if (ief != null) {
                                            sb.Append(Quote(ief.Field, true));
                                        } else {
                                            var imdf = clause as iMetaDataField;
                                            if (imdf != null) {
                                                sb.Append(Quote(imdf, true));
                                            } else {
                                                // Anything unrecognised is bound through its
                                                // ToString text, so it arrives in SQL as a string
                                                // parameter.
                                                sb.Append(AddParameter(command, clause.ToString()));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case TypeCode.Empty:
                        break;
                    case TypeCode.DBNull:
                        break;

                    default:
                        // Numbers, strings, dates and other primitives are bound as parameters
                        // with their own runtime type.
                        sb.Append(AddParameter(command, clause));
                        break;
                }
            }

            // The wrapper is added after the loop so the separator check above only counts the
            // clause text itself.
            sb.Insert(0, "COALESCE(");
            sb.Append(")");

            return sb;
        }

        /// <summary>
        /// Renders the comma-separated ORDER BY list without the keyword, or an empty string for a
        /// null or empty collection.
        /// </summary>
        protected virtual string ParseOrderBy(global::Npgsql.NpgsqlCommand command, OrderByCollection orderBy) {
            if (orderBy == null) return string.Empty;
            if (orderBy.Count <= 0) return string.Empty;

            var sb = new StringBuilder();
            foreach (object obc in orderBy) {
                if (sb.Length > 0) sb.Append(", ");
                // Vector or geometry ordering: renders "field operator key" so rows are sorted by
                // the operator's result against the bound value.
                if (obc is EmbeddingStoreOrderBy eso) {

                    // https://github.com/pgvector/pgvector/blob/master/src/vector.c#L193
                    // SELECT (embedding <#> '[1,2,3]')::decimal, * from entity_storage_image_vector ORDER BY embedding <#> '[1,2,3]' LIMIT 3;

                    string refkey = NextParameterKey(command);
                    // The key is taken before the value is added, which is correct only because
                    // the parameter is added right away and the next key counts it.
                    command.Parameters.AddWithValue(refkey, eso.Embedding);
                    // Whether the field is table-qualified follows the collection's
                    // UseStrongFieldNames setting.
                    sb.Append(Quote(eso.Field, orderBy.UseStrongFieldNames));
                    string operatorsymbol;

                    switch (eso.Operator) {
                        case EmbeddingStoreOrderBy.OperatorType.SquaredDistance:
                            operatorsymbol = " <-> ";//https://github.com/pgvector/pgvector?tab=readme-ov-file#querying-1
                            break;

                        case EmbeddingStoreOrderBy.OperatorType.GeometricOverlapOrIntersect:
                            operatorsymbol = " && ";
                            break;

                        case EmbeddingStoreOrderBy.OperatorType.GeometricContained:
                            operatorsymbol = " @> ";
                            break;

                        case EmbeddingStoreOrderBy.OperatorType.SpecificDistance:
                            operatorsymbol = " ST_DWithin ";
                            break;

                        default:
                            throw new Exception($"Unsupported operator {eso.Operator}");
                    }

                    sb.Append(operatorsymbol).Append(refkey);
                    continue;
                }

                // A normal sort entry: coalesced clauses when present, otherwise the field
                // rendered by its kind, followed by the direction.
                if (obc is OrderByCollection.StoreOrderBy sob) {
                    //No Coalesce need if its a normal Field
                    if (!sob.clauses.IsEmpty()) {
                        sb.Append(this.ParseCoalesce(command, sob.clauses));
                    } else {
                        // Same order of kind checks as in ParseCoalesce, so an aggregate or
                        // conversion can be sorted on directly.
                        var mdfa = sob.field as MetaDataFieldWithAggregation;
                        if (mdfa != null) {
                            AppendAggregatorExpression(sb, mdfa);
                        } else {
                            var mdfc = sob.field as MetaDataFieldWithConversion;
                            if (mdfc != null) {
                                AppendMetaDataFieldWithConversion(sb, mdfc);
                            } else {
                                var mde = sob.field as MetaDataExpression;
                                if (mde != null) {
                                    if (!string.IsNullOrEmpty(mde.Name)) sb.Append(mde.Name);
                                    else sb.Append(mde.ValueExpression);
                                } else {
                                    if (sob.field != null) {
                                        sb.Append(Quote(sob.field, orderBy.UseStrongFieldNames));
                                    } else {
                                        sb.Append(sob.field.Name);
                                    }
                                }
                            }
                        }
                    }
                    // Every direction other than Ascending writes DESC.
                    sb.Append(" ").Append((sob.direction == OrderByDirection.Ascending) ? "ASC" : "DESC");
                    continue;
                }
                // A literal entry is written verbatim through its ToString text.
                if (obc is LiteralExpression) {
                    sb.Append(obc.ToString());
                    continue;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Renders the GROUP BY list without the keyword; empty text for a null or empty grouping.
        /// </summary>
        protected virtual string ParseGroupBy(global::Npgsql.NpgsqlCommand command, GroupBy groupBy) {
            if ((groupBy != null) && (groupBy.Count > 0)) {
                var sb = new StringBuilder();
                // The same coalesce-or-field logic as ordering, with an extra List aggregation
                // that only grouping supports.
                foreach (GroupBy.Grouping g in groupBy.ToList()) {
                    if (sb.Length > 0) sb.Append(", ");

                    //No Coalesce need if its a normal Field
                    if (!g.clauses.IsEmpty()) {
                        sb.Append(ParseCoalesce(command, g.clauses));
                    } else {
                        var mdfa = g.field as MetaDataFieldWithAggregation;
                        if (mdfa != null) {
                            switch (mdfa.Aggregation) {
                                case FieldAggregation.List:
                                    // Joins the distinct values cast to text with
                                    // GroupConcatSeparator, so one row carries all values of the
                                    // group in a single string.
                                    sb.AppendFormat("string_agg(distinct {0}::text, '{1}')", mdfa.StrongName, GroupConcatSeparator);
                                    break;
                                case FieldAggregation.Sum:
                                    sb.AppendFormat("SUM({0})", mdfa.StrongName);
                                    break;
                                case FieldAggregation.Year:
                                    sb.AppendFormat("EXTRACT(YEAR FROM {0})", mdfa.StrongName);
                                    break;
                                case FieldAggregation.Distinct:
                                    sb.AppendFormat("DISTINCT({0})", mdfa.StrongName);
                                    break;
                                case FieldAggregation.CountDistinct:
                                    sb.AppendFormat("COUNT(DISTINCT({0}))", mdfa.StrongName);
                                    break;
                                case FieldAggregation.Count:
                                    sb.AppendFormat("count({0})", mdfa.StrongName);
                                    break;
                                case FieldAggregation.Max:
                                    sb.AppendFormat("MAX({0})", mdfa.StrongName);
                                    break;
                                case FieldAggregation.Min:
                                    sb.AppendFormat("MIN({0})", mdfa.StrongName);
                                    break;
                                default:
                                    throw new NotImplementedException();
                            }
                        } else {
                            var mdfc = g.field as MetaDataFieldWithConversion;
                            if (mdfc != null) {
                                switch (mdfc.Conversion) {
                                    case FieldConversion.IsNull:
                                        sb.AppendFormat("({0} IS NULL)", mdfc.StrongName);
                                        break;
                                    case FieldConversion.IsNotNull:
                                        sb.AppendFormat("({0} IS NOT NULL)", mdfc.StrongName);
                                        break;
                                    case FieldConversion.Date:
                                        sb.AppendFormat("DATE({0})", mdfc.StrongName);
                                        break;
                                    default:
                                        throw new NotImplementedException();
                                }
                            } else {
                                // Only the expression's value text is used here, unlike ordering,
                                // which prefers the expression's Name when it has one.
                                var mde = g.field as MetaDataExpression;
                                if (mde != null) {
                                    sb.Append(mde.ValueExpression);
                                } else {
                                    // Grouping-level setting decides between table-qualified and
                                    // bare names.
                                    if (groupBy.UseStrongFieldNames) sb.Append(g.field.StrongName);
                                    else sb.Append(g.field.Name);
                                }
                            }
                        }
                    }
                }

                return sb.ToString();
            } else {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the value that follows LIMIT: MaxRows 10 and StartRow 20 give "10 OFFSET 20",
        /// MaxRows 10 alone gives "10", and a MaxRows of 0 gives empty text, so an offset without a
        /// row count is dropped.
        /// </summary>
        protected virtual string ParseLimit(global::Npgsql.NpgsqlCommand command, Limit limit) {
            var sb = new StringBuilder();
            if (limit != null) {
                if (limit.StartRow > 0 && limit.MaxRows > 0) {
                    sb.AppendFormat("{0} OFFSET {1}", limit.MaxRows.ToString(), limit.StartRow.ToString());
                } else
if (limit.MaxRows > 0) {
                    sb.AppendFormat("{0}", limit.MaxRows.ToString());
                }
            }

            return sb.ToString();
        }
        
        /// <summary>
        /// Maps a condition type to its operator text; keyword operators carry surrounding spaces
        /// because the operands are appended directly against them.
        /// </summary>
        public string ConditionTypeToString(ConditionType condition) {
            String qs = "";
            switch (condition) {
                case ConditionType.Like: qs = " LIKE "; break;
                case ConditionType.EQ: qs = "="; break;
                case ConditionType.NE: qs = "!="; break;
                case ConditionType.GreaterThan: qs = ">"; break;
                case ConditionType.GreaterThanOrEqual: qs = ">="; break;
                case ConditionType.LowerThan: qs = "<"; break;
                case ConditionType.LowerThanOrEqual: qs = "<="; break;
                case ConditionType.NotInCollection: qs = " NOT IN "; break;
                case ConditionType.InCollection: qs = " IN "; break;

                // EmptyNull and NotEmptyNull share the plain IS NULL / IS NOT NULL text;
                // ParseCondition builds the different left-hand side they need.
                case ConditionType.EmptyNull:
                case ConditionType.Null: qs = " IS NULL "; break;

                case ConditionType.NotEmptyNull:
                case ConditionType.NotNull: qs = " IS NOT NULL "; break;

                // PostgreSQL case-insensitive regular-expression match and its negation.
                case ConditionType.Match: qs = " ~* "; break;
                case ConditionType.NotMatch: qs = " !~* "; break;
                default: throw new QuaraNo.Orm.Exceptions.UnknownConditionTypeException();
            }
            return qs;
        }

        /// <summary>
        /// Joins the rendered conditions, putting each item's own Where connector (AND or OR)
        /// before it; the first rendered item gets no connector, and items that render as empty are
        /// skipped without one.
        /// </summary>
        protected string ParseConditions(global::Npgsql.NpgsqlCommand command, ConditionCollection conditions) {
            StringBuilder sb = new StringBuilder();

            foreach (var qi in conditions) {
                var type = qi.GetType();
                // Exact type checks, so a subclass of one of these types falls through to the
                // general ParseCondition branch.
                if (type == typeof(ConditionCollection)) {
                    if (((ConditionCollection)qi).Count > 0) {
                        var cond = ParseConditions(command, (ConditionCollection)qi);
                        if (cond.Length > 0) {
                            // A nested collection becomes one parenthesised group, so its inner
                            // ORs can't bind with the outer ANDs.
                            if (sb.Length > 0) sb.Append(qi.Where == WhereCondition.And ? " AND " : " OR ");
                            sb.Append("(").Append(cond).Append(") ");
                        }
                    }
                } else if (type == typeof(ConditionExpression)) {
                    var cond = ParseConditionExpression(command, (ConditionExpression)qi);
                    if(cond.Length>0) {
                        if (sb.Length > 0) sb.Append(qi.Where == WhereCondition.And ? " AND " : " OR ");
                        sb.Append(cond);
                    }
                } else if (type == typeof(ConditionMatch)) {
                    // ConditionMatch has no rendering and stops the parse.
                    throw new NotImplementedException();
                } else if (type == typeof(ConditionFieldEqual)) {
                    var cond = ParseConditionFieldEqual(command, qi as ConditionFieldEqual);
                    if (cond.Length > 0) {
                        if (sb.Length > 0) sb.Append(qi.Where == WhereCondition.And ? " AND " : " OR ");
                        sb.Append(cond);
                    }
                } else {
                    var cond = ParseCondition(command, qi);
                    if (cond.Length > 0) {
                        if (sb.Length > 0) sb.Append(qi.Where == WhereCondition.And ? " AND " : " OR ");
                        sb.Append(cond);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Binds using the value's runtime type as the target type.
        /// </summary>
        protected virtual string AddParameter(global::Npgsql.NpgsqlCommand command, object Value) {
            return AddParameter(command, Value.GetType(), Value);
        }
        protected virtual string AddParameter(global::Npgsql.NpgsqlCommand command, iMetaDataField imdf, object Value) {
            return AddParameter(command, imdf.FieldType, Value);
        }
        /// <summary>
        /// A FieldValue marked null is bound as DBNull, and its metadata's field type drives the
        /// conversion.
        /// </summary>
        protected virtual string AddParameter(global::Npgsql.NpgsqlCommand command, FieldValue Value) {
            return AddParameter(command, Value.MetaData.FieldType, Value.isNull ? DBNull.Value : Value.Value);
        }

        /// <summary>
        /// Keys run par0, par1, ... after the provider's prefix, derived from the current parameter
        /// count, so every key must be added to the command before the next key is asked for.
        /// </summary>
        protected virtual string NextParameterKey(global::Npgsql.NpgsqlCommand command) {
            return PostgresProvider.ParameterPrefix + "par" + command.Parameters.Count;
        }

        /// <summary>
        /// Adds one parameter and returns its key for splicing into SQL; type is the target column
        /// type and decides how enums, Guids and booleans are converted.
        /// </summary>
        protected virtual string AddParameter(global::Npgsql.NpgsqlCommand command, Type type, Object value) {
            var key = NextParameterKey(command);

            // Self-unwrap FieldValues!
            if (value is FieldValue fv) value = fv.Value;

            // Null when the value is null, so the enum checks below are false for a null value.
            var isEnum = value?.GetType()?.NormalizeFieldType()?.IsEnum();

            // Enums go in as their name for text columns and as their integer value otherwise;
            // Guids become text only for string columns.
            if (value == null)
                command.Parameters.AddParameterWithFixedValue(key, null);
            else if (isEnum == true && type == typeof(string))
                command.Parameters.AddParameterWithFixedValue(key, value.ToString());
            else if (isEnum == true)
                command.Parameters.AddParameterWithFixedValue(key, (int)ConvertValue.ConvertTo(type, value));
            else if (value is Guid)
                if (type == typeof(string))
                    command.Parameters.AddParameterWithFixedValue(key, value.ToString());
                else
                    command.Parameters.AddParameterWithFixedValue(key, value);
            else if (type == typeof(Boolean))
                command.Parameters.AddParameterWithFixedValue(key, ConvertValue.To<Boolean?>(value)); // Postgres doesn't support bools as ints.
            else
                command.Parameters.AddParameterWithFixedValue(key, value);

            // Callers place this key in the SQL text where the value belongs.
            return key;
        }
        protected string ParseCondition(global::Npgsql.NpgsqlCommand command, ICondition qi) {
            return ParseCondition(command, qi, false);
        }
        /// <summary>
        /// Renders one field condition: the left side is the field (or its formatted form), then
        /// the operator, then a field reference, an expression, or bound parameters as the type
        /// requires.
        /// </summary>
        protected string ParseCondition(global::Npgsql.NpgsqlCommand command,  ICondition qi, bool ForceCaseInsensitive) {
            StringBuilder sb = new StringBuilder();

            iMetaDataField imdf = qi.MetaDataField;
            String fieldformat;
            String val;
            // False for types such as Null and NotNull, which take no right-hand value.
            bool NeedAdditionalValue = qi.ConditionNeedsAdditionalValue(qi.ConditionType);


            // Compares two columns, such as "a.x=b.y", with no parameter bound.
            if (NeedAdditionalValue && qi.Value is ConditionValueFieldReference) {
                sb.Append(Quote(imdf, true)).Append(ConditionTypeToString(qi.ConditionType)).Append(Quote(((ConditionValueFieldReference)qi.Value).Field, true));
            } else if (NeedAdditionalValue && qi.Value is ConditionValueExpression) {
                // A raw SQL expression on the right is wrapped in parentheses so it is compared as
                // one value.
                sb.Append(Quote(imdf, true)).Append(ConditionTypeToString(qi.ConditionType)).Append("(").Append(((ConditionValueExpression)qi.Value).ValueExpression).Append(")");
            } else {
                // The empty-null types test a "(field = 1 OR NULL)" expression instead of the bare
                // field.
                if ((qi.ConditionType == ConditionType.NotEmptyNull) || (qi.ConditionType == ConditionType.EmptyNull)) {
                    sb.Append("(").Append(Quote(imdf, true)).Append(" = 1 OR NULL)").Append(ConditionTypeToString(qi.ConditionType));
                } else {
                    // FieldFormat is a format string whose {0} receives "table.field", so for
                    // example "lower({0})" gives "lower(t.name)".
                    if (qi is Condition && (fieldformat = ((Condition)qi).FieldFormat) != null) {
                        sb.Append(String.Format(fieldformat, String.Format("{0}.{1}", imdf.Parent.Name, imdf.Name))).Append(ConditionTypeToString(qi.ConditionType));
                    } else {
                        sb.Append(Quote(imdf, true)).Append(ConditionTypeToString(qi.ConditionType));
                    }
                }

                if (NeedAdditionalValue) {
                    // IN and NOT IN bind each element as its own parameter inside one pair of
                    // parentheses.
                    if (qi.ConditionType == ConditionType.InCollection || qi.ConditionType == ConditionType.NotInCollection) {
                        sb.Append("(");
                        int ParameterCount = 0;
                        // A string is IEnumerable of chars, so it is excluded here and handled as
                        // a comma list below.
                        if (!(qi.Value is string) && qi.Value is IEnumerable) {
                            bool Empty = true;
                            foreach (object s in ((IEnumerable)qi.Value)) {
                                if (ParameterCount++ > 0) sb.Append(",");
                                FieldValue fv = new FieldValue(imdf);
                                fv.SetValueAsType(s);
                                val = AddParameter(command, imdf, fv);
                                sb.Append(val);
                                Empty = false;
                            }
                            // An empty collection renders "(null)" because "IN ()" is not valid
                            // SQL, so IN matches no rows. NOT IN takes a subquery with no rows
                            // instead, of the column's own type, so it excludes no row.
                            if (Empty) sb.Append(qi.ConditionType == ConditionType.NotInCollection ? "SELECT " + Quote(imdf, true) + " WHERE false" : "null");
                        } else {
                            // A string value is split on commas, so "1,2,3" binds three parameters
                            // and renders "(key0,key1,key2)", each converted to the field's type
                            // through FieldValue.
                            foreach (string s in qi.Value.ToString().BreakIntoSegments(',')) {
                                if (ParameterCount++ > 0) sb.Append(",");
                                FieldValue fv = new FieldValue(imdf);
                                fv.SetValueAsType(s);
                                val = AddParameter(command, imdf, fv);
                                sb.Append(val);
                            }
                        }
                        sb.Append(")");
                    } else {
                        // Single-value operators bind the value using the field's declared type.
                        val = AddParameter(command, imdf, qi.Value);
                        // ValueFormat wraps the parameter key the way FieldFormat wraps the field,
                        // for example "lower({0})" around the key.
                        if (qi is Condition && (fieldformat = ((Condition)qi).ValueFormat) != null) {
                            sb.Append(String.Format(fieldformat, val));
                        } else {
                            sb.Append(val);
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Compares two fields by their table-qualified StrongNames, with no parameters bound.
        /// </summary>
        protected string ParseConditionFieldEqual(global::Npgsql.NpgsqlCommand command, ConditionFieldEqual cfe) {
            StringBuilder sb = new StringBuilder();

            sb.Append(cfe.MetaDataField.StrongName).Append(ConditionTypeToString(cfe.ConditionType)).Append(cfe.MetaDataFieldEqual.StrongName);

            return sb.ToString();
        }

        /// <summary>
        /// Renders a condition whose left side is free text held in Field rather than a metadata
        /// field.
        /// </summary>
        protected string ParseConditionExpression(global::Npgsql.NpgsqlCommand command, ConditionExpression ConExpr) {
            StringBuilder sb = new StringBuilder();
            String val;
            //If their is now field we will check the value if its an expression
            if (ConExpr.Value is ConditionValueExpression && ConExpr.Field == null) {
                // With no field, the expression alone forms the whole condition.
                sb.Append(((ConditionValueExpression)ConExpr.Value).ValueExpression);
            } else if (ConExpr.Value is ConditionValueExpression && ConExpr.ConditionNeedsAdditionalValue(ConExpr.ConditionType)) {
                // An expression on the right is parenthesised after the field and operator.
                sb.Append(ConExpr.Field).Append(ConditionTypeToString(ConExpr.ConditionType)).Append("(" + ((ConditionValueExpression)ConExpr.Value).ValueExpression + ")");
            } else {
                // Otherwise the value, when the type needs one, is bound with its runtime type.
                sb.Append(ConExpr.Field).Append(ConditionTypeToString(ConExpr.ConditionType));
                if (ConExpr.ConditionNeedsAdditionalValue(ConExpr.ConditionType)) {
                    val = AddParameter(command, ConExpr.Value.GetType(), ConExpr.Value);
                    sb.Append(val);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns a qualified name into an alias without dots, for example "orders.id" becomes
        /// "ordersid".
        /// </summary>
        protected string GetStrongAlias(iMetaDataField mdf) {
            return mdf.StrongName.Replace(".", "");
        }

        /// <summary>
        /// Appends each item's rendering in order with no separator, so items such as AddValue that
        /// begin with their own operator can follow the previous item; item types not listed add
        /// nothing.
        /// </summary>
        public virtual string RenderSqlExpression(global::Npgsql.NpgsqlCommand command, SqlExpression expressions) {
            StringBuilder sb = new StringBuilder();
            foreach (var expression in expressions.Items) {
                var type = expression.GetType();
                if (type == typeof(SqlExpression.SqlExpressionIfNull)) {
                    sb.Append(IfNull(command, (object[])expression.Values));
                } else if (type == typeof(SqlExpression.SqlExpressionConcat)) {
                    sb.Append(Concat(command, (object[])expression.Values));
                } else if (type == typeof(SqlExpression.SqlExpressionAddValue)) {
                    sb.Append(AddValue(command, (object[])expression.Values));
                } else if (type == typeof(SqlExpression.SqlExpressionNow)) {
                    sb.Append(Now(command));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Server-side current timestamp, evaluated by PostgreSQL instead of being bound as a
        /// value.
        /// </summary>
        public virtual string Now(global::Npgsql.NpgsqlCommand command) {
            return "NOW()";
        }

        /// <summary>
        /// Returns " + value" so it adds to the text produced just before it; only the first value
        /// is used.
        /// </summary>
        public virtual string AddValue(global::Npgsql.NpgsqlCommand command, params object[] values) {
            if (values.IsEmpty()) throw new Exception("ADDVALUE requires a parameter");

            return " + " + ExpressionValueAsParameter(command, values.First());
        }

        //If certain items are null it will help you
        public virtual string IfNull(global::Npgsql.NpgsqlCommand command, params object[] values) {
            // Any value may be null, and COALESCE returns the first that isn't.
            if (values.IsEmpty()) throw new Exception("IFNULL requires parameters");

            return "COALESCE(" + CommaSeperatedValues(command, values).ToString() + ")";

        }

        /// <summary>
        /// PostgreSQL's CONCAT ignores null arguments.
        /// </summary>
        public virtual string Concat(global::Npgsql.NpgsqlCommand command, params object[] values) {
            if (values.IsEmpty()) throw new Exception("CONCAT requires parameters");

            return "CONCAT(" + CommaSeperatedValues(command, values).ToString() + ")";
        }

        /// <summary>
        /// Renders each value through ExpressionValueAsParameter and separates them with ", ".
        /// </summary>
        protected virtual string CommaSeperatedValues(global::Npgsql.NpgsqlCommand command, params object[] values) {
            StringBuilder sb = new StringBuilder();

            foreach (object o in values) {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(ExpressionValueAsParameter(command, o));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Turns an expression operand into SQL: a literal NULL, an unqualified column name, or a
        /// parameter key.
        /// </summary>
        protected virtual string ExpressionValueAsParameter(global::Npgsql.NpgsqlCommand command, object value) {
            // Null and DBNull become the SQL keyword, so no parameter is added for them.
            if (value == null || value == System.DBNull.Value) return "NULL";
            var type = value.GetType().NormalizeFieldType();
            // The type code is taken from the normalized type, so the field checks below run on
            // that type.
            switch (Type.GetTypeCode(type)) {
                case TypeCode.Object:
                    // An entity field stands for its table field.
                    if (type.HasInterface(typeof(iEntityField))) {
                        return Quote(((iEntityField)value).Field);
                    }
                    if (type.HasInterface(typeof(iMetaDataField))) {
                        return Quote(((iMetaDataField)value));
                    } else {
                        // Any other object is bound as it is.
                        return AddParameter(command, value);
                    }
                case TypeCode.Empty:
                case TypeCode.Char:
                case TypeCode.String:
                    // Parameters are not spliced in as SQL, so text is bound as it is, unquoted.
                    return AddParameter(command, value);
                default:
                    return AddParameter(command, value);
            }
        }

    }
}
