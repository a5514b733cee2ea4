using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroNo.Views
{
	/// <summary>
	/// Page shown modally over a background image; Close takes it off the modal stack.
	/// </summary>
	public class ModalPage : BaseView
	{
		string _backgroupImagePath;
		public string BackgroupImagePath
		{
			get { return _backgroupImagePath; }
			set
			{
				_backgroupImagePath = value;
				BackgroundImageSource = value;
			}
		}

		public Task Close()
		{
			IosMadalStack.Remove(this);
			return SafePopModalAsync(Animated);
		}
	}
}
