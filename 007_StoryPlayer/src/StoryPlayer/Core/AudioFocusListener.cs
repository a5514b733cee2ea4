/*
 * Requests and abandons music-stream audio focus for this object, and turns the system's focus
 * callbacks into a FocusChanged event. The event carries true for any gain kind and false for the
 * three loss kinds; other values raise nothing.
 */
using System;
using Android.Media;
using Java.Lang;

namespace StoryPlayer.Core
{
    public class AudioFocusListener : Java.Lang.Object, AudioManager.IOnAudioFocusChangeListener
    {
        public event EventHandler<bool> FocusChanged;

        public bool RequestAudioResources(AudioManager audioMgr)
        {
            // Passing this registers the listener, so the system calls OnAudioFocusChange on it.
            AudioFocusRequest rt = audioMgr.RequestAudioFocus(this, Stream.Music, AudioFocus.Gain);

            // Only Granted yields true; Failed and every other result give false.
            switch (rt)
            {
                case AudioFocusRequest.Granted:
                    {
                        return true;
                    }
                case AudioFocusRequest.Failed:
                    {
                        return false;
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        public void ReleaseAudioResources(AudioManager audioMgr)
        {
            // Stops focus callbacks to this listener.
            audioMgr.AbandonAudioFocus(this);
        }

        public void OnAudioFocusChange(AudioFocus focusChange)
        {
            switch (focusChange)
            {
                // The loss cases break instead of returning, so they fall through to the false
                // event below. A duckable loss is reported the same as a full loss.
                case AudioFocus.LossTransientCanDuck:
                    {
                        break;
                    }
                case AudioFocus.LossTransient:
                    {
                        break;
                    }
                case AudioFocus.Loss:
                    {
                        break;
                    }
                case AudioFocus.Gain:
                case AudioFocus.GainTransient:
                case AudioFocus.GainTransientMayDuck:
                    {
                        if (null == FocusChanged)
                        {
                            return;
                        }
                        FocusChanged(this, true);
                        return;
                    }
                // Unrecognised values return early and raise no event.
                default:
                    {
                        return;
                    }
            }

            if (null == FocusChanged)
            {
                return;
            }
            FocusChanged(this, false);
        }
    }
}
