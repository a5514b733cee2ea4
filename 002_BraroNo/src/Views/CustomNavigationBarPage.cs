using System;
using BraroNo.Component;
using Xamarin.Forms;

namespace BraroNo.Views
{
	/// <summary>
	/// Page with the custom top bar: pages are pushed with the native bar hidden on Android, so
	/// ToolBarList (back, title, one action) is put above the content there.
	/// </summary>
	public class CustomNavigationBarPage : ContentPage
	{
		public ToolBarList ToolBarList { get; set; }

		/// <summary>
		/// Set by pages that place ToolBarList themselves.
		/// </summary>
		public bool HadAddToolBarList { get; set; }

		public void SetToolBarItem(string text, Action press)
		{
			ToolBarList = new ToolBarList(Title, text, press);
		}

		public void AddToolBarListToContent()
		{
			ToolBarList = ToolBarList ?? new ToolBarList(Title);
			ToolBarList.TitleLabel.SetBinding(Label.TextProperty, new Binding(nameof(Title), source: this));
			Content = new StackLayout { Spacing = 0, Children = { ToolBarList, Content } };
			HadAddToolBarList = true;
		}

		protected override void OnAppearing()
		{
			if (Device.RuntimePlatform == Device.Android && !HadAddToolBarList)
				AddToolBarListToContent();
			base.OnAppearing();
		}
	}
}
