using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace EPiServer.Migration.Tests
{
	/// <summary>
	/// The stand-in target site (stubs/TargetSite) in a new temporary folder, with the site pages
	/// deployed from the engine's SiteDeployedPages folder as SiteRequestSupport.DeployPages
	/// deploys them, served by the stand-in host on a free 127.0.0.1 port.
	/// </summary>
	public class TargetSiteHost : IDisposable
	{
		public readonly string Site = Path.Combine(Path.GetTempPath(), "target-site-" + Guid.NewGuid().ToString("N"));
		private readonly Process _host;
		private readonly string _url;

		public TargetSiteHost()
		{
			string output = AppDomain.CurrentDomain.BaseDirectory;
			string template = Path.Combine(output, "..", "..", "..", "..", "stubs", "TargetSite");
			Directory.CreateDirectory(Path.Combine(Site, "bin"));
			Directory.CreateDirectory(Path.Combine(Site, "App_Data"));
			foreach (string file in new[] { "web.config", "connectionStrings.config" })
			{
				File.Copy(Path.Combine(template, file), Path.Combine(Site, file));
			}
			foreach (string file in new[] { "EPiServer.dll", "SiteHost.exe" })
			{
				File.Copy(Path.Combine(output, file), Path.Combine(Site, "bin", file));
			}
			foreach (string page in new[] { "ConvertLinks.aspx", "ConvertNativeFileSystem.aspx" })
			{
				File.Copy(Path.Combine(output, "SiteDeployedPages", page), Path.Combine(Site, page));
				File.Copy(Path.Combine(output, "SiteDeployedPages", page + ".cs"), Path.Combine(Site, page + ".cs"));
			}
			Sql(File.ReadAllText(Path.Combine(template, "EPiServerDB.sql")));

			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			_url = string.Format("http://127.0.0.1:{0}/", port);
			ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(Site, "bin", "SiteHost.exe"), Site, port))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			_host = Process.Start(start);
			string line = _host.StandardOutput.ReadLine();
			if (line == null || !line.StartsWith("Serving"))
			{
				throw new InvalidOperationException("The site host did not start: " + line);
			}
		}

		/// <summary>Runs SQL on the site's database; a SELECT gives its rows.</summary>
		public DataTable Sql(string sql, params object[] values)
		{
			using (DbConnection connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection())
			{
				connection.ConnectionString = "Data Source=" + Path.Combine(Site, "App_Data", "EPiServerDB.sqlite") + ";Journal Mode=WAL";
				connection.Open();
				DbCommand command = connection.CreateCommand();
				command.CommandText = sql;
				for (int i = 0; i < values.Length; i++)
				{
					DbParameter parameter = command.CreateParameter();
					parameter.ParameterName = "@p" + i;
					parameter.Value = values[i] ?? DBNull.Value;
					command.Parameters.Add(parameter);
				}
				if (!sql.StartsWith("SELECT"))
				{
					command.ExecuteNonQuery();
					return null;
				}
				DataTable rows = new DataTable();
				using (DbDataReader reader = command.ExecuteReader())
				{
					rows.Load(reader);
				}
				return rows;
			}
		}

		/// <summary>A request to a page of the site, as the engine makes it (a form POST, or a GET when form is null); gives the XML report.</summary>
		public XmlDocument Request(string page, string form)
		{
			using (WebClient client = new WebClient())
			{
				string reply;
				if (form == null)
				{
					reply = client.DownloadString(_url + page);
				}
				else
				{
					client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
					reply = client.UploadString(_url + page, form);
				}
				XmlDocument report = new XmlDocument();
				report.LoadXml(reply);
				return report;
			}
		}

		/// <summary>Repeats the form POST until the page reports a final status; gives that report.</summary>
		public XmlDocument Poll(string page, string form)
		{
			for (int i = 0; i < 600; i++)
			{
				XmlDocument report = Request(page, form);
				string status = report.SelectSingleNode("/report/status").InnerText;
				if (status != "starting" && status != "inprogress")
				{
					return report;
				}
				Thread.Sleep(100);
			}
			throw new TimeoutException(page + " did not finish");
		}

		public void Dispose()
		{
			_host.Kill();
			_host.WaitForExit();
			Directory.Delete(Site, true);
		}
	}
}
