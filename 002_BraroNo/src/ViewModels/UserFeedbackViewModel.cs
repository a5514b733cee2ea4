/*
 * Backs a feedback form: the content and contact texts, busy and failure flags, and calls to
 * Foundation's UserFeedbackAgent to fetch a thread, post feedback and update the contact. The
 * thread's object id and the contact are kept in CrossSettings under the two key constants, so a
 * later LoadFeedbackBackThread can fetch the thread that SendFeedback created. Outside Android the
 * fields start as the placeholder texts, so on iOS IsContentEmpty and the send methods treat a
 * placeholder as empty.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BraroNo;
using Xamarin.Forms;

using Refractored.Xam.Settings.Abstractions;

namespace BraroNo.ViewModels
{
    public class UserFeedbackViewModel : BaseViewModel
    {
        string feedbackContent;
        string feedbackContact;

        public const string PlaceholderContent = "亲，您对我们的App有什么意见都可以写下来喔";
        public const string PlaceholderContact = "Email 或 QQ号";

        public const string FeedbackObjectIdKey = "UserFeedbackObjectId";
        public const string FeedbackContactKey = "UserFeedbackContact";

        public string FeedbackContent
        {
            get { return feedbackContent; }
            set
            {
                // Uses ordinal comparison, so only a change in the exact characters raises a
                // notification.
                if(string.Equals(feedbackContent, value, StringComparison.Ordinal))
                    return;
                feedbackContent = value;
                OnPropertyChanged();
            }
        }

        public string FeedbackContact
        {
            get { return feedbackContact; }
            set
            {
                if (string.Equals(feedbackContact, value, StringComparison.Ordinal))
                    return;
                feedbackContact = value;
                OnPropertyChanged();
            }
        }

        bool isFree;

        public bool IsFree
        {
            get { return isFree; }
            set
            {
                if (isFree == value)
                    return;
                isFree = value;
                OnPropertyChanged();
            }
        }

        bool isLoadFail;
        public bool IsLoadFail
        {
            get { return isLoadFail; }
            set
            {
                if (isLoadFail == value)
                    return;
                isLoadFail = value;
                OnPropertyChanged();
            }
        }

        Foundation _fd { get; }

        ISettings _crossSetting
        {
            get
            {
                // Read from CrossSettings.Current on every access.
                return Refractored.Xam.Settings.CrossSettings.Current;
            }
        }

        public UserFeedbackViewModel(string feedbackTitle = null)
        {
            // IsBusy starts true, and LoadFeedbackBackThread sets it false when it ends.
            IsBusy = true;
            IsLoadFail = false;
            _fd = SharedObjects.Foundation;
        }

        public void Init()
        {
            var contact = _crossSetting.GetValueOrDefault<string>(FeedbackContactKey, null);

            // On Android the fields start empty, with the contact taken from storage or left
            // empty. Elsewhere they start as placeholders, and a null or empty stored contact
            // shows the contact placeholder.
            if (Device.RuntimePlatform == Device.Android)
            {
                FeedbackContent = "";
                FeedbackContact = contact == null ? "" : contact;
            }
            else
            {
                FeedbackContent = PlaceholderContent;
                FeedbackContact = string.IsNullOrEmpty(contact) ? PlaceholderContact : contact;
            }
        }

        public bool IsContentEmpty()
        {
            var isEmptyContent = string.IsNullOrEmpty(FeedbackContent);
            if (Device.RuntimePlatform == Device.iOS)
                isEmptyContent = isEmptyContent || FeedbackContent.Equals(PlaceholderContent);
            return isEmptyContent;
        }

        public async Task LoadFeedbackBackThread()
        {
            IsBusy = true;
            // IsFree stays false while loading and becomes true afterwards only if no exception
            // occurred.
            IsLoadFail = IsFree = false;

            try
            {
                // With no saved object id, nothing is fetched and the load counts as a success.
                var objectId = _crossSetting.GetValueOrDefault<string>(FeedbackObjectIdKey, null);
                if (objectId != null)
                    await _fd.UserFeedbackAgent.FetchFeedBackThread(objectId);
            }
            catch (Exception ex)
            {
                Xamarin.Insights.Report(ex);
                IsLoadFail = true;
            }

            IsBusy = false;
            IsFree = !IsLoadFail;
        }

        public async Task<bool> SendFeedback()
        {
            try
            {
                // On iOS an unchanged contact placeholder is sent as an empty string.
                var contact = Device.RuntimePlatform == Device.iOS && FeedbackContact == PlaceholderContact ? "" : FeedbackContact;
                var objectId = await _fd.UserFeedbackAgent.PostFeedbackThread(FeedbackContent, contact);
                // The returned id is saved so that later loads fetch this thread. Any exception is
                // reported to Insights, and the method returns false.
                if (objectId != null)
                    _crossSetting.AddOrUpdateValue<string>(FeedbackObjectIdKey, objectId);
                return true;
            }
            catch (Exception ex)
            {
                Xamarin.Insights.Report(ex);
                return false;
            }
        }

		public async Task UpdateContact()
		{
			try
			{
				var contact = Device.RuntimePlatform == Device.iOS && FeedbackContact == PlaceholderContact ? "" : FeedbackContact;
				await _fd.UserFeedbackAgent.UpdateFeedbackContact(contact);
				// The contact is saved locally only after the agent call returns without an
				// exception.
				_crossSetting.AddOrUpdateValue<string>(FeedbackContactKey, contact);
			}
			catch (Exception ex)
			{
				Xamarin.Insights.Report(ex);
			}
		}

    }
}
