using System;
using Xamarin.Forms;
namespace BraroNo.ViewModels
{
	public class AboutViewModel : BaseViewModel
	{
		string sloganText;
		public string SloganText
		{
			get { return sloganText; }
			set
			{
				// Ordinal comparison treats two nulls as equal, so assigning null to a still-unset
				// property raises no notification.
				if (string.Equals(sloganText, value, StringComparison.Ordinal))
				{
					return;
				}
				sloganText = value;
				OnPropertyChanged();
			}
		}

		string versionText;
		public string VersionText
		{
			get { return versionText; }
			set
			{
				if (string.Equals(versionText, value, StringComparison.Ordinal))
				{
					return;
				}
				versionText = value;
				OnPropertyChanged();
			}
		}

		string copyrightText;
		public string CopyrightText
		{
			get { return copyrightText; }
			set
			{
				if (string.Equals(copyrightText, value, StringComparison.Ordinal))
				{
					return;
				}
				copyrightText = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Backs ThanksListText under a different name. The constructor never assigns it, so it
		/// stays null until set from outside.
		/// </summary>
		string accolades;
		public string ThanksListText
		{
			get { return accolades; }
			set
			{
				if (string.Equals(accolades, value, StringComparison.Ordinal))
				{
					return;
				}
				accolades = value;
				OnPropertyChanged();
			}
		}

		string introduceText;
		public string IntroduceText
		{
			get { return introduceText; }
			set
			{
				if (string.Equals(introduceText, value, StringComparison.Ordinal))
				{
					return;
				}
				introduceText = value;
				OnPropertyChanged();
			}
		}

		string servicePhone;
		public string ServicePhoneText
		{
			get { return servicePhone; }
			set
			{
				if (string.Equals(servicePhone, value, StringComparison.Ordinal))
				{
					return;
				}
				servicePhone = value;
				OnPropertyChanged();
			}
		}

		string qq;
		public string QqGroupText
		{
			get { return qq; }
			set
			{
				if (string.Equals(qq, value, StringComparison.Ordinal))
				{
					return;
				}
				qq = value;
				OnPropertyChanged();
			}
		}

		string weChatText;
		public string WeChatText
		{
			get { return weChatText; }
			set
			{
				if (string.Equals(weChatText, value, StringComparison.Ordinal))
				{
					return;
				}
				weChatText = value;
				OnPropertyChanged();
			}
		}


		public AboutViewModel(Foundation fd)
		{
			SloganText = "哄睡伴读，启智神器";
			IntroduceText = "专业的故事伴读工具/活跃的家长交流平台，小星故事机好伙伴。新颖故事背后有丰富有趣的拓展知识，启发思维，引导孩子发现问题、解决问题。国际前沿的智能预测技术，高效的运算程序，保证小星故事电台里的每个频道、时段、播放顺序都科学合理。";
			// fd is dereferenced here, so a null Foundation throws before the remaining properties
			// are assigned.
			VersionText = "当前版本号：" + fd.AppUpdateClient.VersionName;
			ServicePhoneText = "客服电话：4000 - 000 - 000";
			QqGroupText = "QQ群：10000000";
			CopyrightText = "(C) 2014 - 2015 示例网络科技有限公司";
			WeChatText = "微信公众号：storyapp_demo";
		}
	}
}
