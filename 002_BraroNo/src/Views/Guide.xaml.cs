/*
 * Shows a guide page until the user closes it, then records that in Settings.Guide and restores
 * the page passed to the constructor as the app's main page.
 */
using System;
using BraroNo.Helpers;
using Xamarin.Forms;

namespace BraroNo.Views
{
    public partial class Guide : ContentPage
    {
        public Guide(Page mainPage)
        {
            InitializeComponent();
            _mainPage = mainPage;
            close.Clicked += OnClosing;
        }

        private void OnClosing(object sender, EventArgs eventArgs)
        {
            // Stores Ident, the same value ShouldShow compares against, before switching pages.
            Settings.Guide = Ident;
            Application.Current.MainPage = _mainPage;
        }

        public static bool ShouldShow()
        {
            return Settings.Guide != Ident;
        }

        private const string Ident = "";
        private readonly Page _mainPage;
	}
}
