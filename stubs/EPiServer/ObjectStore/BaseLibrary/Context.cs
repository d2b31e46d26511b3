// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): the process-wide repository.
namespace EPiServer.BaseLibrary
{
	public interface IContext
	{
		Repository Repository { get; }
	}

	public static partial class Context
	{
		private static readonly Repository _repository = new Repository();
		private static readonly IContext _current = new CurrentContext();

		public static Repository Repository
		{
			get { return _repository; }
		}

		public static IContext Current
		{
			get { return _current; }
		}

		private class CurrentContext : IContext
		{
			public Repository Repository
			{
				get { return _repository; }
			}
		}
	}
}
