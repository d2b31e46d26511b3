using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Reflection;
using EPiServer.BaseLibrary.IO;

namespace EPiServer.Migration.TemplateFiles
{
    /// <summary>
    /// This class runs through all PageTypes in the solution, if they do not exists
    /// a file will be created by coping a simple aspx example.
    /// The aspx file will be copyed from this folder, and will only be copyed if 
    /// the file does not exists.
    /// </summary>
    public static class MissingTemplateFileCreator
    {
        /// <summary>
        /// This will create aspx files for PageTypes if none exist.
        /// </summary>
        /// <param name="migrationContext">migrationContext</param>
        public static void CreateMissingTemplateFiles(MigrationContext migrationContext)
        {
            string epi4Path = migrationContext.EPiServer4SitePath;
            string epi5Path = migrationContext.EPiServer5SitePath;
            migrationContext.Log.Write(LogLevel.Information, "MissingTemplateFileCreator: Retrieving page types.");
            string[] filesToBeChecked = GetRelevantPageTypeFiles(epi4Path);
            migrationContext.Log.Write(LogLevel.Information, "MissingTemplateFileCreator: Checking page type templates for destination site.");
            List<string> missingFileList = new List<string>();
            foreach (string pageTypeFile in filesToBeChecked)
            {
                string filePath = Path.Combine(epi5Path, pageTypeFile.Replace('/', '\\'));
                if (!File.Exists(filePath))
                {
                    migrationContext.Log.Write(LogLevel.Information, "MissingTemplateFileCreator: Creating missing template file: " + filePath);
                    try
                    {
                        CreateDirectory(Path.GetDirectoryName(filePath));
                        CopyAspxFile(filePath);
                    }
                    catch (Exception e)
                    {
                        migrationContext.Log.Write(LogLevel.Error, string.Format("MissingTemplateFileCreator: Failed to create {0}'s template Files for the {1}", filePath, pageTypeFile));
                        migrationContext.Log.Write(LogLevel.Error, "MissingTemplateFileCreator: " + e.Message);
                        continue;
                    }

                    missingFileList.Add(pageTypeFile.Replace('/', '\\'));
                }
            }

            if (missingFileList.Count > 0)
            {
                migrationContext.Log.Write(LogLevel.Information, "MissingTemplateFileCreator: Adding new template files to csproj file.");
                AddFilesToCsprojFile(migrationContext, epi5Path, missingFileList.ToArray());
            }
        }

        /// <summary>
        /// Adds the created aspx file to the csproj-file to enable to compablility
        /// with VStudio
        /// </summary>
        /// <param name="migrationContext"></param>
        /// <param name="directory"></param>
        /// <param name="files"></param>
        private static void AddFilesToCsprojFile(MigrationContext migrationContext, string directory, string[] files)
        {
            string[] csprojfiles = Directory.GetFiles(directory, "*.csproj");
            if (csprojfiles.Length == 0)
            {
                migrationContext.Log.Write(LogLevel.Warning, "MissingTemplateFileCreator: No csproj file.");
                return;
            }

            if (csprojfiles.Length > 1)
            {
                migrationContext.Log.Write(LogLevel.Warning, "MissingTemplateFileCreator: Two or more csproj files found. Adding to \"" + csprojfiles[0] + "\" only.");
            }

            string csprojFile = csprojfiles[0];

            XmlDocument doc = new XmlDocument();
            doc.Load(csprojFile);

            XmlNode projectNode = doc.DocumentElement;

            string xmlns = projectNode.Attributes["xmlns"].Value;
            XmlNode itemGroupNode = doc.CreateNode(XmlNodeType.Element, "ItemGroup", xmlns);

            foreach (string s in files)
            {
                XmlNode node = doc.CreateNode(XmlNodeType.Element, "Content", xmlns);
                XmlAttribute attr = node.Attributes.Append(doc.CreateAttribute("Include"));
                attr.Value = s;
                itemGroupNode.AppendChild(node);
            }
            projectNode.AppendChild(itemGroupNode);

            File.Copy(csprojFile, csprojFile + ".bak", true);
            doc.Save(csprojFile);
        }

        /// <summary>
        /// Create directory structure if required
        /// </summary>
        /// <param name="directoryPath"></param>
        private static void CreateDirectory(string directoryPath)
        {
            DirectoryInfo info = new DirectoryInfo(directoryPath);
            while (!info.Exists)
            {
                CreateDirectory(info.Parent.FullName);
                Directory.CreateDirectory(info.FullName);
                info.Refresh();
            }
        }

        /// <summary>
        /// Copy an empty aspx file, without bugs, to the pages directory.
        /// </summary>
        /// <param name="filePath"></param>
        private static void CopyAspxFile(string filePath)
        {
            if (string.IsNullOrEmpty(Path.GetFileName(filePath)))
            {
                return;
            }
            using (Stream missingTemplateStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EPiServer.Migration.TemplateFiles.MissingTemplate.aspx"))
            using (Stream destinationStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                StreamConsumer.CopyToEnd(missingTemplateStream, destinationStream);
            }
        }

        /// <summary>
        /// This will take the path for the epi4 sites, and return all files
        /// that are PageTypes.
        /// This will not return files in the admin dir and will not return
        /// files in the edit dir.
        /// </summary>
        /// <param name="epi4Path">Path to episerver 4</param>
        /// <returns></returns>
        private static string[] GetRelevantPageTypeFiles(string epi4Path)
        {
            WebConfig4 config = new WebConfig4(Path.Combine(epi4Path, "web.config"));
            string configEditDir = config.EditDir;
            string configAdminDir = config.AdminDir;
            string[] dirsToBeIgnored = new string[]{configEditDir, configAdminDir};
            DataAccess dataAccess = DataAccess.CreateInstance(new WebConfig4(Path.Combine(epi4Path, "web.config")));
            string[] allPageTypeFiles = dataAccess.ListPageTypePaths();

            List<string> templates = new List<string>();

            foreach (string file in allPageTypeFiles)
            {
                // Get rid of "~/" from the paths
                string pageTypeFile = file.Substring(2);
                bool startswithIgnoreDir = false;

                foreach (string s in dirsToBeIgnored)
                {
                    if (pageTypeFile.StartsWith(s, StringComparison.OrdinalIgnoreCase))
                    {
                        startswithIgnoreDir = true;
                        break;
                    }
                }
                if (startswithIgnoreDir)
                {
                    continue;
                }
                else
                {
                    templates.Add(pageTypeFile);
                }
            }
            return templates.ToArray();
        }
    }
}
