using Xamarin.Forms;

namespace BraroNo.Component
{
	public enum Corner
	{
		TopLeft,
		TopRight,
		BottomLeft,
		BottomRight
	}

	public class MyRadiusStackLayout : StackLayout
	{
		/// <summary>
		/// The corners the renderer rounds; none given means all four.
		/// </summary>
		public Corner[] Corners { get; }

		public MyRadiusStackLayout(params Corner[] corners)
		{
			Corners = corners;
		}

		/// <summary>
		/// Only a plain property, so it cannot be set through a binding.
		/// </summary>
		float _radius = 0;
		public float Radius
		{
			get { return _radius; }
			set
			{
				// Setting the same value raises no change notification.
				if (_radius == value)
					return;
				_radius = value;
				OnPropertyChanged("Radius");
			}
		}
	}
}
