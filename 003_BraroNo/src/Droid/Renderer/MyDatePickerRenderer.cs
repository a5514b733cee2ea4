/*
 * Android renderer for CustomDatePicker that shows a placeholder while no real date is chosen. On
 * first attachment, a date equal to the minimum becomes today. A date equal to
 * CustomDatePicker.MagicNotSetDate shows PlaceHolder in a fixed colour and sets IsFirstSet. The
 * next IsFocused change clears that flag, sets the date to today and restores the element's text
 * colour. Padding is converted from Forms units to pixels.
 */
using System;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Text;
using Android.Text.Style;
using BraroNo.Component;
using BraroNo.Models;
using System.ComponentModel;
using Android.Graphics;

namespace BraroNo.Droid.Renderer
{
	class MyDatePickerRenderer : DatePickerRenderer
	{
        /// <summary>
        /// True only between showing the placeholder and the first focus change that follows.
        /// </summary>
        private bool IsFirstSet;

		protected override void OnElementChanged(ElementChangedEventArgs<DatePicker> e)
		{
			base.OnElementChanged(e);

			// Setup runs only for the first attachment; a replaced element keeps the existing
			// native control as is.
			if (e.OldElement != null)
			{
				return;
			}

            var element = e.NewElement as CustomDatePicker;
            
            if (element.Date == element.MinimumDate)
            {
				// As long as no Date is selected, the label displays Today's date instead of an empty date.
                element.Date = DateTime.Today;
            }

            var control = Control;
            control.SetTextColor(element.TextColor.ToAndroid());
            if (element.Date == CustomDatePicker.MagicNotSetDate)
            {
                IsFirstSet = true;
                // The native text is overwritten with the placeholder, so the control shows it
                // instead of the date.
                control.Text = element.PlaceHolder;
                control.SetTextColor(Android.Graphics.Color.Rgb(183, 183, 183));
            }

            if (element != null)
            {
                var paddings = element.Padding;
                var unit = Android.App.Application.Context.Resources.DisplayMetrics.Density;
                // Each side is scaled by the screen density, e.g. Left 10 at density 3 becomes 30
                // px.
                control.SetPadding(
                    Convert.ToInt32(element.Padding.Left * unit),
                    Convert.ToInt32(element.Padding.Top * unit),
                    Convert.ToInt32(element.Padding.Right * unit),
                    Convert.ToInt32(element.Padding.Bottom * unit));
            }
		}

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Need to patch the Date to today when first focused again.
            if (e.PropertyName == "IsFocused")
            {
                // Clearing the flag first makes the reset happen once, so later focus changes keep
                // the user's chosen date.
                if (IsFirstSet)
                {
                    IsFirstSet = false;
                    if (sender is CustomDatePicker el)
                    {
                        el.Date = DateTime.Today;
                        Control.SetTextColor(el.TextColor.ToAndroid());
                    }
                }
            }
            base.OnElementPropertyChanged(sender, e);
        }
	}
}
