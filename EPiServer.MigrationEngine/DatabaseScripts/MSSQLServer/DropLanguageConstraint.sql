/* Drops the foreign keys of tblLanguageBranch so that its language ids can be rewritten. */
DECLARE @name nvarchar(256)
DECLARE constraints CURSOR LOCAL FOR SELECT name FROM sys.foreign_keys WHERE parent_object_id = OBJECT_ID('tblLanguageBranch')
OPEN constraints
FETCH NEXT FROM constraints INTO @name
WHILE @@FETCH_STATUS = 0
BEGIN
	EXEC('ALTER TABLE tblLanguageBranch DROP CONSTRAINT [' + @name + ']')
	FETCH NEXT FROM constraints INTO @name
END
CLOSE constraints
DEALLOCATE constraints
GO
