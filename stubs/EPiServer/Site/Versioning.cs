// Stand-in for the CMS library (5.2): the versioning virtual path provider, keeping its files, their checked-in versions and summaries in its physical folder.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using EPiServer.Configuration;

namespace EPiServer.Web.Hosting
{
	// Registers the site's versioning providers (episerver/virtualPath/providers) when the site starts.
	public partial class VirtualPathProviderModule : IHttpModule
	{
		private static bool _registered;

		public void Init(HttpApplication application)
		{
			lock (typeof(VirtualPathProviderModule))
			{
				if (_registered)
				{
					return;
				}
				_registered = true;
				foreach (XmlElement provider in SiteConfig.Select("epi:virtualPath/epi:providers/epi:add"))
				{
					// Only entries that name the versioning provider are registered. The library's
					// module registers every provider the section lists, so other entries are
					// skipped here.
					if (provider.GetAttribute("type").Replace(" ", string.Empty).StartsWith(typeof(VirtualPathVersioningProvider).FullName + ",EPiServer"))
					{
						HostingEnvironment.RegisterVirtualPathProvider(new VirtualPathVersioningProvider(provider.GetAttribute("virtualPath"),
							Path.Combine(HttpRuntime.AppDomainAppPath, provider.GetAttribute("physicalPath"))));
					}
				}
			}
		}

		public void Dispose()
		{
		}
	}

	public partial class VirtualPathVersioningProvider : VirtualPathProvider
	{
		private readonly string _virtualRoot;
		private readonly string _physicalRoot;

		internal VirtualPathVersioningProvider(string virtualRoot, string physicalRoot)
		{
			_virtualRoot = VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.ToAbsolute(virtualRoot));
			_physicalRoot = physicalRoot;
			Directory.CreateDirectory(physicalRoot);
		}

		// The provider's folder for a virtual path under its root, or null.
		private string PhysicalPath(string virtualPath)
		{
			string path = VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.ToAbsolute(virtualPath));
			if (!path.StartsWith(_virtualRoot, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			return Path.Combine(_physicalRoot, HttpUtility.UrlDecode(path.Substring(_virtualRoot.Length)).TrimEnd('/'));
		}

		public override bool FileExists(string virtualPath)
		{
			string path = PhysicalPath(virtualPath);
			return path == null ? base.FileExists(virtualPath) : File.Exists(path);
		}

		public override bool DirectoryExists(string virtualDir)
		{
			string path = PhysicalPath(virtualDir);
			return path == null ? base.DirectoryExists(virtualDir) : Directory.Exists(path);
		}

		public override VirtualFile GetFile(string virtualPath)
		{
			string path = PhysicalPath(virtualPath);
			return path == null ? base.GetFile(virtualPath) : File.Exists(path) ? new VersioningFile(VirtualPathUtility.ToAbsolute(virtualPath), path) : null;
		}

		public override VirtualDirectory GetDirectory(string virtualDir)
		{
			string path = PhysicalPath(virtualDir);
			return path == null ? base.GetDirectory(virtualDir) : Directory.Exists(path) ? new VersioningDirectory(this, virtualDir, path) : null;
		}
	}

	public partial class VersioningDirectory : VirtualDirectory
	{
		private readonly string _path;

		internal VersioningDirectory(VirtualPathVersioningProvider provider, string virtualPath, string path)
			: base(VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.ToAbsolute(virtualPath)))
		{
			Provider = provider;
			_path = path;
		}

		public VirtualPathVersioningProvider Provider { get; private set; }

		public VersioningFile CreateFile(string name)
		{
			new FileStream(Path.Combine(_path, name), FileMode.CreateNew).Close();
			return new VersioningFile(VirtualPath + name, Path.Combine(_path, name));
		}

		public VersioningDirectory CreateSubdirectory(string name)
		{
			Directory.CreateDirectory(Path.Combine(_path, name));
			return new VersioningDirectory(Provider, VirtualPath + name, Path.Combine(_path, name));
		}

