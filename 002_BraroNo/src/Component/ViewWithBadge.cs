/*
 * Overlays a small badge image near the top-right corner of a wrapped view. Setting Content
 * rebuilds the children, while BadgeIsVisible only toggles the badge image.
 */
using Xamarin.Forms;

namespace BraroNo.Component
{
    public class ViewWithBadge : RelativeLayout
    {
        readonly Image _badgePoint;
        public bool BadgeIsVisible
        {
            set
            {
                _badgePoint.IsVisible = value;
            }
        }

        public View Content
        {
            // Clears the children and re-adds both, so the badge, added last, is drawn over the
            // content. The badge sits 20 dp in from the right edge, for example at x = 80 in a 100
            // dp wide layout.
            set
            {
                Children.Clear();
                Children.Add(
                    value,
                    Constraint.RelativeToParent(parent => 0),
                    Constraint.RelativeToParent(parent => 0)
                );
                Children.Add(
                    _badgePoint,
                    Constraint.RelativeToParent(parent => parent.Width - 20),
                    Constraint.RelativeToParent(parent => 5)
                );
            }
        }

        /// <summary>
        /// With a null view, no children are added, so the badge is not shown until Content is set.
        /// </summary>
        public ViewWithBadge(View view = null)
        {
            _badgePoint = new Image()
            {
                Source = ImageSource.FromResource("BraroNo.Images.Setting.Badge.png"),
                WidthRequest = 10.0,
                HeightRequest = 10.0,
            };
            HorizontalOptions = LayoutOptions.Center;
            VerticalOptions = LayoutOptions.Center;
            if (view != null)
            {
                Content = view;
            }
        }
    }
}
