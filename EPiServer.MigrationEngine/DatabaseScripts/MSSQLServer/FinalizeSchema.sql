/* Stand-in: finalizes the new version's schema. That work is the database's own schema upgrade, which nothing in this project shows; this script does nothing. */
SET NOCOUNT ON
GO
