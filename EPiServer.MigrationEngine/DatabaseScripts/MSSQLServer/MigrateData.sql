/* Stand-in: moves the old version's data into the new version's tables. That work is the database's own schema upgrade, which nothing in this project shows; this script does nothing. */
SET NOCOUNT ON
GO
