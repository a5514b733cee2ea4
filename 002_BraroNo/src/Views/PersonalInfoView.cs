/*
 * Shows a name entry and a birthday picker bound to a PersonalInfoViewModel, both enabled only
 * while IsEditing is true. One edit action is handed both to SetToolBarItem and to a system
 * toolbar item. It awaits EditSave and then copies OperationText to the first toolbar item, while
 * ToolBarList's label follows OperationText through a binding.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using BraroNo.Models;
using BraroNo.Component;
using StoryPlayer;
using BraroNo.ViewModels;
namespace BraroNo.Views
{
	public class PersonalInfoView : BaseView
	{
		public PersonalInfoViewModel ViewModel
		{
			get { return BindingContext as PersonalInfoViewModel; }
		}

		public PersonalInfoView(Foundation fd)
		{
			Title = "编辑个人信息";
			BackgroundColor = Color.White;
			BindingContext = new PersonalInfoViewModel(fd);

			Action editAction = async () =>
			{
				await ViewModel.EditSave();
				var fw = ToolbarItems.FirstOrDefault();
				if (fw != null)
					fw.Text = ViewModel.OperationText;
			};

			SetToolBarItem("编辑", editAction);

			ToolbarItems.Add(new ToolbarItem("编辑", null, editAction,ToolbarItemOrder.Default));

			ToolBarList.ItemLabel.SetBinding(Label.TextProperty, "OperationText");

			var realName = new CustomEntry()
			{
				Placeholder = "请输入真实姓名",
				HeightRequest = 55.0,
			};
			// This binding overrides the initializer's Placeholder with RealNamePlaceHolder from
			// the view model.
			realName.SetBinding(Entry.PlaceholderProperty, "RealNamePlaceHolder");
			realName.SetBinding(IsEnabledProperty, "IsEditing");
			realName.SetBinding(Entry.TextProperty, "RealName");

			var birthdayPicker = new CustomDatePicker
			{
				Format = "D",
				HeightRequest = 55.0,
				BackgroundColor = Color.FromHex("f5f5f5"),
				Padding = new Thickness((int)(80 * (double)Application.Current.Resources["ContentScaleX"]), 0, 0, 0),
				TextColor = Color.FromHex("666"),
				PlaceHolder = "请点击设置您的生日"
			};
			birthdayPicker.SetBinding(DatePicker.DateProperty, nameof(ViewModel.Birthday));
			birthdayPicker.SetBinding(IsEnabledProperty, nameof(ViewModel.IsEditing));

			var mainStackLayout = new StackLayout
			{
				Padding = new Thickness(0, 6, 0, 0),
				Children =
				{
					realName,birthdayPicker
				}
			};

			Content = mainStackLayout;
		}
	}
}
