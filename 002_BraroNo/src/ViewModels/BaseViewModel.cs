/*
 * Base view model that raises property-change notifications and broadcasts RPC errors through
 * MessagingCenter as an RpcError message sent by the view model.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
	public class BaseViewModel : INotifyPropertyChanged
	{
		bool _isBusy;
		public bool IsBusy
		{
			get { return _isBusy; }
			set
			{
				if (_isBusy == value)
					return;

				_isBusy = value;
				OnPropertyChanged ("IsBusy");
			}
		}

        [field: System.NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		public static void SendRpcErrorSig (BaseViewModel vm, string errorDesc = "")
		{
			MessagingCenter.Send (vm, "RpcError", errorDesc);
		}

		public virtual void OnPropertyChanged ([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			// Copied to a local so that a handler removed between the null check and the call
			// cannot leave a null delegate to invoke.
			var changed = PropertyChanged;
			if (changed == null)
				return;

			changed.Invoke (this, new PropertyChangedEventArgs (propertyName));
		}
	}
}
