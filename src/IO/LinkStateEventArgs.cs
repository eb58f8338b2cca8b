/*
 * Event data reporting whether a link is connected; only this assembly sets it.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace NORMETO.IO
{
	[SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
	public sealed class LinkStateEventArgs : EventArgs
	{
		public bool Connected
		{
			get;
			internal set;
		}
	}
}
