/*
 * Runs query-building scenarios against a shared PostgreSQL shop schema. The Shop fixture creates
 * and fills a customers table and an orders table once for the class. Each test builds a Query
 * from conditions, joins, groupings, orderings, limits or select-list fields, fetches it through
 * the provider, and compares the columns with values traced from the seed rows. Result rows are
 * dictionaries keyed by the field objects placed in the query, so each assertion reads a row with
 * the same instance it selected. Ids and Column reduce results to order ids or to one column.
 */
using System.Data;
using QuaraNo.Orm.MetaData;

namespace QuaraNo.Orm.Npgsql.Tests;

/// <summary>Customers and their orders, made once for the composition tests.</summary>
public class Shop
{
    /// <summary>
    /// Db.Provider fails the fixture through an assertion when the POSTGRES_* settings cannot be
    /// read from the environment.
    /// </summary>
    public readonly PostgresProvider Provider = Db.Provider();
    /// <summary>
    /// The column order built here is the order the positional VALUES lists below rely on, so
    /// adding or moving a column means changing those inserts too.
    /// </summary>
    public readonly MetaDataTable Customers = new MetaDataTable(null, "shop_customers").Add("id", typeof(int)).Add("name", typeof(string)).Add("region", typeof(string));
    public readonly MetaDataTable Orders = new MetaDataTable(null, "shop_orders").Add("id", typeof(int)).Add("customer_id", typeof(int))
        .Add("amount", typeof(int)).Add("placed", typeof(DateTime)).Add("note", typeof(string)).Add("code", typeof(string));

    public Shop()
    {
        ((MetaDataField)Customers["id"]).PrimaryKey = ((MetaDataField)Orders["id"]).PrimaryKey = true;
        ((MetaDataField)Customers["name"]).Length = ((MetaDataField)Customers["region"]).Length = ((MetaDataField)Orders["note"]).Length = ((MetaDataField)Orders["code"]).Length = 20;
        using var connection = Provider.Connection;
        Provider.CreateTableFromMetaData(connection, Customers, true);
        Provider.CreateTableFromMetaData(connection, Orders, true);
        Provider.ExecuteQuery(connection, "INSERT INTO shop_customers OVERRIDING SYSTEM VALUE VALUES (1, 'Ada', 'north'), (2, 'Bob', 'south'), (3, 'Cy', 'north')");
        // Orders 1 and 2 belong to Ada, 3 to Bob and 4 to Cy, with amounts 10, 20, 5 and 7. The
        // notes of 2 and 4 are NULL and Y2 is upper case. Orders 1 and 4 share a day, and the
        // other two fall in a later year; every expected array below is traced from these rows.
        Provider.ExecuteQuery(connection, "INSERT INTO shop_orders OVERRIDING SYSTEM VALUE VALUES (1, 1, 10, '2025-03-01 10:00', 'x1', 'c1'), " +
            "(2, 1, 20, '2026-01-02 11:00', NULL, 'c2'), (3, 2, 5, '2026-02-03 12:00', 'Y2', 'c3'), (4, 3, 7, '2025-03-01 13:00', NULL, 'c4')");
    }
}

/// <summary>
/// xUnit makes one Shop for the whole class, so every test reads the same four orders and none may
/// change them.
/// </summary>
public class CompositionTests : IClassFixture<Shop>
{
    readonly PostgresProvider provider;
    readonly MetaDataTable customers, orders;

    public CompositionTests(Shop shop) => (provider, customers, orders) = (shop.Provider, shop.Customers, shop.Orders);

    /// <summary>
    /// Return the fixture's own field instances, which are the keys later lookups such as
    /// r[O("id")] use on result rows.
    /// </summary>
    iMetaDataField O(string name) => orders[name];
    iMetaDataField C(string name) => customers[name];

    List<Dictionary<iMetaDataField, object>> Fetch(Query query)
    {
        using var connection = provider.Connection;
        return provider.FetchData(connection, query);
    }

