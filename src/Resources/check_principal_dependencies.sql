-- Lists the permissions that database principals hold on a label policy's schema (class 3)
-- or on an object in it (class 1).
CREATE FUNCTION dbo.rcls_fn_GetPrincipalDependencies (@LabelPolicyName nvarchar(128))
RETURNS @Dependencies TABLE
(
    PrincipalName sysname,
    PermissionName nvarchar(128),
    class tinyint,
    ObjectName sysname
)
AS
BEGIN
    INSERT INTO @Dependencies
    SELECT pr.name, pe.permission_name, pe.class, NULL
    FROM sys.database_permissions pe
    JOIN sys.database_principals pr ON pr.principal_id = pe.grantee_principal_id
    JOIN sys.schemas s ON s.schema_id = pe.major_id
    JOIN dbo.tblLabelPolicy p ON p.SchemaName = s.name
    WHERE pe.class = 3 AND p.Name = @LabelPolicyName
    UNION ALL
    SELECT pr.name, pe.permission_name, pe.class, o.name
    FROM sys.database_permissions pe
    JOIN sys.database_principals pr ON pr.principal_id = pe.grantee_principal_id
    JOIN sys.objects o ON o.object_id = pe.major_id
    JOIN dbo.tblLabelPolicy p ON p.SchemaName = SCHEMA_NAME(o.schema_id)
    WHERE pe.class = 1 AND p.Name = @LabelPolicyName
    RETURN
END
