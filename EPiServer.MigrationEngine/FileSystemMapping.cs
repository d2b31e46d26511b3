/*
 * Holds one file system mapping: the XML configuration node it came from, its file system type,
 * its physical root path and a summary string. All four values are set once in the constructor and
 * exposed read-only.
 */
using System.Xml;

namespace EPiServer.Migration
{
    public class FileSystemMapping
    {
        XmlNode _configNode;
        FileSystemType _type;
        string _physicalRoot;
        string _fileSummary;

        /// <summary>
        /// Nothing is checked here, so null arguments are stored and later returned as null.
        /// </summary>
        public FileSystemMapping(XmlNode configNode, FileSystemType type, string physicalRoot, string fileSummary)
        {
            _configNode = configNode;
            _type = type;
            _physicalRoot = physicalRoot;
            _fileSummary = fileSummary;
        }

        public XmlNode ConfigNode
        {
            get
            {
                return _configNode;
            }
        }

        public FileSystemType FileSystemType
        {
            get { return _type; }
        }

        public string PhysicalRoot
        {
            get { return _physicalRoot; }
        }

        public string FileSummary
        {
            get { return _fileSummary; }
        }
    }
}
