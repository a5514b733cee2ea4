/*
 * Form for adding or editing a baby: a name entry, birthday and gender pickers, a status label,
 * and submit and delete buttons, all bound to paths on the binding context. Submit checks the name
 * on the page, may ask whether to merge the current play log, then calls AddBaby. The view model
 * reports back through the MessagingCenter messages "TooManyBabies", "AddBaby" and "EditBaby",
 * which are subscribed in OnAppearing and unsubscribed in OnDisappearing. The BaseView constructor
 * sets a plain BaseViewModel, so the creator must replace it with a BabyInfoViewModel before the
 * buttons or message handlers use ViewModel.
 */
using BraroNo.Component;
using BraroNo.ViewModels;
using System;
using BraroNo.Utils;
using Xamarin.Forms;

namespace BraroNo.Views
{
    public class BabyInfoView : BaseView
    {
        /// <summary>
        /// The "as" cast yields null while the context is not a BabyInfoViewModel, for example the
        /// BaseViewModel set by the base constructor.
        /// </summary>
        public BabyInfoViewModel ViewModel => BindingContext as BabyInfoViewModel;

        public BabyInfoView()
        {
            InitUi();
        }

        private void InitUi()
        {
            BackgroundColor = Color.White;
            this.SetBinding(TitleProperty, "Title");

            var babyNameEntry = new CustomEntry
            {
                Placeholder = "请输入宝宝昵称",
                HeightRequest = 55
            };
            babyNameEntry.SetBinding(Entry.TextProperty, "Baby.Name");

            // The left padding is 80 scaled by the "ContentScaleX" resource and truncated to an
            // int, so a scale of 1.5 gives 120; the resource must hold a double or the cast
            // throws.
            var babyBirthday = new CustomDatePicker
            {
                Format = "D",
                HeightRequest = 55,
                BackgroundColor = Color.FromHex("f5f5f5"),
                Padding = new Thickness((int)(80 * (double)Application.Current.Resources["ContentScaleX"]),0,0,0),
                TextColor = Color.FromHex("666"),
                PlaceHolder = "请点击设置宝宝生日"
            };
            babyBirthday.SetBinding(DatePicker.DateProperty, "Baby.Birthday");

            var genderSelector = new CustomPicker
            {
                HeightRequest = 55,
                BackgroundColor = Color.FromHex("f5f5f5"),
                Title = "性别",
                Padding = new Thickness((int)(80 * (double)Application.Current.Resources["ContentScaleX"]), 0, 0, 0),
                Items = { "男", "女", "未设置"},
                TextColor = Color.FromHex("666"),
                PlaceHolder = "请点击设置宝宝性别"
            };
            // The converter maps between Baby.Gender and the picker index, so the order of the
            // three Items must match what it produces.
            genderSelector.SetBinding(Picker.SelectedIndexProperty, new Binding("Baby.Gender", converter: new GenderIndexConverter()));

            var statusLabel = new Label
            {
                TextColor = Color.Black,
            };
            statusLabel.SetBinding(Label.TextProperty, "Status");
            statusLabel.SetBinding(IsVisibleProperty, "IsStatusVisible");

            
            var submit = new Button
            {
                Text = "提交",
                Style = (Style) Application.Current.Resources["MainColorBackground"],
                TextColor = Color.White,
                BorderRadius = 3
            };
            submit.Clicked += async (sender, args) =>
            {
                // Checks the entry's own text, not the view model, and a null or empty name stops
                // the submit and returns focus to the entry.
                if (string.IsNullOrEmpty(babyNameEntry.Text))
                {
                    await DisplayAlert("提示", "没有填写宝宝名字", "确定");
                    babyNameEntry.Focus();
                    return;
                }


                // The && short-circuits, so the merge question appears only for the first baby;
                // any other baby passes false without a dialog.
                var addChildAndMerageLog = (ViewModel.IsFirstBaby) &&
                    (await DisplayAlert("第一个宝宝", "是否把当前播放记录合并到新宝宝里？", "是", "否"));
                if (addChildAndMerageLog)
                {
                    ViewModel.AddBaby(true);
                }
                else
                {
                    ViewModel.AddBaby(false);
                }
            };

            var deleteBabyBtn = new Button
            {
                Text = "删除宝宝",
                Style = (Style)Application.Current.Resources["MainColorBackground"],
                TextColor = Color.White,
                BorderRadius = 3,
                Command = new Command(async () =>
                                          {
                                              if (
                                                  await
                                                  DisplayAlert("", "删除后不可恢复，确定要这样做吗？", "确定",
                                                               "取消"))
                                              {

                                                  // Runs only after the user confirms, because a
                                                  // deletion cannot be undone.
                                                  await ViewModel.DeleteBaby();
                                              }

                                          })
            };
            // The delete button only shows when the view model is in modify mode.
            deleteBabyBtn.SetBinding(IsVisibleProperty, "IsModifyMode");

            var scaleX = (double)Application.Current.Resources["ContentScaleX"];
            var scaleY = (double)Application.Current.Resources["ContentScaleY"];

            // Thickness(horizontal, vertical) puts 154 * scaleX on both the left and the right, so
            // with a scale of 1 the buttons are 154 in from each side.
            var bState = new StackLayout
            {
                Padding = new Thickness(154 * scaleX, 0.0),
                Spacing = 6,
                Children = { submit, deleteBabyBtn }
            };
            var layout = new StackLayout
            {
                Padding = new Thickness(0, 6, 0, 0),
                Spacing = 6,
                Children = { babyNameEntry, babyBirthday, genderSelector, statusLabel, bState }
            };
            Content = layout;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // BeginInvokeOnMainThread makes the alert run on the UI thread, whatever thread sent
            // the message.
            MessagingCenter.Subscribe<BabyInfoViewModel>(this, "TooManyBabies",
                                                         (sender) =>
                                                         Device.BeginInvokeOnMainThread(
                                                             async () =>
                                                               {
                                                                  await DisplayAlert("提示", "最多只能添加三个宝宝哦", "确定");
                                                               }));
            // On true, the status is cleared and the page goes back; on false, a failure text is
            // shown through the status label.
            MessagingCenter.Subscribe<BabyInfoViewModel, bool>(this, "AddBaby", (sender, arg) =>
            {
                if (arg)
                {
                    ViewModel.DisbaleStatus();
                    Navigation.PopAsync();
                }
                else
                {
                    ViewModel.EnableStatus("添加宝宝不成功");
                }
            });
            MessagingCenter.Subscribe<BabyInfoViewModel, bool>(this, "EditBaby", async (sender, arg) =>
            {
                if (arg)
                {
                    ViewModel.DisbaleStatus();
                    await Navigation.PopAsync();
                }
                else
                {
                    ViewModel.EnableStatus("编辑宝宝不成功");
                }
            });
        }

        /// <summary>
        /// These pair with the subscriptions made in OnAppearing, so a hidden page does not handle
        /// these messages.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<BabyInfoViewModel, bool>(this, "AddBaby");
            MessagingCenter.Unsubscribe<BabyInfoViewModel, bool>(this, "EditBaby");
            MessagingCenter.Unsubscribe<BabyInfoViewModel>(this, "TooManyBabies");
        }
    }
}
