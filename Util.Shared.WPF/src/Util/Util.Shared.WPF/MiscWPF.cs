using System.Windows;
using System.Drawing;
using System.IO;

namespace Util.Shared.WPF
{
	/// <summary>
	/// Misc for Util_WPF
	/// bool convert to Visibility.
	/// Load Icon in resource
	/// </summary>
	public static class MiscWPF
	{
		public static Icon LoadIconFromResource (string resource)
		{
			// The name is resolved as a relative URI against the application's resources.
			var resourceStream =
				Application.GetResourceStream (new System.Uri (resource,
												System.UriKind.Relative));
			using (Stream iconStream = resourceStream.Stream) {
				return new Icon (iconStream);
			}
		}

		/// <summary>
		/// False gives Collapsed, so the element takes no layout space.
		/// </summary>
		public static Visibility GetVisibility(bool isVis)
			=> isVis ? Visibility.Visible : Visibility.Collapsed;
	}
}