    /// <summary>
    /// Adds each condition in turn to a query over orders sorted by id, so expected arrays are
    /// written in ascending id order. Each condition's own Where setting links it to the one
    /// before.
    /// </summary>
    int[] Ids(params ICondition[] conditions)
    {
        var query = new Query().SetTable(orders).AddOrder(O("id"));
        foreach (var condition in conditions)
            query.AddCondition(condition);
        return Fetch(query).Select(r => (int)r[O("id")]).ToArray();
    }

    static object[] Column(List<Dictionary<iMetaDataField, object>> rows, iMetaDataField field) => rows.Select(r => r[field]).ToArray();

    [Fact]
    public void EachConditionTypeSelectsItsRows()
    {
        Condition Where(string field, ConditionType type, object value) => new(O(field), type, value);

        Assert.Equal(new[] { 1 }, Ids(Where("note", ConditionType.Like, "x%")));
        Assert.Equal(new[] { 1 }, Ids(Where("amount", ConditionType.EQ, 10)));
        // NE 10 keeps orders 2, 3 and 4, whose amounts are 20, 5 and 7.
        Assert.Equal(new[] { 2, 3, 4 }, Ids(Where("amount", ConditionType.NE, 10)));
        Assert.Equal(new[] { 1, 2 }, Ids(Where("amount", ConditionType.GreaterThan, 7)));
        Assert.Equal(new[] { 1, 2, 4 }, Ids(Where("amount", ConditionType.GreaterThanOrEqual, 7)));
        Assert.Equal(new[] { 3 }, Ids(Where("amount", ConditionType.LowerThan, 7)));
        Assert.Equal(new[] { 3, 4 }, Ids(Where("amount", ConditionType.LowerThanOrEqual, 7)));
        Assert.Equal(new[] { 2, 4 }, Ids(Where("note", ConditionType.Null, null)));
        Assert.Equal(new[] { 1, 3 }, Ids(Where("note", ConditionType.NotNull, null)));
        // EmptyNull and NotEmptyNull are checked on the integer customer_id column, and the
        // expected ids are taken as the test states them.
        Assert.Equal(new[] { 3, 4 }, Ids(Where("customer_id", ConditionType.EmptyNull, null)));
        Assert.Equal(new[] { 1, 2 }, Ids(Where("customer_id", ConditionType.NotEmptyNull, null)));
        // Match with ^y is expected to find the upper-case Y2, so the test requires a
        // case-insensitive match.
        Assert.Equal(new[] { 3 }, Ids(Where("note", ConditionType.Match, "^y")));
        // NotMatch returns only order 1 because the NULL notes of 2 and 4 make the comparison NULL
        // in SQL rather than true.
        Assert.Equal(new[] { 1 }, Ids(Where("note", ConditionType.NotMatch, "^y")));
        // ConditionType.IsNull, unlike ConditionType.Null, is expected to raise
        // UnknownConditionTypeException when the query runs.
        Assert.Throws<Exceptions.UnknownConditionTypeException>(() => Ids(Where("note", ConditionType.IsNull, null)));
    }

    [Fact]
    public void InListsComeFromCollectionsAndCommaText()
    {
        // Amounts 5 and 20 belong to orders 3 and 2, whether the list comes from an array or from
        // the comma text "5, 20" on the next line.
        Assert.Equal(new[] { 2, 3 }, Ids(new Condition(O("amount"), ConditionType.InCollection, new[] { 5, 20 })));
        Assert.Equal(new[] { 2, 3 }, Ids(new Condition(O("amount"), ConditionType.In, "5, 20")));
        // String items still match the integer column: excluding 5 and 20 leaves orders 1 and 4.
        Assert.Equal(new[] { 1, 4 }, Ids(new Condition(O("amount"), ConditionType.NotInCollection, new List<string> { "5", "20" })));
        // An empty IN list is expected to match nothing, and an empty NOT IN list to match every
        // order.
        Assert.Empty(Ids(new Condition(O("amount"), ConditionType.InCollection, new int[0])));
        Assert.Equal(new[] { 1, 2, 3, 4 }, Ids(new Condition(O("amount"), ConditionType.NotInCollection, new int[0])));
    }

