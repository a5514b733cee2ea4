/*
 * Shows details for one play-queue entry: the product's abstract, a window of neighbouring files
 * from the same product, and one file from each suggested product of the same producer. GetInfos
 * fetches both lists over RPC and fills the two bound collections on the main thread.
 * OnCurrentStoryChanged, subscribed to the player in the constructor, keeps each listed entry's
 * IsPlaying flag in step with the player. SelectMedia records which list a pick came from, so that
 * GetMediaInst returns the requestable entries of that list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using BraroNo.Component;
using BraroNo.Models;
using StoryPlayer.Core;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
	public class BookInfoViewModel : PlayableViewModel
	{
        protected override ContentInitiative Initiative {
            get
            {
                return ContentInitiative.SUGGEST;
            }
        }

		MediaProductInfo _mediaProductInfo;
		public MediaProductInfo MediaProductInfo
		{
			get
			{
				return _mediaProductInfo;
			}


			private set
			{
				if (Equals(_mediaProductInfo, value))
					return;

				_mediaProductInfo = value;
				// HaveBookInfo and Abstract are computed from this value, so their changes are
				// raised with it.
				OnPropertyChanged("HaveBookInfo");
				OnPropertyChanged("Abstract");
				OnPropertyChanged("MediaProductInfo");
			}
		}

		PlayQueueInfo _playQueueInfo;
		public PlayQueueInfo PlayQueueInfo
		{
			get
			{
				return _playQueueInfo;
			}

			private set
			{
				if (Equals(_playQueueInfo, value))
					return;

				_playQueueInfo = value;
				OnPropertyChanged("HaveFileTitle");
				OnPropertyChanged("Abstract");
				OnPropertyChanged("PlayQueueInfo");
			}
		}
		public ObservableRangeCollection<PlayQueueInfo> ShowSiblingInsts {
			get
			{
				return _showSiblings;
			}

			private set
			{
				if (Equals(_showSiblings, value))
					return;

				_showSiblings = value;
				OnPropertyChanged("ShowSiblingInsts");
			}
		}
		ObservableRangeCollection<PlayQueueInfo> _showSiblings;

		public ObservableRangeCollection<PlayQueueInfo> ShowSuggestInsts
		{
			get
			{
				return _showSuggest;
			}

			private set
			{
				if (Equals(_showSuggest, value))
					return;

				_showSuggest = value;
				OnPropertyChanged("ShowSuggestInsts");
			}
		}
		ObservableRangeCollection<PlayQueueInfo> _showSuggest;

		public bool HaveBookInfo
		{
			get { return MediaProductInfo != null && MediaProductInfo.MainBookInfo != null; }
		}

		public bool HaveFileTitle
		{
			get
			{
				return PlayQueueInfo.FileTitle != PlayQueueInfo.ProductTitle;
			}
		}

		public string Abstract
		{
			get
			{
				if (MediaProductInfo == null) return string.Empty;
				// The file is matched by Id against PlayQueueInfo.FileId. Its own abstract is
				// used, and an empty one falls back to the product's abstract.
				var childFile =
					MediaProductInfo.Files.FirstOrDefault(f => f.Id == PlayQueueInfo.FileId);
				if (childFile == null) return string.Empty;
				return string.IsNullOrEmpty(childFile.Abstract) ? MediaProductInfo.Abstract : childFile.Abstract;
			}
		}

		private int ShowingSiblingsCount
		{
			get
			{
				return _showingSiblingsCount;
			}

			set
			{
				if (_showingSiblingsCount == value)
					return;

				_showingSiblingsCount = value;
				OnPropertyChanged("NeedShowSiblings");
				OnPropertyChanged("SiblingsListHightReq");
				OnPropertyChanged("ShowingSiblingsCount");
			}
		}
		private int _showingSiblingsCount;

		private int ShowingSuggestCount
		{
			get
			{
				return _showingSuggestCount;
			}

			set
			{
				if (_showingSuggestCount == value)
					return;

				_showingSuggestCount = value;
				OnPropertyChanged("NeedShowSuggest");
				OnPropertyChanged("SuggestListHightReq");
				OnPropertyChanged("ShowingSuggestCount");
			}
		}
		private int _showingSuggestCount;

		public bool NeedShowSiblings {get { return ShowingSiblingsCount > 0; }}
		/// <summary>
		/// 120 per row: four rows request a height of 480.
		/// </summary>
		public float SiblingsListHightReq {get { return ShowingSiblingsCount * 120; }}

		public bool NeedShowSuggest {get { return ShowingSuggestCount > 0; }}
		public float SuggestListHightReq {get { return ShowingSuggestCount * 120; }}

		public BookInfoViewModel(Foundation fd, PlayQueueInfo pqi) : base(fd)
		{
			Fd = fd;
			PlayQueueInfo = pqi;
			ShowSiblingInsts = new ObservableRangeCollection<PlayQueueInfo>();
			ShowSuggestInsts = new ObservableRangeCollection<PlayQueueInfo>();
			Fd.StoryPlayer.PropertyChanged += OnCurrentStoryChanged;
		}

		~BookInfoViewModel()
		{
			Fd.StoryPlayer.PropertyChanged -= OnCurrentStoryChanged;
		}

		protected override Func<Task<List<PlayQueueInfo>>> GetMediaInst()
		{
			// The list is chosen by _storySource and filtered when GetMediaInst is called, and the
			// returned function only hands back that snapshot. Any source other than "sibling",
			// including none, selects the suggestions.
			if (_storySource == "sibling")
			{
				var insts = ShowSiblingInsts.Where(i => i.Requestable).ToList();
				return () => Task.FromResult(insts);
			}
			else
			{
				var insts = ShowSuggestInsts.Where(i => i.Requestable).ToList();
				return () => Task.FromResult(insts);
			}
		}

		protected override void OnCurrentStoryChanged(object sender, PropertyChangedEventArgs e)
		{
			var player = Fd.StoryPlayer;

			// There is nothing to mark while both lists are empty, and only a change of
			// CurrentStoryInfo can change which entry matches.
			if (ShowSiblingInsts.Count <= 0 && ShowSuggestInsts.Count <= 0 || e.PropertyName != "CurrentStoryInfo")
				return;

			var pqi = player.CurrentStoryInfo;
			var pqiFileIdent = pqi == null ? new byte[0] : pqi.FileIdent;

			foreach (var i in ShowSiblingInsts.Union(ShowSuggestInsts))
			{
				if (i == null || i.FileIdent == null)
					continue;

				var i1 = i;
				var match = pqi != null && i.FileIdent.SequenceEqual(pqiFileIdent);
				// An entry counts as playing only when its FileIdent equals the current story's
				// byte for byte and the current network allows playback.
				i1.IsPlaying = match && Fd.CanPlayInCurrentNetwork;

				if (!match)
					continue;

				var notify = player;

				// Each matching entry replaces the handler attached for the previous one, so with
				// several matches only the last keeps a handler on the player.
				if (PreItemChangeHandler != null)
					notify.PropertyChanged -= PreItemChangeHandler;

				PropertyChangedEventHandler newHandler = null;
				// When the player's CurrentStoryItem changes, the new item's PlayState changes are
				// followed and copied into the matched entry's IsPlaying flag.
				newHandler = (o, args) =>
				{
					if (args.PropertyName != "CurrentStoryItem")
						return;

					var p = o as BraroNo.Models.StoryPlayer;
					if (p == null)
						return;

					var notifyItem = p.CurrentStoryItem as INotifyPropertyChanged;
					if (notifyItem == null)
						return;

					notifyItem.PropertyChanged += (s, ea) =>
					{
						if (!ea.PropertyName.Equals("PlayState"))
							return;

						var state = ((BraroNo.Models.StoryItem)s).PlayState;

						if (state == PlayState.Playing)
						{
							i1.IsPlaying = true;
						}
						else
						{
							i1.IsPlaying = false;
						}
					};
				};

				notify.PropertyChanged += newHandler;
				PreItemChangeHandler = newHandler;
			}
		}

		public async Task GetInfos()
		{
			// Zero counts hide both lists and collapse their heights while new data loads.
			ShowingSiblingsCount = 0;
			ShowingSuggestCount = 0;

			IsBusy = true;

			// fetch media product
			var mpInfo = await App.RpcClient.MediaProductDetails(PlayQueueInfo.ProductId);
			MediaProductInfo = mpInfo;

			var siblingInsts = mpInfo.GetChildrenInsts();

			bool isReviewing = await Fd.IsAppleReviewing();
			if (isReviewing)
			{
				// While the app is under review, only requestable entries are kept, here and for
				// the suggestions below.
				siblingInsts = siblingInsts.Where(p => p.Requestable).ToList();
			}

			// Taken in the list as shown, after any filter. -1 when the current media is not among
			// the children.
			var currIndex = siblingInsts.FindIndex(i => i.MediaId == PlayQueueInfo.MediaId);

			foreach (var i in siblingInsts)
			{
				// With no current story in the player, none is playing.
				if (i.MediaId == Fd.StoryPlayer.CurrentStoryInfo?.MediaId)
				{
					i.IsPlaying = true;
				}
				else
				{
					i.IsPlaying = false;
				}
			}

			var anotherProductsInfos = await App.RpcClient.GetSuggestProducts(PlayQueueInfo.ProducerId);

			// Each other product of the producer contributes its first child entry, and products
			// without children are left out. Outside review this query stays lazy and is
			// enumerated when AddRange runs on the main thread.
			var pqis = anotherProductsInfos
				.Where(product => product.Id != PlayQueueInfo.ProductId)
				.Select(product => new { product, pqi = product.GetChildrenInsts().FirstOrDefault()})
				.Where(a => a.pqi != null).Select(a => a.pqi);
			if (isReviewing) { pqis = pqis.Where(p => p.Requestable).ToList(); }

			// The bound collections are changed on the main thread. IsBusy below is cleared once
			// this work is queued, not once it has run.
			Device.BeginInvokeOnMainThread(() =>
			{
				ShowSiblingInsts.Clear ();

				// Takes a window of five around the current index, then removes the current entry.
				// With 10 entries and currIndex 4, 10-4+2 = 8, so indexes 2 to 6 are taken and 4
				// is dropped. With currIndex 8, 10-8+2 = 4, so the last five are taken and 8 is
				// dropped. With currIndex -1 the negative Skip skips nothing, so the first five
				// are shown.
				if (siblingInsts.Count - currIndex + 2 >= 5) {
					ShowSiblingInsts.AddRange (siblingInsts.Skip (currIndex - 2).Take (5));
				} else {
					ShowSiblingInsts.AddRange (siblingInsts.Skip (siblingInsts.Count - 5));
				}

				if (currIndex >= 0 && currIndex < siblingInsts.Count)
				{
					ShowSiblingInsts.Remove(siblingInsts[currIndex]);
				}

				ShowingSiblingsCount = ShowSiblingInsts.Count;

				ShowSuggestInsts.Clear();
				ShowSuggestInsts.AddRange(pqis);

				ShowingSuggestCount = ShowSuggestInsts.Count;
			});

			IsBusy = false;

			// Re-runs the playing marks and handler hookup against the player's current story
			// without waiting for a change.
			OnCurrentStoryChanged(Fd.StoryPlayer, new PropertyChangedEventArgs("CurrentStoryInfo"));
		}

		public Task SelectMedia(PlayQueueInfo pqi, string way)
		{
			_storySource = way;
			// A pick from the sibling list needs way set to "sibling", because GetMediaInst reads
			// it.
			return SelectMedia(pqi);
		}

		string _storySource;
	}
}
