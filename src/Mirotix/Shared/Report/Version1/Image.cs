/*
 * An asset stored as an image file in the bundle directory, with the inherited UseSidecar flag
 * turned off.
 */
using System;

namespace Mirotix.Shared.Report.Version1
{
	[Serializable]
	public class Image : Asset
	{
		public Image()
		{
			UseSidecar = false;
		}
	}
}
