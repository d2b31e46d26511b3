/* Makes page type file names under the old site's root directory (the placeholder) application relative ("~/..."). */
UPDATE tblPageType SET Filename = '~/' || SUBSTR(Filename, LENGTH('%EPsRootDir%') + 1)
WHERE Filename LIKE '%EPsRootDir%' || '%'
/
