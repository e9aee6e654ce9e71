-- Run in the provider's database. CreateTableFromMetaData gives every text column
-- "COLLATE utf8_ci": a case-insensitive ordering that stays deterministic, because
-- PostgreSQL 15 rejects LIKE and regular expressions on nondeterministic collations.
CREATE COLLATION IF NOT EXISTS utf8_ci (provider = icu, locale = 'und-u-ks-level2', deterministic = true);
