/* The users of the old site: SID id and user name, read by the object store migration. */
SELECT pkID, Name FROM tblSID WHERE Type = 2
GO
