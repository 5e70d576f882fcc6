-- Lists the objects outside a label policy's schema that reference an object inside it.
-- class above 0 is a schema-bound reference.
CREATE FUNCTION dbo.rcls_fn_GetDependencies (@LabelPolicyName nvarchar(128))
RETURNS @Dependencies TABLE
(
    class tinyint,
    SchemaName sysname,
    ObjectName sysname,
    ObjectType nvarchar(60),
    ReferencedName sysname
)
AS
BEGIN
    INSERT INTO @Dependencies
    SELECT DISTINCT d.class, SCHEMA_NAME(o.schema_id), o.name, o.type, r.name
    FROM sys.sql_dependencies d
    JOIN sys.objects o ON o.object_id = d.object_id
    JOIN sys.objects r ON r.object_id = d.referenced_major_id
    JOIN dbo.tblLabelPolicy p ON p.SchemaName = SCHEMA_NAME(r.schema_id)
    WHERE p.Name = @LabelPolicyName
        AND o.schema_id <> r.schema_id
    RETURN
END
