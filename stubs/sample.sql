-- Sample database for the SQL Server stand-in (PostgreSQL dialect): two label policies, "Standard"
-- in dbo and "Secret Projects" in schema SecretProjects, owned by a role other than the database owner.
-- Names that the library puts in brackets are created quoted, in its case; the others unquoted.
CREATE ROLE policy_owner;
CREATE ROLE label_reader;

CREATE TABLE dbo.tblLabelPolicy (
    ID uuid PRIMARY KEY,
    Name varchar(128) NOT NULL,
    SchemaName varchar(128) NOT NULL,
    UseCLS boolean NOT NULL,
    EncryptionAlgorithm varchar(32) NOT NULL,
    KeyBrokerName varchar(128) NOT NULL,
    ToolVersion varchar(32),
    LabelRootElementName varchar(128) NOT NULL
);

INSERT INTO dbo.tblLabelPolicy VALUES
    ('6f1c2b1e-0b7d-4d7e-9a51-1f6f3f9a0c01', 'Standard', 'dbo', false, 'AES_128', 'StandardBroker', NULL, 'StandardLabel'),
    ('6f1c2b1e-0b7d-4d7e-9a51-1f6f3f9a0c02', 'Secret Projects', 'SecretProjects', true, 'AES_256', 'ProjectBroker', '2.1.0.0', 'ProjectLabel');

CREATE SCHEMA "SecretProjects" AUTHORIZATION policy_owner;

CREATE TABLE dbo.tblCategory (
    ID int PRIMARY KEY,
    LabelPolicyID uuid NOT NULL,
    Name varchar(128) NOT NULL,
    Abbreviation varchar(16) NOT NULL,
    Hierarchical boolean NOT NULL,
    CompareRule varchar(8) NOT NULL,
    Cardinality varchar(8) NOT NULL,
    Required boolean NOT NULL,
    CreateDbRoles boolean NOT NULL
);
CREATE TABLE dbo.tblMarking (
    CategoryID int NOT NULL,
    MarkingRoleName varchar(128) NOT NULL,
    MarkingString varchar(128) NOT NULL,
    Description varchar(256),
    RoleType varchar(16) NOT NULL,
    InternallyGenerated boolean NOT NULL
);
CREATE TABLE dbo.tblMarkingHierarchy (
    ChildCategoryID int NOT NULL,
    ChildMarkingRoleName varchar(128) NOT NULL,
    ParentCategoryID int NOT NULL,
    ParentMarkingRoleName varchar(128) NOT NULL
);
CREATE TABLE dbo."tblUniqueLabel" (ID int PRIMARY KEY, Label varchar(256) NOT NULL);

CREATE TABLE "SecretProjects".tblCategory (LIKE dbo.tblCategory INCLUDING ALL);
CREATE TABLE "SecretProjects".tblMarking (LIKE dbo.tblMarking INCLUDING ALL);
CREATE TABLE "SecretProjects".tblMarkingHierarchy (LIKE dbo.tblMarkingHierarchy INCLUDING ALL);
CREATE TABLE "SecretProjects"."tblUniqueLabel" (LIKE dbo."tblUniqueLabel" INCLUDING ALL);

INSERT INTO dbo.tblCategory VALUES
    (1, '6f1c2b1e-0b7d-4d7e-9a51-1f6f3f9a0c01', 'Sensitivity', 'SEN', false, 'Any', 'Single', true, true);
INSERT INTO dbo.tblMarking VALUES
    (1, 'sen_public', 'PUBLIC', NULL, 'DatabaseRole', false),
    (1, 'sen_internal', 'INTERNAL', 'Staff only', 'DatabaseRole', false);
INSERT INTO dbo."tblUniqueLabel" VALUES (1, 'PUBLIC'), (2, 'INTERNAL');

INSERT INTO "SecretProjects".tblCategory VALUES
    (10, '6f1c2b1e-0b7d-4d7e-9a51-1f6f3f9a0c02', 'Classification', 'CLS', true, 'All', 'Single', true, true),
    (11, '6f1c2b1e-0b7d-4d7e-9a51-1f6f3f9a0c02', 'Compartment', 'CMP', false, 'Any', 'Multiple', false, false);
INSERT INTO "SecretProjects".tblMarking VALUES
    (10, 'cls_secret', 'SECRET', 'Secret projects', 'DatabaseRole', false),
    (10, 'cls_topsecret', 'TOP SECRET', NULL, 'DatabaseRole', false),
    (10, 'cls_system', 'SYSTEM', 'Made by the tool', 'DatabaseRole', true),
    (11, 'cmp_apollo', 'APOLLO', NULL, 'WindowsGroup', false);
INSERT INTO "SecretProjects".tblMarkingHierarchy VALUES
    (10, 'cls_topsecret', 10, 'cls_secret');
INSERT INTO "SecretProjects"."tblUniqueLabel" VALUES (1, 'SECRET'), (2, 'TOP SECRET'), (3, 'TOP SECRET APOLLO');

-- Outside the schema of "Secret Projects": a view that reads one of its tables (schema-bound), a
-- function whose body reads another (not schema-bound), and a role with rights on the schema and on
-- a table. "Standard" has none.
CREATE SCHEMA reports;
CREATE VIEW reports.label_list AS SELECT ID, Label FROM "SecretProjects"."tblUniqueLabel";
-- Npgsql splits a command at each semicolon outside quotes, so BEGIN ATOMIC goes through EXECUTE.
DO $$ BEGIN EXECUTE $f$
CREATE FUNCTION reports.category_count() RETURNS bigint LANGUAGE sql
BEGIN ATOMIC
    SELECT count(*) FROM "SecretProjects".tblCategory;
END
$f$; END $$;
GRANT USAGE ON SCHEMA "SecretProjects" TO label_reader;
GRANT SELECT ON "SecretProjects".tblMarking TO label_reader;
