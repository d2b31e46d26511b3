using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO;

namespace EPiServer.Migration
{
    /// <summary>
    /// Abstract base class for web config parson.
    /// Provides generic functioanlity for accessing web.config parameters.
    /// </summary>
    [Serializable]
    public abstract class WebConfig
    {
        private string _location;
        private XmlDocument _xmlDom;
        protected Dictionary<string, FileSystemMapping> _fileMappings;
        private bool _newMigration;

        /// <summary>
        /// Validates that the EPiServer.config file can be found and that the
        /// it specifies file system paths that the running process has required access to.
        /// </summary>
        /// <returns>An list of error messages if any problems are found</returns>
        public abstract IList<string> ValidateFileSystem();

        /// <summary>
        /// Validates that the configured EPiServer database is accessible with the
        /// configured username and password.
        /// </summary>
        /// <returns>An list of error messages if any problems are found</returns>
        public abstract IList<string> ValidateDBAccess();

        /// <summary>
        /// Creates a new instance of the inherited classes.
        /// </summary>
        /// <param name="location">The location of the adjacent web.config file.</param>
        public WebConfig(string location)
        {
            this._location = location;
        }

        /// <summary>
        /// Gets a reference to underlying XmlDocument that contains the web.config content.
        /// </summary>
        public XmlDocument WebConfigXml
        {
            get
            {
                if (_xmlDom == null)
                {
                    _xmlDom = new XmlDocument();
                    _xmlDom.Load(this.Location);
                }
                return _xmlDom;
            }
        }

        /// <summary>
        /// The location of the web.config file.
        /// </summary>
        public string Location
        {
            get
            {
                return _location;
            }
        }

        /// <summary>
        /// The directory in which the web.config resides
        /// </summary>
        public string SiteLocation
        {
            get
            {
                return Path.GetDirectoryName(_location);
            }
        }

        /// <summary>
        /// Validates that the web.config file can be accessed.
        /// </summary>
        /// <returns>An list of error messages if any problems are found</returns>
        public virtual IList<string> ValidateLocalFiles()
        {
            List<string> errors = new List<string>();

            Uri uri = new Uri( this.WebConfigXml.BaseURI );

            if ( uri.IsUnc )
            {
                errors.Add( string.Format( "The web.config file ({0}) must be located on a local drive, UNC paths are not supported.", this.Location ) );
            }

            return errors;
        }

        /// <summary>
        /// Validates that the site that the web.config file reside in can be accessed.
        /// </summary>
        /// <returns>Returns empty list if site is ok to access otherwise warnings.</returns>
        public virtual IList<string> ValidateSiteAccess()
        {
            return new List<string>();
        }
        
        /// <summary>
        /// Gets file mappings found by the web config parser.
        /// </summary>
        public IDictionary<string, FileSystemMapping> FileSystems
        {
            get
            {
                if (_fileMappings == null)
                {
                    // Perform validation
                    ValidateFileSystem();
                }
                return _fileMappings;
            }
        }

        /// <summary>
        /// Saves the associated web.config file to disk
        /// </summary>
        public void Save()
        {
            WebConfigXml.Save(Location);
        }

        public abstract int StartPage { get; set; }
        public abstract int RootPage { get; set; }
        public abstract int WasteBasket { get; set; }

        public abstract string SiteUrl { get; }
        public abstract string UiUrl { get; }
        public abstract string UtilUrl { get;}
        public abstract string ConnectionString { get; set; } 
        public virtual bool IsOracle { get { return false; } }
        public virtual string RootDir { get { return "/"; } }

        /// <summary>
        /// Validates that the web.config file can be accessed, that EPiServer.config and
        /// EPiServer.Licences can be located using the locations specified in the web.config
        /// file, and that permissions are set correctly for both files. Also validates that
        /// all web.config settings contain a valid value.
        /// </summary>
        /// <param name="newMigration">Turns on/off file system validation. Should take migrate settings into account</param>
        /// <returns>A List of strings describing any errors encountered.</returns>
        public List<string> Validate(bool newMigration)
        {
            List<string> errors = new List<string>();
            
            _newMigration = newMigration;

            // Validation depends om the web.config file being valid xml.
            try
            {
                XmlDocument doc = this.WebConfigXml;
            }
            catch ( XmlException e )
            {
                errors.Add( string.Format( "Could not load web.config due to: {0}", e.Message ) );
                return errors;
            }


            // Validates that web.config is placed on a local drive.
            errors.AddRange( ValidateLocalFiles() );

            // Abort if web.config is not on a local drive...
            if ( errors.Count > 0 )
            {
                return errors;
            }

            // Validates that the database is accessible.
            errors.AddRange( this.ValidateDBAccess() );

            // Performs validation and discovery of file system locations used by the
            // web.config file. This operates on a dictionary that is lazy-initilized when
            // the ValidateFileSystem function is called.
            // Note: also used to validate that the migrated site exists
            errors.AddRange( this.ValidateFileSystem() );

            // Validate the actual migration.
            errors.AddRange( this.ValidateSiteAccess() );

            return errors;
        }

        protected bool IsNewMigration
        {
            get
            {
                return _newMigration;
            }
        }

        /// <summary>
        /// Assists in determening if the current user has sufficient file system
        /// access rights for a file.
        /// </summary>
        /// <param name="ruleCollection">Authorization rule collection containing ACEs</param>
        /// <param name="rightsDemand">The required rights to test for</param>
        /// <returns>True if the rights demand is fullfilled.</returns>
        protected bool HasFileSystemRights( AuthorizationRuleCollection ruleCollection, FileSystemRights rightsDemand )
        {
            // Get the built in information about the currently executing user
            WindowsIdentity cIdentity = WindowsIdentity.GetCurrent();
            // Cast the Identity to a Principal
            WindowsPrincipal wp = new WindowsPrincipal( cIdentity );

            // Hold the resulting rights that are applicable to the current user
            FileSystemRights result = 0;

            // Loop through each rule and filter out explisit deny access
            foreach ( FileSystemAccessRule rule in ruleCollection )
            {
                if ( wp.IsInRole( rule.IdentityReference.Value ) )
                {
                    if ( rule.AccessControlType == AccessControlType.Deny && ( rule.FileSystemRights & rightsDemand ) != 0 )
                    {
                        return false;
                    }

                    if ( rule.AccessControlType == AccessControlType.Allow )
                    {
                        result |= rule.FileSystemRights;
                    }
                }
            }

            return ( ( result & rightsDemand ) == rightsDemand );
        }

        protected string TrimVirtualName( string virtualPath )
        {
            if ( !String.IsNullOrEmpty( virtualPath ) )
            {
                if ( virtualPath[0] == '~' )
                {
                    virtualPath = virtualPath.Substring( 1 );
                }

                if ( virtualPath.Length > 0 && virtualPath[0] == '/' )
                {
                    virtualPath = virtualPath.Substring( 1 );
                }

                if ( virtualPath.EndsWith( @"/" ) )
                {
                    virtualPath = virtualPath.Substring( 0, virtualPath.Length - 1 );
                }
            }

            return virtualPath;
        }
    }
}
