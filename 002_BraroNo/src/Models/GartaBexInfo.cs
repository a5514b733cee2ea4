/*
 * A bindable model holding a string Id that raises PropertyChanged only when the value changes
 * under ordinal comparison.
 */
using BraroNo.ViewModels;
using Xamarin.Forms;
using System;

namespace BraroNo.Models
{
    public class GartaBexInfo : System.ComponentModel.INotifyPropertyChanged
    {
        private string _id;
        public string Id
        {
            get { return _id; }
            set
            {
                if (String.Equals(_id, value, StringComparison.Ordinal))
                    return;
                _id = value;
                OnPropertyChanged();
            }
        }

        public static bool IsGartabexId(string id)
        {
            // Returns true when the id begins with "M"; an empty id gives false, and a null id
            // throws NullReferenceException.
            return id.StartsWith("M");
        }

        /// <summary>
        /// The empty handler lets OnPropertyChanged fire without a null check.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = delegate { };

        public GartaBexInfo() { }
        public virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
