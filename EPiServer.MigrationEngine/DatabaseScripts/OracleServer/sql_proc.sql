/* Stand-in: creates the new version's stored procedures. That work is the database's own schema upgrade, which nothing in this project shows; this script does nothing. */
BEGIN NULL; END;
/
