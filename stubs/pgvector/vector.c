/*
 * Stand-in for the pgvector extension, written for this project from what the provider and the
 * Pgvector Npgsql plugin call: not pgvector itself. It offers the type "vector" with a dimension
 * modifier (VECTOR(3)), text input and output as [1,2,3], binary receive and send (int16
 * dimensions, int16 unused, then float4 values, in network byte order) and the operator <->,
 * the Euclidean distance as float8.
 */
#include "postgres.h"

#include <ctype.h>
#include <math.h>

#include "common/shortest_dec.h"
#include "fmgr.h"
#include "lib/stringinfo.h"
#include "libpq/pqformat.h"
#include "utils/array.h"
#include "utils/builtins.h"

PG_MODULE_MAGIC;

#define VECTOR_MAX_DIM 16000

typedef struct Vector
{
	int32		vl_len_;		/* varlena header */
	int16		dim;
	int16		unused;
	float4		x[FLEXIBLE_ARRAY_MEMBER];
} Vector;

#define PG_GETARG_VECTOR_P(n) ((Vector *) PG_DETOAST_DATUM(PG_GETARG_DATUM(n)))

static Vector *
new_vector(int dim)
{
	Size		size = offsetof(Vector, x) + sizeof(float4) * dim;
	Vector	   *v = (Vector *) palloc0(size);

	SET_VARSIZE(v, size);
	v->dim = dim;
	return v;
}

static void
check_dim(int dim, int32 typmod)
{
	if (dim < 1 || dim > VECTOR_MAX_DIM)
		ereport(ERROR, (errcode(ERRCODE_DATA_EXCEPTION),
						errmsg("vector must have between 1 and %d dimensions", VECTOR_MAX_DIM)));
	if (typmod != -1 && typmod != dim)
		ereport(ERROR, (errcode(ERRCODE_DATA_EXCEPTION),
						errmsg("expected %d dimensions, not %d", typmod, dim)));
}

static void
bad_input(const char *str)
{
	ereport(ERROR, (errcode(ERRCODE_INVALID_TEXT_REPRESENTATION),
					errmsg("invalid input syntax for type vector: \"%s\"", str)));
}

PG_FUNCTION_INFO_V1(vector_in);
Datum
vector_in(PG_FUNCTION_ARGS)
{
	char	   *str = PG_GETARG_CSTRING(0);
	int32		typmod = PG_GETARG_INT32(2);
	float4	   *x = (float4 *) palloc(sizeof(float4) * VECTOR_MAX_DIM);
	char	   *p = str;
	char	   *end;
	int			dim = 0;
	Vector	   *v;

	while (isspace((unsigned char) *p))
		p++;
	if (*p++ != '[')
		bad_input(str);
	for (;;)
	{
		if (dim == VECTOR_MAX_DIM)
			check_dim(dim + 1, -1);
		x[dim] = strtof(p, &end);
		if (end == p || isinf(x[dim]) || isnan(x[dim]))
			bad_input(str);
		dim++;
		for (p = end; isspace((unsigned char) *p); p++)
			;
		if (*p == ',')
			p++;
		else if (*p == ']')
			break;
		else
			bad_input(str);
	}
	for (p++; isspace((unsigned char) *p); p++)
		;
	if (*p != '\0')
		bad_input(str);

	check_dim(dim, typmod);
	v = new_vector(dim);
	memcpy(v->x, x, sizeof(float4) * dim);
	PG_RETURN_POINTER(v);
}

PG_FUNCTION_INFO_V1(vector_out);
Datum
vector_out(PG_FUNCTION_ARGS)
{
	Vector	   *v = PG_GETARG_VECTOR_P(0);
	StringInfoData buf;
	char		number[FLOAT_SHORTEST_DECIMAL_LEN];

	initStringInfo(&buf);
	appendStringInfoChar(&buf, '[');
	for (int i = 0; i < v->dim; i++)
	{
		if (i > 0)
			appendStringInfoChar(&buf, ',');
		float_to_shortest_decimal_buf(v->x[i], number);
		appendStringInfoString(&buf, number);
	}
	appendStringInfoChar(&buf, ']');
	PG_RETURN_CSTRING(buf.data);
}

PG_FUNCTION_INFO_V1(vector_typmod_in);
Datum
vector_typmod_in(PG_FUNCTION_ARGS)
{
	ArrayType  *modifiers = PG_GETARG_ARRAYTYPE_P(0);
	int			count;
	int32	   *values = ArrayGetIntegerTypmods(modifiers, &count);

	if (count != 1)
		ereport(ERROR, (errcode(ERRCODE_INVALID_PARAMETER_VALUE),
						errmsg("invalid type modifier")));
	check_dim(values[0], -1);
	PG_RETURN_INT32(values[0]);
}

PG_FUNCTION_INFO_V1(vector_recv);
Datum
vector_recv(PG_FUNCTION_ARGS)
{
	StringInfo	buf = (StringInfo) PG_GETARG_POINTER(0);
	int32		typmod = PG_GETARG_INT32(2);
	int16		dim = (int16) pq_getmsgint(buf, sizeof(int16));
	int16		unused = (int16) pq_getmsgint(buf, sizeof(int16));
	Vector	   *v;

	check_dim(dim, typmod);
	if (unused != 0)
		ereport(ERROR, (errcode(ERRCODE_DATA_EXCEPTION),
						errmsg("expected unused to be 0, not %d", unused)));
	v = new_vector(dim);
	for (int i = 0; i < dim; i++)
		v->x[i] = pq_getmsgfloat4(buf);
	PG_RETURN_POINTER(v);
}

PG_FUNCTION_INFO_V1(vector_send);
Datum
vector_send(PG_FUNCTION_ARGS)
{
	Vector	   *v = PG_GETARG_VECTOR_P(0);
	StringInfoData buf;

	pq_begintypsend(&buf);
	pq_sendint16(&buf, v->dim);
	pq_sendint16(&buf, v->unused);
	for (int i = 0; i < v->dim; i++)
		pq_sendfloat4(&buf, v->x[i]);
	PG_RETURN_BYTEA_P(pq_endtypsend(&buf));
}

PG_FUNCTION_INFO_V1(l2_distance);
Datum
l2_distance(PG_FUNCTION_ARGS)
{
	Vector	   *a = PG_GETARG_VECTOR_P(0);
	Vector	   *b = PG_GETARG_VECTOR_P(1);
	double		sum = 0.0;

	if (a->dim != b->dim)
		ereport(ERROR, (errcode(ERRCODE_DATA_EXCEPTION),
						errmsg("different vector dimensions %d and %d", a->dim, b->dim)));
	for (int i = 0; i < a->dim; i++)
	{
		double		diff = (double) a->x[i] - (double) b->x[i];

		sum += diff * diff;
	}
	PG_RETURN_FLOAT8(sqrt(sum));
}
