using BraroNo.DependencyServices;
using Xamarin.Forms;

namespace BraroNo.Component
{
	/// <summary>
	/// Parts of a story row (title, narrator, time, VIP mark, play and more buttons); subclasses
	/// lay them out in RootView.
	/// </summary>
	public class BaseInstItemCell : ViewCell
	{
		public readonly Label TitleLabel;
		public readonly Label NarratorLabel;
		public readonly Label PlayTimeLabel;
		public readonly Image VipImg;
		public readonly Image PlayImage;
		public readonly StackLayoutButton PlayButton;
		public readonly StackLayoutButton MoreButton;
		public StackLayout RootView;
		/// <summary>
		/// Screen width in dp.
		/// </summary>
		public readonly double Width = DependencyService.Get<IDevice>().GetWidthDp();

		public BaseInstItemCell()
		{
			var x = (double)Application.Current.Resources["ContentScaleX"];
			TitleLabel = new Label { Style = (Style)Application.Current.Resources["TitleStyle"] };
			NarratorLabel = new Label { Style = (Style)Application.Current.Resources["SmallTextStyle"] };
			PlayTimeLabel = new Label { Style = (Style)Application.Current.Resources["SmallTextStyle"] };
			VipImg = new Image { Source = ImageSource.FromResource("BraroNo.Images.Narrator.VIP.png"), VerticalOptions = LayoutOptions.Center };
			PlayImage = new Image { Source = ImageSource.FromResource("BraroNo.Images.Channels.Play.png"), WidthRequest = 95 * x };
			PlayButton = new StackLayoutButton { VerticalOptions = LayoutOptions.Center, Children = { PlayImage } };
			MoreButton = new StackLayoutButton
			{
				VerticalOptions = LayoutOptions.Center,
				Padding = new Thickness(20 * x, 0),
				Children = { new Image { Source = ImageSource.FromResource("BraroNo.Images.Center.More.png") } }
			};
		}
	}

	/// <summary>
	/// Story row: as InstRecordItemCell, with the VIP mark beside the title.
	/// </summary>
	public class InstItemCell : InstRecordItemCell
	{
		public InstItemCell()
		{
			((StackLayout)TitleLabel.Parent).Children.Add(VipImg);
		}
	}
}
