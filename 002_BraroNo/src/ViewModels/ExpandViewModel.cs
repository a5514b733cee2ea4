/*
 * Loads the extra content of one media instance for grouped display. LoadContent empties Exts,
 * fetches the instance details by RPC, and builds two sets of groups. The first set is the content
 * extensions, sorted by Order and grouped by Type; the second is the book infos, converted to the
 * same extension type and grouped by Type. The book groups are appended after the content groups.
 * PauseCurrentStory pauses the shared player and does not depend on the loaded content.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using BraroNo.Component;
using BraroNo.Models;
using StoryPlayer.Core;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
    public class ExpandViewModel : BaseViewModel
    {
        private ObservableRangeCollection<Grouping<MediaContentExtCore.ExtType, MediaContentExtCore>> _exts;
        /// <summary>
        /// Identifies which media instance's details are requested.
        /// </summary>
        private readonly int _instId;
        private readonly Foundation _fd;

        public ObservableRangeCollection<Grouping<MediaContentExtCore.ExtType, MediaContentExtCore>> Exts
        {
            get
            {
                return _exts;
            }

            private set
            {
                if (Equals(_exts, value))
                {
                    return;
                }
                _exts = value;
                OnPropertyChanged(nameof(Exts));
            }
        }

        public ExpandViewModel(Foundation fd, int instId)
        {
            _fd = fd;
            _instId = instId;
            // The collection is created once and only cleared and refilled after that, so bindings
            // keep the same instance.
            Exts = new ObservableRangeCollection<Grouping<MediaContentExtCore.ExtType, MediaContentExtCore>>();
        }

        public async Task LoadContent()
        {
            IsBusy = true;
            // Clearing is posted to the UI thread, so it runs after this method returns and before
            // the new groups are added.
            Device.BeginInvokeOnMainThread(() => {
                Exts.Clear();
            });
            try
            {
                // The continuation also runs on a fault or cancel: GetResult rethrows the RPC's own
                // exception, so an RPC error reaches the RpcException handler and a cancel the
                // TaskCanceledException handler.
                await _fd.RpcClient.MediaInstDetails(_instId).ContinueWith(t => {
                    // Sorting comes before grouping; GroupBy keeps the sorted order both within
                    // and across groups, so each group lists its items by Order.
                    IEnumerable<Grouping<MediaContentExtCore.ExtType, MediaContentExtCore>> groupExts = t.GetAwaiter().GetResult().ContentExt.OrderBy(content => content.Order).GroupBy(content => content.Type).Select(contentGroup => new Grouping<MediaContentExtCore.ExtType, MediaContentExtCore>(contentGroup.Key, contentGroup));
                    IEnumerable<MediaContentExtCore> contentExtBooks = t.Result.FileInfo.BookInfos.Select(book => StoryBookInfo.CovertToExtCore(book));
                    // Book entries form their own groups, even when a Type matches one of the
                    // content groups, so the same Type can appear twice.
                    IEnumerable<Grouping<MediaContentExtCore.ExtType, MediaContentExtCore>> groupBookExts = contentExtBooks.GroupBy(bookExt => bookExt.Type).Select(bookGroup => new Grouping<MediaContentExtCore.ExtType, MediaContentExtCore>(bookGroup.Key, bookGroup));
                    Device.BeginInvokeOnMainThread(() => {
                        Exts.AddRange(groupExts.Concat(groupBookExts));
                    });
                    IsBusy = false;
                }).ConfigureAwait(false);
            }
            catch (StoryPlayer.Core.RpcException)
            {
                SendRpcErrorSig(this, "获取扩展内容出错");
            }
            catch (TaskCanceledException)
            {
                // A cancelled load ends quietly with no error signal; the finally block still
                // clears IsBusy.
                return;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Works through Foundation's shared player, so it pauses whatever story is playing, not
        /// only one linked to this instance.
        /// </summary>
        public void PauseCurrentStory()
        {
            _fd.StoryPlayer.Pause();
        }
    }
}