    [Fact]
    public void NestedCollectionsJoinWithAndOrOr()
    {
        // amount > 15 or amount < 6 picks orders 2 and 3. The collection is bracketed as one term
        // and then ANDed with customer_id = 2, which leaves only order 3.
        var bigOrSmall = new ConditionCollection(new Condition(O("amount"), ConditionType.Greater, 15))
            .Add(new Condition(O("amount"), ConditionType.Lower, 6) { Where = WhereCondition.Or });
        // Where = Or on the collection itself links it to the preceding condition by OR: amount =
        // 10 (order 1) or customer 3 (order 4).
        var ofCy = new ConditionCollection(new Condition(O("customer_id"), ConditionType.Equal, 3)) { Where = WhereCondition.Or };

        Assert.Equal(new[] { 3 }, Ids(bigOrSmall, new Condition(O("customer_id"), ConditionType.Equal, 2)));
        Assert.Equal(new[] { 1, 4 }, Ids(new Condition(O("amount"), ConditionType.Equal, 10), ofCy));
    }

    [Fact]
    public void FormatsExpressionsAndColumnComparisonsRenderAsSql()
    {
        // Both formats wrap their side in UPPER, so the value y2 matches the stored Y2.
        Assert.Equal(new[] { 3 }, Ids(new Condition(O("note"), ConditionType.Equal, "y2") { FieldFormat = "UPPER({0})", ValueFormat = "UPPER({0})" }));
        // The raw expression stands where the field would go: only order 2 has amount * 2 (40)
        // above 30.
        Assert.Equal(new[] { 2 }, Ids(new ConditionExpression("shop_orders.amount * 2", ConditionType.Greater, 30)));
        // With no field expression, the value expression is expected to act as the whole
        // predicate, keeping order 3, the one amount below 6.
        Assert.Equal(new[] { 3 }, Ids(new ConditionExpression(null, ConditionType.Equal, new ConditionValueExpression("shop_orders.amount < 6"))));
        // A subquery value expression compares against max(amount), which is 20, so order 2.
        Assert.Equal(new[] { 2 }, Ids(new ConditionExpression("shop_orders.amount", ConditionType.Equal, new ConditionValueExpression("select max(amount) from shop_orders"))));
        Assert.Equal(new[] { 3 }, Ids(new Condition(O("amount"), ConditionType.Equal, new ConditionValueExpression("select min(amount) from shop_orders"))));
        // Only order 1 has id equal to its customer_id (1 = 1), whether compared by
        // ConditionFieldEqual or through a field reference on the value side.
        Assert.Equal(new[] { 1 }, Ids(new ConditionFieldEqual(O("id"), ConditionType.Equal, O("customer_id"))));
        Assert.Equal(new[] { 1 }, Ids(new Condition(O("id"), ConditionType.Equal, new ConditionValueFieldReference(O("customer_id")))));
    }

    /// <summary>
    /// Selects the order id and the customer name over one join, ordered by order id.
    /// </summary>
    Query OrdersWithCustomer(JoinBase join)
    {
        var query = new Query { Table = orders, Joins = { join } }.AddOrder(O("id"));
        query.Fields.Add(O("id")).Add(C("name"));
        return query;
    }

    [Fact]
    public void FieldJoinsWorkFromEitherSide()
    {
        // Type is left at its default, Inner; every order has a customer, so all four names come
        // back.
        var fromOrders = new Join { Column1 = O("customer_id"), Column2 = C("id") };
        // An outer join with an extra region condition keeps Bob's order 3 with DBNull.Value as
        // its name. The condition therefore restricts the join rather than dropping rows.
        var fromCustomers = new Join { Column1 = C("id"), Column2 = O("customer_id"), Type = JoinType.Outer,
            ConditionCollection = new ConditionCollection(new Condition(C("region"), ConditionType.Equal, "north")) };

        Assert.Equal(new object[] { "Ada", "Ada", "Bob", "Cy" }, Column(Fetch(OrdersWithCustomer(fromOrders)), C("name")));
        Assert.Equal(new object[] { "Ada", "Ada", DBNull.Value, "Cy" }, Column(Fetch(OrdersWithCustomer(fromCustomers)), C("name")));
    }

