/*
 * Entry that takes its look from the app-wide "EntryStyle" resource.
 */
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class EntryWithRadius : Entry
	{
		public EntryWithRadius()
		{
			this.Style = (Xamarin.Forms.Style)Xamarin.Forms.Application.Current.Resources["EntryStyle"];
		}
	}
}
