/*
 * A Label with one extra public field, AboveHeight, for callers to set.
 */
using Xamarin.Forms;

namespace BraroNo.Component
{
    // https://forums.xamarin.com/discussion/35476/how-to-wrap-text-with-tail-truncation-label
    public class WrappedTruncatedLabel : Label
    {
        public double AboveHeight;
    }
}