    [Fact]
    public void ConditionJoinsTakeAliasTablesAndQueryJoinsTakeSubqueries()
    {
        // Fields taken from the alias table belong to the alias "c", so the rows are keyed and
        // read by alias["name"], not by C("name").
        var alias = new MetaDataAliasTable("c", customers);
        var conditionJoin = new QueryConditionJoin { Table = alias, Condition = new ConditionFieldEqual(alias["id"], ConditionType.Equal, O("customer_id")) };
        var byAlias = new Query { Table = orders, Joins = { conditionJoin } }.AddOrder(O("id"));
        byAlias.Fields.Add(O("id")).Add(alias["name"]);

        // The subquery groups orders by customer and selects customer_id and then the sum of
        // amount.
        var sum = new MetaDataFieldWithAggregation(O("amount"), FieldAggregation.Sum);
        var totals = new Query { Table = orders, GroupBy = new GroupBy { new GroupBy.Grouping { field = O("customer_id") } } };
        totals.Fields.Add(O("customer_id")).Add(sum);
        // Refers to the sum by the names the generated SQL gives it: alias1 for the joined
        // subquery, whose TableAlias is unset, and _fld2 for its second selected field. Reordering
        // totals.Fields or changing the aliasing breaks this reference.
        var total = new MetaDataExpression("total", "alias1._fld2");
        var bySubquery = new Query { Table = customers, Joins = { new QueryJoin { Query = totals, JoinField = O("customer_id"), SubQueryField = C("id") } } }.AddOrder(C("id"));
        bySubquery.Fields.Add(C("name")).Add(total);

        Assert.Equal(new object[] { "Ada", "Ada", "Bob", "Cy" }, Column(Fetch(byAlias), alias["name"]));
        // Ada's 10 + 20 = 30, Bob's 5 and Cy's 7. They come back as long because PostgreSQL's SUM
        // over integers yields bigint.
        Assert.Equal(new object[] { 30L, 5L, 7L }, Column(Fetch(bySubquery), total));
    }

    [Fact]
    public void GroupByAFieldAConversionOrAYear()
    {
        var count = new MetaDataFieldWithAggregation(O("id"), FieldAggregation.Count);
        var day = new MetaDataFieldWithConversion(O("placed"), FieldConversion.Date);
        var year = new MetaDataFieldWithAggregation(O("placed"), FieldAggregation.Year);
        // Builds a query that selects the key and a count, grouped and ordered by the grouping
        // field. For the day and year cases, the grouping is a separate instance built the same
        // way as the key.
        Query Grouped(iMetaDataField key, iMetaDataField grouping) =>
            new Query { Table = orders, GroupBy = new GroupBy { new GroupBy.Grouping { field = grouping } }, Fields = new MetaDataFieldCollection().Add(key).Add(count),
                OrderBy = { new OrderByCollection.StoreOrderBy { field = grouping } } };

        var byCustomer = Fetch(Grouped(O("customer_id"), O("customer_id")));
        var byDay = Fetch(Grouped(day, new MetaDataFieldWithConversion(O("placed"), FieldConversion.Date)));
        var byYear = Fetch(Grouped(year, new MetaDataFieldWithAggregation(O("placed"), FieldAggregation.Year)));

        // Customer 1 has two orders, and customers 2 and 3 have one each.
        Assert.Equal(new object[] { 2L, 1L, 1L }, Column(byCustomer, count));
        // Orders 1 and 4 share the first day, and the two later orders fall on different days.
        Assert.Equal(new object[] { 2L, 1L, 1L }, Column(byDay, count));
        // The Date conversion comes back as a DateOnly value.
        Assert.Equal(new DateOnly(2025, 3, 1), byDay[0][day]);
        // Years are expected as decimal values, with two orders in each year.
        Assert.Equal(new object[] { 2025m, 2026m }, Column(byYear, year));
        Assert.Equal(new object[] { 2L, 2L }, Column(byYear, count));
    }

