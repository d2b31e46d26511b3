/* Stand-in: converts user and group SIDs in multi-value access rights properties before the data migration. That work is the database's own schema upgrade, which nothing in this project shows; this script does nothing. */
BEGIN NULL; END;
/
