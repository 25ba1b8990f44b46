/*
 * Event arguments that carry whether something should be shown (true) or hidden (false).
 */
using System;

namespace PelsaVik.Client.Common.Notifications
{
	public class VisibilityEventArgs : EventArgs
	{
		public VisibilityEventArgs(bool show)
		{
			Show = show;
		}

		public bool Show { get; }
	}
}
