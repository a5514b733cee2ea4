/*
 * Page derived from BaseView that adds no members or behaviour.
 */
using Xamarin.Forms;

namespace BraroNo.Views
{
	public class WithoutBorderPage : BaseView
	{
		public WithoutBorderPage()
		{
		}
	}
}
