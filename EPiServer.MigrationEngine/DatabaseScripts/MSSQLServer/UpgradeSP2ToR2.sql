/* Stand-in: upgrades the schema from SP2 to R2. That work is the database's own schema upgrade, which nothing in this project shows; this script does nothing. */
SET NOCOUNT ON
GO
