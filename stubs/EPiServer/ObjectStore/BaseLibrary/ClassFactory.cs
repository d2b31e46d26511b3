// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): the installed class factory and the registry of added factories.
using System.Collections.Generic;

namespace EPiServer.BaseLibrary
{
	public interface IClassFactory
	{
		string Id { get; }
	}

	public static partial class ClassFactory
	{
		private static IClassFactory _instance;

		public static IClassFactory Instance
		{
			get { return _instance; }
			set { _instance = value; }
		}

		public static bool IsInitialized
		{
			get { return _instance != null; }
		}

		/// <summary>
		/// Forgets every schema, type registration and added factory, so they can be registered again.
		/// </summary>
		public static void ClearRegistrations()
		{
			Context.Repository.ClearRegistrations();
			ClassFactoryRegistry.Clear();
		}
	}

	public static partial class ClassFactoryRegistry
	{
		private static readonly Dictionary<string, IClassFactory> _factories = new Dictionary<string, IClassFactory>();

		/// <summary>
		/// Throws when a factory with the same id was added before.
		/// </summary>
		public static void AddFactory(IClassFactory factory)
		{
			_factories.Add(factory.Id, factory);
		}

		internal static void Clear()
		{
			_factories.Clear();
		}
	}
}
