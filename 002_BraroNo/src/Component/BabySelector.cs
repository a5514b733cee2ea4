/*
 * Shows the session user's current baby as an icon with its name, with left and right arrows that
 * step through the user's babies and a final "add" state past the last one. CurrentBaby is bound
 * one way to the session user, and a change to it or to ShowAddBtn starts a main-thread refresh
 * that fades IconGrid out, swaps the visible icon and arrows, then fades it back in. An arrow tap
 * stops the story player, sets the user's current baby, then reloads and plays. The binding change
 * then loops back into the refresh. A static flag lets only one arrow command run at a time across
 * all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraroNo.Helpers;
using BraroNo.Models;
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class BabySelector:Grid
	{
		public BabyInfo CurrentBaby
		{
			get { return (BabyInfo)GetValue(CurrentBabyProperty); }
			set
			{
				// Equal values return early, so the refresh in OnPropertyChanged runs only on a
				// real change made through this setter.
				if (Equals(CurrentBaby, value))
					return;
				SetValue(CurrentBabyProperty, value);
				OnPropertyChanged ();
			}
		}

		bool showAddBtn;
		public bool ShowAddBtn
		{
			get { return showAddBtn; }
			set
			{
				if (showAddBtn == value)
					return;

				showAddBtn = value;
				OnPropertyChanged ();
			}
		}

		/// <summary>
		/// Built anew on every access from the session user's babies; a null anywhere along that
		/// chain yields an empty list instead of an exception.
		/// </summary>
		List<BabyInfo> UserBabies
		{
			get
			{
				try
				{
					//筛选掉 token 存在、信息不存在的宝宝，造成这个问题的原因是服务器传回名字异常导致客户端保持连接断开
					return _fd.Session.User.Babies.Where(b => b.Name != "").ToList ();
				}
				catch (NullReferenceException)
				{
					return new List<BabyInfo>();
				}
			}
		}

		/// <summary>
		/// False from construction until the first refresh ends and again while any refresh runs;
		/// the arrow commands return it as their can-execute value, and OnPropertyChanged reads it
		/// to detect an overlapping refresh.
		/// </summary>
		private bool IsClickable;


		public Command OpenBabyInfoViewCommand;

		public static readonly BindableProperty CurrentBabyProperty =
		BindableProperty.Create<BabySelector, BabyInfo>(p => p.CurrentBaby, default(BabyInfo), BindingMode.OneWay);

		#region private views

		readonly Foundation _fd;

		readonly ImageButton BabyBoy;
		readonly ImageButton BabyGirl;
		readonly ImageButton BabyDefault;
		readonly ImageButton BabyAdd;
		readonly Grid IconGrid;
		readonly Label BabyName;
		StackLayoutButton LeftBtn;
		StackLayoutButton RightBtn;

		#endregion

		protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName=null)
		{
			if (propertyName == "CurrentBaby" || propertyName == "ShowAddBtn") {
				var cb = CurrentBaby;
				// Captured before dispatching so the UI work uses the values at the moment of the
				// change; with no babies the add state is forced even when ShowAddBtn is false.
				var show = (UserBabies.Count == 0 || ShowAddBtn);

				Device.BeginInvokeOnMainThread (async () => {
					// If IsClickable is already false, another refresh is running or none has
					// finished yet, as right after construction, so this one swaps the views
					// without fading.
					var animating = !(IsClickable);
					IsClickable = false;
					if(!animating)
						await FadeOutView(IconGrid);

					HideAllIcon ();
					if(show)
					{
						RightBtn.IsVisible = false;
						BabyAdd.IsVisible = true;
						BabyName.Text = "添加宝宝";
						// From the add state the left arrow leads back to a baby, so it shows
						// whenever any baby exists.
						LeftBtn.IsVisible = UserBabies.Any ();
					}else{
						RightBtn.IsVisible = true;
						// With no valid current baby every icon stays hidden and BabyName keeps
						// its previous text.
						if (cb != null && cb.Name != string.Empty) {
							// male picks the boy icon, notset and unknow the default icon, and any
							// other gender the girl icon.
							var babyIcon = cb.Gender == GenderType.male ? BabyBoy : BabyGirl;

							if(cb.Gender == GenderType.notset || cb.Gender == GenderType.unknow)
							{
								babyIcon = BabyDefault;
							}

							babyIcon.IsVisible = true;
							BabyName.Text = cb.Name;
							// Shown only when an earlier baby exists; with babies [A,B,C] and B
							// current the index is 1, so it shows.
							LeftBtn.IsVisible = UserBabies.IndexOf(cb) > 0;
						}
					}

					if (!animating)
						await FadeInView (IconGrid);
					IsClickable = true;
				}
				);
			}

			base.OnPropertyChanged (propertyName);
		}

		public void ForceRefesh()
		{
			ShowAddBtn = UserBabies.Count == 0;
		}

		public BabySelector(Foundation fd, Command openBabyInfoViewCommand)
		{
		    _fd = fd;

			OpenBabyInfoViewCommand = openBabyInfoViewCommand;

			// Star sizes give the rows a 284:70 height ratio and the columns 82:284:82; the arrows
			// sit in the top row of the side columns and IconGrid spans the middle column over
			// both rows.
			RowDefinitions.Add(new RowDefinition { Height = new GridLength(284, GridUnitType.Star) });
			RowDefinitions.Add(new RowDefinition { Height = new GridLength(70, GridUnitType.Star) });

			ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(82, GridUnitType.Star)});
			ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(284, GridUnitType.Star)});
			ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(82, GridUnitType.Star)});

			RowSpacing = 0;

			IsClickable = false;

			LeftBtn = new StackLayoutButton
			{
				Children = {new Image
				{
					Source= ImageSource.FromResource ("BraroNo.Images.Center.LeftBtn.png"),				
					HeightRequest = 42*(double)Application.Current.Resources["ContentScaleY"],
					WidthRequest = 25*(double)Application.Current.Resources["ContentScaleX"],
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					VerticalOptions = LayoutOptions.CenterAndExpand,
				}},
				Command = new Command(async () =>
					{
						// The flag is static, so a tap is dropped while any selector is still
						// switching; it is released after the awaited work, also when that throws.
						if (Interlocked.CompareExchange(ref _hadExcete, 1, 0) == 1)
						{ return;}     

						try
						{
							// In the add state with a current baby in the list, this only clears
							// ShowAddBtn to show that baby again; otherwise it moves one baby back
							// and restarts playback. In the add state with a current baby missing
							// from the list, nothing happens.
							var index = UserBabies.IndexOf(CurrentBaby);
							if (index != -1 && ShowAddBtn)
							{
								ShowAddBtn = false;
							}
							else if (index > 0)
							{
								await SetCurrentBabyWithIndex(index-1);
								await _fd.StoryPlayer.ReloadAndPlay();
							}
						}
						finally
						{
							_hadExcete = 0;
						}
					}
					,() => IsClickable),
				IsEnabled = true
			};

			RightBtn = new StackLayoutButton
			{
				Children = {new Image
				{
					Source= ImageSource.FromResource ("BraroNo.Images.Center.RightBtn.png"),				
					HeightRequest = 42*(double)Application.Current.Resources["ContentScaleY"],
					WidthRequest = 25*(double)Application.Current.Resources["ContentScaleX"],
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					VerticalOptions = LayoutOptions.CenterAndExpand,
				}},
				Command = new Command(async () =>
					{
						if (Interlocked.CompareExchange(ref _hadExcete, 1, 0) == 1)
						{ return;}     

						try
						{
							var index = UserBabies.IndexOf(CurrentBaby);
							// With babies [A,B,C]: from A (index 0) it switches to B and reloads;
							// from C (index 2) it switches nothing and enters the add state. With
							// no babies, index and Count - 1 are both -1, so it goes straight to
							// the add state.
							if (index < UserBabies.Count - 1)
							{
								//下一个宝宝
								await SetCurrentBabyWithIndex(index + 1);
							}

							if (index == (UserBabies.Count - 1))
							{
								ShowAddBtn = true;
							}
							else
							{
								await _fd.StoryPlayer.ReloadAndPlay();
							}
						}
						finally
						{
							_hadExcete = 0;
						}
					}
					,() => IsClickable),
				IsEnabled = true
			};

			Children.Add(LeftBtn,0,1,0,1);

			Children.Add(RightBtn,2,3,0,1);


			BabyBoy = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Center.Boy.png"),
				IsVisible = false,
				Command = OpenBabyInfoViewCommand,
				CommandParameter = true
			};

			BabyGirl = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Center.Girl.png"),
				IsVisible = false,
				Command = OpenBabyInfoViewCommand,
				CommandParameter = true
			};

			BabyDefault = new ImageButton()
			{
				Source = ImageSource.FromResource("BraroNo.Images.Center.DefaultBaby.png"),
				IsVisible = false,
				Command = OpenBabyInfoViewCommand,
				CommandParameter = true
			};

			BabyAdd = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Center.BabyAdd.png"),
				IsVisible = false,
				Command=OpenBabyInfoViewCommand,
				CommandParameter = false
			};
					
			BabyName = new Label {Style = (Style)Application.Current.Resources["InvertSmallTextStyle"],HorizontalOptions = LayoutOptions.Center,VerticalOptions = LayoutOptions.Center};

			IconGrid = new Grid ()
			{
				RowDefinitions = new RowDefinitionCollection
				{
					new RowDefinition { Height = new GridLength(284, GridUnitType.Star) },
					new RowDefinition { Height = new GridLength(70, GridUnitType.Star) }
				},
				RowSpacing = 0
			};


			// All four icons share one cell; HideAllIcon followed by the refresh leaves at most
			// one of them visible.
			IconGrid.Children.Add (BabyAdd, 0, 0);
			IconGrid.Children.Add (BabyBoy, 0, 0);
			IconGrid.Children.Add (BabyGirl, 0, 0);
			IconGrid.Children.Add (BabyDefault, 0, 0);

			IconGrid.Children.Add (BabyName, 0, 1);

			Children.Add (IconGrid, 1, 2, 0, 2);

			// Updates from the session user go through SetValue, which raises OnPropertyChanged
			// with "CurrentBaby", so they reach the refresh too.
			this.SetBinding (CurrentBabyProperty, new Binding ("CurrentBaby", source: _fd.Session.User));
		}

		private async Task<bool> SetCurrentBabyWithIndex(int index)
		{
			// Playback stops before the switch; index must be within UserBabies, which is read
			// again here.
			await _fd.StoryPlayer.Stop ();
			return await _fd.Session.User.SetCurrentBaby (UserBabies [index]);
		}


		private async Task FadeOutView(VisualElement view)
		{
			await view.FadeTo(0);
			view.IsVisible = false;
		}

		private async Task FadeInView(VisualElement view)
		{
			// Made visible before the fade so the fade-in can be seen, while FadeOutView hides the
			// view only after its fade ends.
			view.IsVisible = true;
			await view.FadeTo(1);
		}

		private void HideAllIcon()
		{
			BabyBoy.IsVisible = false;
			BabyGirl.IsVisible = false;
			BabyAdd.IsVisible = false;
			BabyDefault.IsVisible = false;
		}

        /// <summary>
        /// 0 when free and 1 while an arrow command runs; it is swapped with
        /// Interlocked.CompareExchange.
        /// </summary>
        static int _hadExcete; 

	}
}
