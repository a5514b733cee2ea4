/*
 * Bindable holder for a narrator's name, introduction and icon. Each setter raises PropertyChanged
 * only when the value actually changes, and the string properties compare ordinally.
 */
using System;
using System.ComponentModel;
using BraroNo.Models;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{

    /// <summary>
    /// 演播信息.
    /// </summary>
    public class NarratorInfo : INotifyPropertyChanged
    {

        string _narratorName;
        public string NarratorName
        {
            get { return _narratorName; }
            set
            {
                if (string.Equals(_narratorName, value, StringComparison.Ordinal))
                    return;
                _narratorName = value;
                OnPropertyChanged(nameof(NarratorName));
            }
        }

        string _narratorIntro;
        public string NarratorIntro
        {
            get { return _narratorIntro; }
            set
            {
                if (string.Equals(_narratorIntro, value, StringComparison.Ordinal))
                    return;
                _narratorIntro = value;
                OnPropertyChanged(nameof(NarratorIntro));
            }
        }

        ImgInfo _icon;
        public ImgInfo Icon
        {
            get { return _icon; }
            set
            {
                if (Equals(_icon, value))
                    return;
                _icon = value;
                OnPropertyChanged(nameof(Icon));
            }
        }

        /// <summary>
        /// The field attribute keeps the event's subscribers out of serialized state.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a subscriber removed between the check
            // and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
