/* Copies the object store schema ids into tblSchemaTemp, which the item reader joins to tblItem. */
SELECT pkID, SchemaId INTO tblSchemaTemp FROM tblSchema
GO
