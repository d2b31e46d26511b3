// Stand-in for IIS: serves a site folder on 127.0.0.1 (port from the command line) through System.Web.Hosting.ApplicationHost and HttpRuntime.ProcessRequest.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace SiteHost
{
	public static class Program
	{
		private static string _site;
		private static AppHost _host;

		public static int Main(string[] args)
		{
			int port;
			if (args.Length != 2 || !Directory.Exists(args[0]) || !int.TryParse(args[1], out port))
			{
				Console.Error.WriteLine("usage: mono SiteHost.exe <site folder, whose bin holds SiteHost.exe> <port>");
				return 1;
			}
			_site = Path.GetFullPath(args[0]);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
			listener.Start();
			Console.WriteLine("Serving {0} on http://127.0.0.1:{1}/", _site, port);
			while (true)
			{
				ThreadPool.QueueUserWorkItem(Serve, listener.GetContext());
			}
		}

		private static void Serve(object state)
		{
			HttpListenerContext context = (HttpListenerContext)state;
			try
			{
				MemoryStream body = new MemoryStream();
				context.Request.InputStream.CopyTo(body);
				Uri url = context.Request.Url;
				object[] request = { context.Request.HttpMethod, url.AbsolutePath.TrimStart('/'), url.Query.TrimStart('?'), context.Request.ContentType, body.ToArray() };
				Response response;
				try
				{
					response = Host().Process(request);
				}
				catch (AppDomainUnloadedException)
				{
					// ASP.NET restarted the site (e.g. its bin or web.config changed): start it again.
					_host = null;
					response = Host().Process(request);
				}
				context.Response.StatusCode = response.Status;
				if (response.ContentType != null)
				{
					context.Response.ContentType = response.ContentType;
				}
				context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				context.Response.StatusCode = 500;
			}
			context.Response.Close();
		}

		private static AppHost Host()
		{
			lock (typeof(Program))
			{
				return _host ?? (_host = (AppHost)ApplicationHost.CreateApplicationHost(typeof(AppHost), "/", _site));
			}
		}
	}

	[Serializable]
	public class Response
	{
		public int Status;
		public string ContentType;
		public byte[] Body;
	}

	// Lives in the site's application domain.
	public class AppHost : MarshalByRefObject
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public Response Process(object[] request)
		{
			WorkerRequest worker = new WorkerRequest((string)request[0], (string)request[1], (string)request[2], (string)request[3], (byte[])request[4]);
			HttpRuntime.ProcessRequest(worker);
			worker.Done.WaitOne();
			return worker.Response;
		}
	}

	// Hands ASP.NET the request's method, query string, content type and body, and keeps its answer.
	public class WorkerRequest : SimpleWorkerRequest
	{
		private readonly string _verb;
		private readonly string _contentType;
		private readonly byte[] _body;
		private readonly MemoryStream _output = new MemoryStream();
		internal readonly Response Response = new Response { Status = 200 };
		internal readonly ManualResetEvent Done = new ManualResetEvent(false);

		public WorkerRequest(string verb, string page, string query, string contentType, byte[] body)
			: base(page, query, TextWriter.Null)
		{
			_verb = verb;
			_contentType = contentType;
			_body = body;
		}

		public override string GetHttpVerbName()
		{
			return _verb;
		}

		public override string GetKnownRequestHeader(int index)
		{
			if (index == HeaderContentType)
			{
				return _contentType;
			}
			// Only content type and length reach ASP.NET from the client. Serve forwards no other
			// request headers, such as cookies or host, unlike IIS, which passes them all.
			return index == HeaderContentLength ? _body.Length.ToString() : base.GetKnownRequestHeader(index);
		}

		public override byte[] GetPreloadedEntityBody()
		{
			return _body;
		}

		public override bool IsEntireEntityBodyIsPreloaded()
		{
			return true;
		}

		public override int ReadEntityBody(byte[] buffer, int size)
		{
			return 0;
		}

		public override void SendStatus(int statusCode, string statusDescription)
		{
			Response.Status = statusCode;
		}

		/// <summary>
		/// Only Content-Type is kept. Other response headers, such as Location or Set-Cookie, never
		/// reach the client, unlike IIS.
		/// </summary>
		public override void SendKnownResponseHeader(int index, string value)
		{
			if (index == HeaderContentType)
			{
				Response.ContentType = value;
			}
		}

		public override void SendResponseFromMemory(byte[] data, int length)
		{
			_output.Write(data, 0, length);
		}

		public override void EndOfRequest()
		{
			Response.Body = _output.ToArray();
			Done.Set();
		}
	}
}
