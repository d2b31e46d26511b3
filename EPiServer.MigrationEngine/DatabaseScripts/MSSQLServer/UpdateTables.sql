/* Makes page type file names under the old site's root directory (the placeholder) application relative ("~/..."). */
UPDATE tblPageType SET Filename = '~/' + SUBSTRING(Filename, LEN('%EPsRootDir%') + 1, LEN(Filename))
WHERE Filename LIKE '%EPsRootDir%' + '%'
GO
