// Stand-in for the portlet consumer of the CMS libraries (4.62 and 5.2, one source): the stored consumer items; the engine copies DefaultProducer's fields by name.
using System;
using System.Collections.Generic;

#if CMS462
namespace ElektroPost.Wsrp.Consumer.Driver
#else
namespace EPiServer.Wsrp.Consumer.Driver
#endif
{
	using EPiServer.Implementation;
	using V1.Types;

	[Serializable]
	public partial class DefaultProducer : DefaultItem
	{
		private string _producerId;
		private string _description;
		private string _registrationUrl;
		private string _serviceDescriptionUrl;
		private string _markupUrl;
		private string _portletManagementUrl;
		private ServiceDescription _serviceDescription;
		private List<PortletDescription> _portletDescriptions = new List<PortletDescription>();

		public DefaultProducer(object id)
		{
			_id = id;
		}

		public ServiceDescription ServiceDescription
		{
			get { return _serviceDescription; }
			set { _serviceDescription = value; }
		}

		public void AddPortletDescription(PortletDescription portletDescription)
		{
			_portletDescriptions.Add(portletDescription);
		}
	}

	public partial class DefaultClientPage
	{
	}

	public partial class DefaultUser
	{
	}

	public partial class DefaultWsrpPortlet
	{
	}

#if !CMS462
	public partial class DefaultPortletKey
	{
	}
#endif
}
