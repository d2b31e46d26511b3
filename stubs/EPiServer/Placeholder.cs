namespace EPiServer { }
