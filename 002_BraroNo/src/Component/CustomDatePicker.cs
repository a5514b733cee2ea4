using System;
using Xamarin.Forms;

namespace BraroNo.Component
{
    public class CustomDatePicker : DatePicker
    {
        /// <summary>
        /// Stands for "no date set". It is DatePicker's default MinimumDate, so a picker keeps it.
        /// </summary>
        public static readonly DateTime MagicNotSetDate = new DateTime(1900, 1, 1);

        public Thickness Padding { get; set; }

        /// <summary>
        /// Shown instead of the date while it is MagicNotSetDate.
        /// </summary>
        public string PlaceHolder { get; set; }
    }
}
