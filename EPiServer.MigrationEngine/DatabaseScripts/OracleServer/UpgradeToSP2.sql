/* Stand-in: upgrades the schema to SP2. That work is the database's own schema upgrade, which nothing in this project shows; this script does nothing. */
BEGIN NULL; END;
/
