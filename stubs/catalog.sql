-- SQL Server stand-in: the part of SQL Server's catalog that the library reads, as PostgreSQL views
-- and functions over PostgreSQL's own catalogs. The stand-in installs it into each database it serves.
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA sys;
CREATE DOMAIN sys.sysname AS varchar(128);
CREATE DOMAIN sys.tinyint AS smallint;

-- A role's principal_id: 1 for the database owner, as for dbo, else the role's oid.
CREATE FUNCTION sys.principal_id(roleid oid) RETURNS int LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN roleid = datdba THEN 1 ELSE roleid::int END
    FROM pg_database WHERE datname = current_database()
$$;

CREATE VIEW sys.schemas AS
SELECT nspname::varchar AS name, oid::int AS schema_id, sys.principal_id(nspowner) AS principal_id
FROM pg_namespace
WHERE nspname NOT LIKE 'pg\_%' AND nspname NOT IN ('information_schema', 'sys');

CREATE FUNCTION sys.schema_name(id int) RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT name FROM sys.schemas WHERE schema_id = id
$$;

CREATE VIEW sys.objects AS
SELECT c.oid::int AS object_id, c.relname::varchar AS name, c.relnamespace::int AS schema_id,
    CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END::varchar AS type
FROM pg_class c JOIN sys.schemas s ON s.schema_id = c.relnamespace::int
WHERE c.relkind IN ('r', 'v')
UNION ALL
SELECT p.oid::int, p.proname::varchar, p.pronamespace::int,
    CASE WHEN p.proretset THEN 'TF' ELSE 'FN' END::varchar
FROM pg_proc p JOIN sys.schemas s ON s.schema_id = p.pronamespace::int;

CREATE VIEW sys.database_principals AS
SELECT sys.principal_id(oid) AS principal_id, rolname::varchar AS name FROM pg_roles;

CREATE FUNCTION sys.objectproperty(id int, property text) RETURNS int LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN property = 'IsUserTable' AND type = 'U' THEN 1 ELSE 0 END FROM sys.objects WHERE object_id = id
$$;

CREATE FUNCTION sys.database_principal_id(principal text) RETURNS int LANGUAGE sql STABLE AS $$
    SELECT principal_id FROM sys.database_principals WHERE name = principal
$$;

-- A view's reference to a table is schema-bound (class 1): PostgreSQL refuses to drop what a view
-- reads. A reference recorded for a routine body (BEGIN ATOMIC) is class 0.
CREATE VIEW sys.sql_dependencies AS
SELECT DISTINCT CASE WHEN r.oid IS NULL THEN 0 ELSE 1 END AS class,
    coalesce(r.ev_class, d.objid)::int AS object_id, d.refobjid::int AS referenced_major_id
FROM pg_depend d LEFT JOIN pg_rewrite r ON d.classid = 'pg_rewrite'::regclass AND r.oid = d.objid
WHERE d.classid IN ('pg_rewrite'::regclass, 'pg_proc'::regclass)
    AND d.refclassid = 'pg_class'::regclass AND d.deptype = 'n' AND d.refobjid <> coalesce(r.ev_class, 0);

-- Rights granted on schemas (class 3) and on tables and views (class 1), the owner's own left out.
CREATE VIEW sys.database_permissions AS
SELECT 3 AS class, n.oid::int AS major_id, sys.principal_id(a.grantee) AS grantee_principal_id,
    a.privilege_type::varchar AS permission_name
FROM pg_namespace n, aclexplode(n.nspacl) a
WHERE a.grantee <> n.nspowner
UNION ALL
SELECT 1, c.oid::int, sys.principal_id(a.grantee), a.privilege_type::varchar
FROM pg_class c, aclexplode(c.relacl) a
WHERE a.grantee <> c.relowner AND c.relkind IN ('r', 'v');

-- IMMUTABLE, so that a call with a constant name is evaluated once, when the query is planned,
-- and not once for each row that it is compared with.
CREATE FUNCTION sys.object_id(qualified text) RETURNS int LANGUAGE sql IMMUTABLE AS $$
    SELECT object_id FROM sys.objects WHERE lower(sys.schema_name(schema_id) || '.' || objects.name) = lower(qualified)
$$;
