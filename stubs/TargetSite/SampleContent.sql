-- Stand-in for the target CMS database (5.2): a few pages of a site migrated from 4.x, with robot-style links, for the README's check.
INSERT INTO tblPageType VALUES (3, 'Standard page', '/Templates/Page.aspx');
INSERT INTO tblPageDefinition VALUES (1, 3, 2, 'MainBody'), (2, 3, 4, 'LinkTo'), (3, NULL, 3, 'Footer');
INSERT INTO tblPage VALUES (3, 3, 1, 1, NULL), (12, 3, 3, 1, '9d2a1c0e-5b7f-4f4e-8f1a-0c3b2e6d7a11'), (13, 3, 3, 1, NULL);
INSERT INTO tblPageLanguage VALUES (3, 1, 'Start', '/Templates/Page____3.aspx', NULL, 103), (12, 1, 'About us', '/Templates/Page____12.aspx', NULL, 112), (13, 1, 'About us', '/Templates/Page____13.aspx', NULL, 113), (13, 2, 'Om oss', '/Templates/Page____13.aspx', NULL, 114);
INSERT INTO tblWorkPage VALUES (103, 3, 1, 'Start', '/Templates/Page____3.aspx', NULL), (112, 12, 1, 'About us', '/Templates/Page____12.aspx', NULL), (113, 13, 1, 'About us', '/Templates/Page____13.aspx', NULL), (114, 13, 2, 'Om oss', '/Templates/Page____13.aspx', NULL);
INSERT INTO tblProperty VALUES (1, 3, 1, NULL, '<p>See <a href="/Templates/Page____13.aspx">about us</a> and <a href="/Templates/Page____12.aspx?lang=en">more</a>.</p>'), (2, 3, 1, '/Templates/Page____13.aspx', NULL), (3, 3, 1, NULL, '<a href="/Templates/Page____13.aspx">Contact</a>');
INSERT INTO tblWorkProperty VALUES (103, 1, NULL, '<a href="/Templates/Page____13.aspx">about us</a>'), (103, 2, '/Templates/Page____12.aspx', NULL);
INSERT INTO tblPageSoftlink VALUES (1, '/Templates/Page____12.aspx'), (2, '/Templates/Page____13.aspx');
INSERT INTO tblUnifiedPath VALUES (1, '/Global/Reports/2008.txt'), (2, '/Global/Images/Logos/logo.txt');
INSERT INTO tblUnifiedPathProperty VALUES (1, 'Author', 'Anna'), (1, 'Description', 'Annual report'), (2, 'Author', 'Bo');
