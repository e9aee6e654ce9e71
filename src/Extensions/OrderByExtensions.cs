/*
 * Adds vector-distance ordering to a query. The shorter AddOrder overloads pass down to the
 * four-argument one, which uses squared distance unless told otherwise and adds an ascending
 * EmbeddingStoreOrderBy to the query's order-by collection. The query is returned so calls can be
 * chained.
 */
using Pgvector;
using QuaraNo.Orm.Entities;
namespace QuaraNo.Orm.Npgsql.Extensions;
public static class OrderByExtensions {
    public static Query AddOrder(this Query query, iEntityField entityField, Vector embedding) {
        return AddOrder(query,entityField.Field, embedding);
    }

    public static Query AddOrder(this Query query,iMetaDataField imdf, Vector embedding) {
        return AddOrder(query,imdf,EmbeddingStoreOrderBy.OperatorType.SquaredDistance,embedding);
    }

    public static Query AddOrder(this Query query, iMetaDataField imdf,
        EmbeddingStoreOrderBy.OperatorType embeddingOperator, Vector embedding) {
        Add(query.OrderBy, new EmbeddingStoreOrderBy() {
            Field = imdf, Operator = embeddingOperator, 
            Embedding= embedding,
            Direction = OrderByDirection.Ascending
        });
       
        return query;
    }

    public static OrderByCollection Add(this OrderByCollection orderByCollection,EmbeddingStoreOrderBy embeddingStoreOrderBy) {
        orderByCollection.Collection.Add(embeddingStoreOrderBy);
        return orderByCollection;
    }
    
}
