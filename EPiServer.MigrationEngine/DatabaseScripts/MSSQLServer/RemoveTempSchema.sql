/* Drops the copy made by CreateTempSchema.sql. */
DROP TABLE tblSchemaTemp
GO
