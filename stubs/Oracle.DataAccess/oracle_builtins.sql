-- Stand-in for the Oracle built-ins that the queries in src/DbAccess.cs use and PostgreSQL lacks.
CREATE OR REPLACE FUNCTION nvl(anyelement, anyelement) RETURNS anyelement
    LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';

-- decode(expr, search, result, default)
CREATE OR REPLACE FUNCTION decode(text, text, text, text) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT CASE WHEN $1 = $2 THEN $3 ELSE $4 END';
