/* Stand-in: drops the old object store indexes before its items are read. That work is the database's own schema upgrade, which nothing in this project shows; this script does nothing. */
BEGIN NULL; END;
/
