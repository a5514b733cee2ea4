using BraroNo.Helpers;
using Xamarin.Forms;

namespace BraroNo
{
	/// <summary>
	/// The members of App that the core code reads, until App.xaml.cs comes into the build with the UI;
	/// then this file goes.
	/// </summary>
	public class App : Application
	{
		public Foundation Foundation;

		public static RpcHelper RpcClient => ((App) Current).Foundation.RpcClient;
	}
}
