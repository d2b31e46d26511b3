// Stand-in for the portlet producer of the CMS libraries (4.62 and 5.2, one source): the stored producer items; the engine reads ServiceDescriptionItem's _serviceDescription by name.
using System;

#if CMS462
namespace ElektroPost.Wsrp.Producer.Driver
#else
namespace EPiServer.Wsrp.Producer.Driver
#endif
{
	using EPiServer.BaseLibrary;
	using EPiServer.Implementation;
	using V1.Types;

	[Serializable]
	public partial class ServiceDescriptionItem : DefaultItem
	{
		private ServiceDescription _serviceDescription;

		public ServiceDescriptionItem(IItem item) : base(item.Id, item.Name)
		{
		}

		public ServiceDescription ServiceDescription
		{
			get { return _serviceDescription; }
			set { _serviceDescription = value; }
		}
	}

	public partial class DefaultProducerOfferedPortlet
	{
	}

	public partial class DefaultConsumerConfiguredPortlet
	{
	}

	public partial class DefaultPortletState
	{
	}

	public partial class DefaultRegistration
	{
	}

#if !CMS462
	public partial class UserControlPortletInvoker
	{
	}
#endif
}