    [Fact]
    public void OrderByFieldsCoalesceAggregationsAndLiterals()
    {
        // Adds raw order items in turn; the id ordering used elsewhere is left out here.
        Query Ordered(params object[] items)
        {
            var query = new Query().SetTable(orders);
            foreach (var item in items)
                query.OrderBy.Add(item);
            return query;
        }
        int[] IdsOf(Query query) => Fetch(query).Select(r => (int)r[O("id")]).ToArray();
        var descending = new OrderByCollection.StoreOrderBy { field = O("amount"), direction = OrderByDirection.Descending };
        var coalesce = new OrderByCollection.StoreOrderBy { clauses = { O("note"), DBNull.Value, "a" } };
        var byTotal = new Query { Table = orders, GroupBy = new GroupBy { new GroupBy.Grouping { field = O("customer_id") } },
            OrderBy = { new OrderByCollection.StoreOrderBy { field = new MetaDataFieldWithAggregation(O("amount"), FieldAggregation.Sum), direction = OrderByDirection.Descending } } };
        byTotal.Fields.Add(O("customer_id"));

        // Descending amounts 20, 10, 7 and 5 give ids 2, 1, 4 and 3.
        Assert.Equal(new[] { 2, 1, 4, 3 }, IdsOf(Ordered(descending)));
        // direction defaults to Ascending: amounts 5, 7, 10 and 20 give ids 3, 4, 1 and 2.
        Assert.Equal(new[] { 3, 4, 1, 2 }, IdsOf(Ordered(new OrderByCollection.StoreOrderBy { field = O("amount") })));
        // The COALESCE of note, NULL and 'a' gives 'a' to the NULL notes of orders 2 and 4, which
        // sort first. The literal id ordering then puts 2 before 4.
        Assert.Equal(new[] { 2, 4, 1, 3 }, IdsOf(Ordered(coalesce, new LiteralExpression("shop_orders.id"))));
        // Literals are written as they are, so PostgreSQL's NULLS LAST puts orders 2 and 4 after
        // the notes, and the id literal orders those two.
        Assert.Equal(new[] { 3, 1, 2, 4 }, IdsOf(Ordered(new LiteralExpression("shop_orders.note DESC NULLS LAST"), new LiteralExpression("shop_orders.id"))));
        // Ordering by the descending sum per customer gives customer 1 (30), then 3 (7), then 2
        // (5).
        Assert.Equal(new object[] { 1, 3, 2 }, Column(Fetch(byTotal), O("customer_id")));
    }

    [Fact]
    public void LimitWithAndWithoutOffset()
    {
        // StartRow becomes the OFFSET and MaxRows the LIMIT.
        Query Page(int start, int rows) => new Query { Table = orders, Limit = new Limit { StartRow = start, MaxRows = rows } }.AddOrder(O("id"));

        Assert.Equal(new object[] { 1, 2 }, Column(Fetch(Page(0, 2)), O("id")));
        Assert.Equal(new object[] { 3, 4 }, Column(Fetch(Page(2, 2)), O("id")));
        // With MaxRows 0, all four rows are expected, so the StartRow of 2 has no effect either.
        Assert.Equal(4, Fetch(Page(2, 0)).Count);
    }

