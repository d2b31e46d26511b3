/* Copies the object store schema ids into tblSchemaTemp, which the item reader joins to tblItem. */
CREATE TABLE tblSchemaTemp AS SELECT pkID, SchemaId FROM tblSchema
/
