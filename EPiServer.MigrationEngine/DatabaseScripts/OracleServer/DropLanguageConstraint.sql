/* Drops the foreign keys of tblLanguageBranch so that its language ids can be rewritten. */
BEGIN
	FOR c IN (SELECT constraint_name FROM user_constraints WHERE table_name = 'TBLLANGUAGEBRANCH' AND constraint_type = 'R') LOOP
		EXECUTE IMMEDIATE 'ALTER TABLE tblLanguageBranch DROP CONSTRAINT ' || c.constraint_name;
	END LOOP;
END;
/
