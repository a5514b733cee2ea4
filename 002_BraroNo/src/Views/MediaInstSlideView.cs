/*
 * Modal story detail: the title, cover and bookmark image bind through the shared view model's
 * SelectedItem and follow the selection, while the busy, info and command bindings read the view
 * model directly. The expand button closes this modal before running ExpandCommand against the
 * results page, and a timeout alert subscription lives only between appearing and disappearing.
 */
using System;
using System.Collections.Generic;
using BraroNo.Component;
using BraroNo.Models;
using BraroNo.ViewModels;
using Xamarin.Forms;
using ImageButton = BraroNo.Component.ImageButton;

namespace BraroNo.Views
{
	/// <summary>
	/// Detail slide over a results list: it shares the list's MediaInstResultsViewModel and shows
	/// the selected story with play, bookmark and extended-content buttons.
	/// </summary>
	public class MediaInstSlideView : BaseView
	{
		public MediaInstSlideView(MediaInstResultsView resultsView)
		{
			BackgroundColor = Color.White;
			// Marked as placed, so no toolbar is added above this page's content.
			HadAddToolBarList = true;

			var title = new Label { Style = (Style)Application.Current.Resources["TitleStyle"] };
			title.SetBinding(Label.TextProperty, $"{nameof(MediaInstResultsViewModel.SelectedItem)}.{nameof(PlayQueueInfo.ShowTitle)}");

			var cover = new CacheImage(ImageSource.FromResource("BraroNo.Images.Player.DefaultCoverImg.png")) { HeightRequest = 200 };
			// A new SelectedItem changes ImageInfo, which resets the image to the default cover
			// and then loads the cached file.
			cover.SetBinding(CacheImage.ImageInfoProperty, $"{nameof(MediaInstResultsViewModel.SelectedItem)}.{nameof(PlayQueueInfo.CoverImg0)}");

			var busy = new ActivityIndicator();
			busy.SetBinding(ActivityIndicator.IsRunningProperty, nameof(MediaInstResultsViewModel.IsGetProductInfo));
			busy.SetBinding(IsVisibleProperty, nameof(MediaInstResultsViewModel.IsGetProductInfo));

			var info = new Label { Style = (Style)Application.Current.Resources["BodyTextStyle"] };
			info.SetBinding(Label.TextProperty, nameof(MediaInstResultsViewModel.CurrentStoryInfo));
			info.SetBinding(IsVisibleProperty, nameof(MediaInstResultsViewModel.IsShowProductInfo));

			var playBtn = new ImageButton { Source = ImageSource.FromResource("BraroNo.Images.Player.PlayBtn.png") };
			playBtn.SetBinding(Button.CommandProperty, nameof(MediaInstResultsViewModel.PlayCommand));
			// The selected story is handed to the command as its parameter.
			playBtn.SetBinding(Button.CommandParameterProperty, nameof(MediaInstResultsViewModel.SelectedItem));

			var likeBtn = new ImageButton();
			likeBtn.SetBinding(Button.CommandProperty, nameof(MediaInstResultsViewModel.BookmarkCommand));
			likeBtn.SetBinding(Button.CommandParameterProperty, nameof(MediaInstResultsViewModel.SelectedItem));
			// True picks LikedBtn; false, null or a missing item fall back to LikeBtn. The
			// (object) cast keeps the tuple typed Tuple<Dictionary<object, object>, object>, the
			// only tuple shape GenericConverter accepts.
			likeBtn.SetBinding(ImageButton.SourceProperty, new Binding($"{nameof(MediaInstResultsViewModel.SelectedItem)}.{nameof(PlayQueueInfo.Bookmarked)}",
				converter: new GenericConverter(), converterParameter: Tuple.Create(new Dictionary<object, object>
				{
					{ true, ImageSource.FromResource("BraroNo.Images.Player.LikedBtn.png") }
				}, (object)ImageSource.FromResource("BraroNo.Images.Player.LikeBtn.png"))));

			// The extended content is pushed on the results page, since this modal has no
			// navigation stack of its own.
			var expandBtn = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Player.Expend.png"),
				Command = new Command(async () =>
				{
					// The command runs only after the pop has finished; a BindingContext that is
					// absent or of another type skips it.
					await SafePopModalAsync();
					(BindingContext as MediaInstResultsViewModel)?.ExpandCommand.Execute(resultsView);
				})
			};

			var closeBtn = new Button { Text = "返回", Command = new Command(async () => await SafePopModalAsync()) };

			Content = new ScrollView
			{
				Content = new StackLayout
				{
					Padding = new Thickness(20),
					Children =
					{
						closeBtn, title, cover, busy, info,
						new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Children = { playBtn, likeBtn, expandBtn } }
					}
				}
			};
		}

		protected override void OnAppearing()
		{
			// Timeout messages from any MediaInstResultsViewModel become an alert, but only while
			// this page is showing.
			MessagingCenter.Subscribe<MediaInstResultsViewModel, string>(this, "RequestTimeOut", async (sender, msg) => await DisplayAlert("发生错误", msg, "确定"));
			base.OnAppearing();
		}

		protected override void OnDisappearing()
		{
			// Matches the subscription in OnAppearing, so a page that has been hidden shows no
			// alerts.
			MessagingCenter.Unsubscribe<MediaInstResultsViewModel, string>(this, "RequestTimeOut");
			base.OnDisappearing();
		}
	}
}