		public override IEnumerable Directories
		{
			// Folders whose names start with a dot are left out of the listing, so the .versions
			// folders this stub keeps beside files never show as directories.
			get { return new DirectoryInfo(_path).GetDirectories().Where(d => !d.Name.StartsWith(".")).Select(d => new VersioningDirectory(Provider, VirtualPath + d.Name, d.FullName)).ToList(); }
		}

		public override IEnumerable Files
		{
			get { return new DirectoryInfo(_path).GetFiles().Select(f => new VersioningFile(VirtualPath + f.Name, f.FullName)).ToList(); }
		}

		public override IEnumerable Children
		{
			get { return Directories.Cast<object>().Concat(Files.Cast<object>()).ToList(); }
		}
	}

	// The file's current content sits at its path; its working copy, checked-in versions (with a log of
	// their comments) and summary sit in .versions/<file name>/ beside it.
	public partial class VersioningFile : VirtualFile
	{
		private readonly string _path;
		private readonly string _versions;
		private FileSummary _summary;

		internal VersioningFile(string virtualPath, string path) : base(virtualPath)
		{
			_path = path;
			_versions = Path.Combine(Path.Combine(Path.GetDirectoryName(path), ".versions"), Path.GetFileName(path));
		}

		private string WorkingCopy
		{
			get { return Path.Combine(_versions, "checkedout"); }
		}

		public bool IsCheckedOut
		{
			get { return File.Exists(WorkingCopy); }
		}

		public FileSummary Summary
		{
			get { return _summary ?? (_summary = new FileSummary(Path.Combine(_versions, "summary.xml"))); }
		}

		public void CheckOut()
		{
			if (IsCheckedOut)
			{
				throw new InvalidOperationException(VirtualPath + " is already checked out");
			}
			Directory.CreateDirectory(_versions);
			File.Copy(_path, WorkingCopy);
		}

		public void CheckIn(string comment)
		{
			if (!IsCheckedOut)
			{
				throw new InvalidOperationException(VirtualPath + " is not checked out");
			}
			string log = Path.Combine(_versions, "log");
			int version = File.Exists(log) ? File.ReadAllLines(log).Length + 1 : 1;
			File.Copy(WorkingCopy, Path.Combine(_versions, version.ToString()));
			File.Copy(WorkingCopy, _path, true);
			File.Delete(WorkingCopy);
			File.AppendAllText(log, version + "\t" + DateTime.Now.ToString("s") + "\t" + comment + Environment.NewLine);
		}

		public override Stream Open()
		{
			return File.OpenRead(_path);
		}

		// A checked-out file opens its working copy; writing needs a check-out.
		public Stream Open(FileMode mode, FileAccess access)
		{
			if (!IsCheckedOut && access != FileAccess.Read)
			{
				throw new InvalidOperationException(VirtualPath + " must be checked out to be written");
			}
			return new FileStream(IsCheckedOut ? WorkingCopy : _path, mode, access);
		}
	}

	public partial class FileSummary
	{
		private readonly string _path;

		internal FileSummary(string path)
		{
			_path = path;
			Dictionary = new Hashtable();
			if (File.Exists(path))
			{
				XmlDocument summary = new XmlDocument();
				summary.Load(path);
				foreach (XmlElement item in summary.SelectNodes("/summary/item"))
				{
					Dictionary[item.GetAttribute("key")] = item.InnerText;
				}
			}
		}

		public IDictionary Dictionary { get; private set; }

		public void SaveChanges()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			using (XmlWriter writer = XmlWriter.Create(_path, new XmlWriterSettings { Indent = true }))
			{
				writer.WriteStartElement("summary");
				foreach (DictionaryEntry entry in Dictionary)
				{
					writer.WriteStartElement("item");
					writer.WriteAttributeString("key", entry.Key.ToString());
					writer.WriteString(Convert.ToString(entry.Value));
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}
	}
}
