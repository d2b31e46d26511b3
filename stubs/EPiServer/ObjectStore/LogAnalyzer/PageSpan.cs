// Stand-in for the CMS library (5.2): page hit statistics kept by the log analyzer; the engine copies the old span's fields into these by name.
using System;
using System.Collections.Generic;
using EPiServer.Implementation;

namespace EPiServer.Log.Analyzer
{
	public enum IntervalType
	{
		Minute
	}

	[Serializable]
	public partial class PageSpan
	{
		private string _url;
		private int _hits;
		private DateTime _start;
		private DateTime _stop;
		private IntervalType _interval;
		private bool _isCaluculated;
		private int _rest;

		public PageSpan(string url, DateTime start, IntervalType interval)
		{
			_url = url;
			_start = start;
			_stop = start.AddMinutes(1);
			_interval = interval;
		}
	}

	[Serializable]
	public partial class PageSpanContainer : DefaultItem
	{
		private string _root;
		private List<PageSpan> _spans = new List<PageSpan>();

		public PageSpanContainer(string root)
		{
			_root = root;
		}

		public void Add(PageSpan span)
		{
			_spans.Add(span);
		}
	}
}
