/*
 * Sets IsBusy to true on construction, so the bound view starts out busy.
 */
using BraroNo.Views;
using StoryPlayer.Core;
using Xamarin.Forms;
using XLabs.Ioc;
using BraroNo.Models;

namespace BraroNo.ViewModels
{
	public class AppLoadingViewModel : BaseViewModel
	{
		public AppLoadingViewModel()
		{
			IsBusy = true;
		}
	}
}
