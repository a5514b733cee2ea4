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
    }
}
