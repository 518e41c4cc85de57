-- The SQL Server stand-in's own setup: the T-SQL functions and operators that the product's
-- T-SQL text uses and that PostgreSQL can be given as they are. Run at every start.
CREATE OR REPLACE FUNCTION isnull(anyelement, anyelement) RETURNS anyelement LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT localtimestamp';
CREATE OR REPLACE FUNCTION getutcdate() RETURNS timestamp LANGUAGE sql STABLE AS $$SELECT now() AT TIME ZONE 'utc'$$;
CREATE OR REPLACE FUNCTION newid() RETURNS uuid LANGUAGE sql VOLATILE AS 'SELECT gen_random_uuid()';
DO $$BEGIN
	IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
		CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
	END IF;
END$$;
-- UPDATETEXT table.column pointer offset delete data, as Rewrite() hands it on: inserts data at offset
-- (NULL: the end), first deleting delete bytes (NULL: all from offset), in the row whose uuid primary
-- key has the 16 bytes of pointer (TEXTPTR, as the product's functions give it: uuid_send(key)).
CREATE OR REPLACE FUNCTION updatetext(tbl regclass, col name, ptr bytea, off integer, del integer, data bytea) RETURNS void LANGUAGE plpgsql AS $$
DECLARE key name := (SELECT a.attname FROM pg_index i JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = i.indkey[0] WHERE i.indrelid = tbl AND i.indisprimary);
BEGIN
	EXECUTE format('UPDATE %s SET %2$I = overlay(%2$I placing $1 from coalesce($2, length(%2$I)) + 1 for coalesce($3, length(%2$I) - coalesce($2, length(%2$I)))) WHERE %3$I = encode($4, ''hex'')::uuid', tbl, col, key)
		USING data, off, del, ptr;
END $$;
