/*
 * Keeps what one share needs: the Foundation, the ShareType that picks the kind of content, a
 * text, and an optional link and image list. Each ShareTo method branches on the stored ShareType,
 * with one case each for Story, Channel and Play.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using BraroNo.Models;

namespace BraroNo.ViewModels
{
    class ShareViewModel
    {
        private readonly Foundation _fd;

        readonly string _shareText;
        readonly ShareType _st;

        List<Image> _images;
        Uri _shareUri;

        public void ShareToTalnenex()
        {
            switch (_st)
            {
                case ShareType.Story:
                    break;
                case ShareType.Channel:
                    break;
                case ShareType.Play:
                    break;
                default:
                    break;
            }
        }

        public void ShareToWechat()
        {
            switch (_st)
            {
                case ShareType.Story:
                    break;
                case ShareType.Channel:
                    break;
                case ShareType.Play:
                    break;
                default:
                    break;
            }
        }

        public void ShareToWechatTimeLine()
        {
            switch (_st)
            {
                case ShareType.Story:
                    break;
                case ShareType.Channel:
                    break;
                case ShareType.Play:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The link and images default to null when not given, so the fields holding them may be
        /// null. The type and text are readonly, so they stay fixed for the object's life.
        /// </summary>
        public ShareViewModel(Foundation fd, ShareType st ,string shareText, Uri shareUri = null, List<Image> images = null)
        {
            _fd = fd;
            _st = st;
            _shareUri = shareUri;
            _shareText = shareText;
            _images = images;
        }

    }
}
