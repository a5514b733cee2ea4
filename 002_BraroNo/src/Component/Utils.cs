using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BraroNo.Component;
using BraroNo.Helpers;
using BraroNo.Models;
using BraroNo.ViewModels;
using StoryPlayer.Core;
using Xamarin.Forms;

namespace BraroNo.Utils
{
	public static class LayoutHelper
	{
		/// <summary>
		/// Red message label whose text follows the view model property at path.
		/// </summary>
		public static Label GetErrMsgLabel(string path)
		{
			var label = new Label { TextColor = Color.Red, HorizontalTextAlignment = TextAlignment.Center };
			label.SetBinding(Label.TextProperty, path);
			return label;
		}

		public static ImageSource GenChildImageSource(GenderType gender)
		{
			switch (gender)
			{
				case GenderType.male: return ImageSource.FromResource("BraroNo.Images.Center.Boy.png");
				case GenderType.female: return ImageSource.FromResource("BraroNo.Images.Center.Girl.png");
				default: return ImageSource.FromResource("BraroNo.Images.Center.DefaultBaby.png");
			}
		}

		/// <summary>
		/// Binds prop to path through converter, its parameter given as key, value pairs and an
		/// optional last fallback value (the parameter forms GenericConverter reads).
		/// </summary>
		public static void Bind(this BindableObject obj, BindableProperty prop, string path, BindingMode mode, IValueConverter converter, params object[] pairs)
		{
			var dict = new Dictionary<object, object>();
			for (var i = 0; i + 1 < pairs.Length; i += 2)
				dict[pairs[i]] = pairs[i + 1];
			object parameter = pairs.Length % 2 == 1 ? (object)Tuple.Create(dict, pairs[pairs.Length - 1]) : dict;
			obj.SetBinding(prop, new Binding(path, mode, converter, parameter));
		}
	}

	public static class SColorHex
	{
		public const string HomeMasterBackgound = "#35dadb";
		public const string HomeMasterFontColor = "#ffffff";
		public const string Title = "#5f6265";
		public const string LableText = "#666666";
		public const string LableTag = "#999999";
	}

	public static class BookMarkSwitcher
	{
		public static async Task Switch(BaseViewModel vm, PlayQueueInfo pqi)
		{
			try
			{
				await pqi.SwitchBookMark();
			}
			catch (RpcException)
			{
				BaseViewModel.SendRpcErrorSig(vm, "收藏操作出错");
			}
		}
	}
}