    [Fact]
    public void SelectListsTakeExpressionsCoalesceConversionsAndAliases()
    {
        var doubled = new MetaDataExpression("doubled", "shop_orders.amount * 2");
        // An expression with an empty name still gets its own column and key; count(*) comes back
        // as a long.
        var customerCount = new MetaDataExpression("", "select count(*) from shop_customers");
        // Falls back to code where note is NULL, which gives c2 and c4.
        var noteOrName = new MetaDataCoalesceField("note_or_code", O("note"), O("code"));
        var noNote = new MetaDataFieldWithConversion(O("note"), FieldConversion.IsNull);
        var hasNote = new MetaDataFieldWithConversion(O("note"), FieldConversion.IsNotNull);
        // The condition becomes a boolean column: true where the amount exceeds 9, for orders 1
        // and 2.
        var big = new MetaDataFieldConditionAlias("big", new Condition(O("amount"), ConditionType.Greater, 9));
        var total = new MetaDataAliasField("total", O("amount"));
        var query = new Query().SetTable(orders).AddOrder(O("id"));
        query.Fields.Add(doubled).Add(customerCount).Add(noteOrName).Add(noNote).Add(hasNote).Add(big).Add(total);

        var rows = Fetch(query);

        Assert.Equal(new object[] { 20, 40, 10, 14 }, Column(rows, doubled));
        Assert.Equal(new object[] { 3L, 3L, 3L, 3L }, Column(rows, customerCount));
        Assert.Equal(new object[] { "x1", "c2", "Y2", "c4" }, Column(rows, noteOrName));
        Assert.Equal(new object[] { false, true, false, true }, Column(rows, noNote));
        Assert.Equal(new object[] { true, false, true, false }, Column(rows, hasNote));
        Assert.Equal(new object[] { true, true, false, false }, Column(rows, big));
        Assert.Equal(new object[] { 10, 20, 5, 7 }, Column(rows, total));
    }

    [Fact]
    public void SelectListsTakeEachAggregation()
    {
        MetaDataFieldWithAggregation A(string field, FieldAggregation aggregation) => new(O(field), aggregation);
        var distinct = A("customer_id", FieldAggregation.Distinct);
        // Ordering by the literal 1 sorts by the first selected column, the distinct customer ids.
        var distinctQuery = new Query { Table = orders, Fields = new MetaDataFieldCollection().Add(distinct), OrderBy = { new LiteralExpression("1") } };
        var aggregations = new[] { A("note", FieldAggregation.List), A("customer_id", FieldAggregation.CountDistinct), A("id", FieldAggregation.Count),
            A("amount", FieldAggregation.Sum), A("amount", FieldAggregation.Max), A("amount", FieldAggregation.Min) };
        var bigOnes = new MetaDataFieldWithAggregation(O("amount"), FieldAggregation.Sum) { Condition = new Condition(O("amount"), ConditionType.Greater, 6) };
        // Grouping by customer and keeping only customer 1 leaves the single row that
        // Assert.Single takes.
        var query = new Query { Table = orders, GroupBy = new GroupBy { new GroupBy.Grouping { field = O("customer_id") } } }
            .AddCondition(new Condition(O("customer_id"), ConditionType.Equal, 1));
        foreach (var aggregation in aggregations.Append(bigOnes))
            query.Fields.Add(aggregation);

        var row = Assert.Single(Fetch(query));

        Assert.Equal(new object[] { 1, 2, 3 }, Column(Fetch(distinctQuery), distinct));
        // For orders 1 and 2: the only non-null note x1, one distinct customer, two ids, a sum of
        // 30 as a long, and a max of 20 and a min of 10 as int.
        Assert.Equal(new object[] { "x1", 1L, 2L, 30L, 20, 10, 2L }, aggregations.Append(bigOnes).Select(a => row[a]));
    }

    [Fact]
    public void WithoutUniqueAliasesColumnsKeepTheirNames()
    {
        // With SQLDontUseUniqueAlias, each column is aliased by its own name instead of _fldN.
        var query = new Query { Table = orders, QueryOptions = new QueryOptions { SQLDontUseUniqueAlias = true } }.AddOrder(O("id"));
        query.Fields.Add(O("id")).Add(O("amount"));
        var command = new PostgresSelectCommand(provider, query);

        // BuildCommand only builds the SQL without running it, and the command is disposed at the
        // end of the test.
        using var sql = command.BuildCommand();

        Assert.Contains("shop_orders.amount as amount", sql.CommandText);
        // SelectedFields is keyed by those column names in select order, and fetched rows are
        // still read by field.
        Assert.Equal(new[] { "id", "amount" }, command.SelectedFields.Keys);
        Assert.Equal(new object[] { 10, 20, 5, 7 }, Column(Fetch(query), O("amount")));
    }
}
