/*
 * Drives a narrator page. It loads the narrator's public profile and the first page of their media
 * together, then appends further pages as the list is scrolled to its last row. It also marks
 * whichever listed item matches the player's current story as playing. LoadNarratorInfo starts the
 * first load through LoadNarratorDetail, and LoadMoreNarratorMedias continues from the
 * _hadGetMedias offset; both share that offset and the _pqSum buffer. Each page is added to
 * NarratorInfos on the main thread, then OnCurrentStoryChanged runs again so the new rows can pick
 * up the playing mark.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BraroNo.Models;
using BraroNo.Component;
using StoryPlayer.Core;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
	public class NarratorInfoViewModel : PlayableViewModel
	{
		/// <summary>
		/// Page size sent with each RPC call, and the smallest number of items a page load tries to
		/// collect before it stops.
		/// </summary>
		const int Limit = 10;
		protected override ContentInitiative Initiative {
			get { return ContentInitiative.BROWSE; }
		}
		int _totalMediaCount;
		public int TotalMediaCount {
			get { return _totalMediaCount; }
			private set {
				if (_totalMediaCount == value)
					return;
				
				_totalMediaCount = value;
				// IsEmpty is derived from this count, so its change is raised as well.
				OnPropertyChanged ("IsEmpty");
				OnPropertyChanged ();
			}
		}

		int _narratorId;
		public int NarratorId {
			get { return _narratorId; }
			set {
				if (_narratorId == value)
					return;
				
				_narratorId = value;
				OnPropertyChanged ();
			}
		}
		bool _isPlaying;
		public bool IsPlaying {
			get{ return _isPlaying; }
			set{ 
				if (_isPlaying == value)
					return;

				_isPlaying = value;
				OnPropertyChanged ();
			}

		}
		bool _isLoadFail;
		public bool IsLoadFail {
			get{ return _isLoadFail; }
			set { 
				if (_isLoadFail == value)
					return;

				_isLoadFail = value;
				OnPropertyChanged ();
			}
		}
		NarratorInfo _currentNarratorInfo;
		public NarratorInfo CurrentNarratorInfo {
			get { return _currentNarratorInfo; }
			set {
				if (Equals (_currentNarratorInfo, value))
					return;

				_currentNarratorInfo = value;
				OnPropertyChanged ();
			}
		}

		/// <summary>
		/// True only once no load is running and the server total is zero, so the page is never
		/// reported empty while busy.
		/// </summary>
		public bool IsEmpty {
			get{ return !IsBusy && TotalMediaCount == 0; }
		}

		ObservableRangeCollection<object> _narratorInfos;
		public ObservableRangeCollection<object> NarratorInfos {
			get{ return _narratorInfos; }
			set {
				if (Equals (_narratorInfos, value))
					return;

				_narratorInfos = value;
				OnPropertyChanged ();
			}
		}
		/// <summary>
		/// Buffer for the current page load. Every LoadNarratorMedias call clears it and then
		/// returns it, so a caller holding the result sees its contents change on the next load.
		/// </summary>
		List<PlayQueueInfo> _pqSum = new List<PlayQueueInfo>();

		public NarratorInfoViewModel (int narratorId, Foundation fd) : base(fd)
		{
			NarratorInfos = new ObservableRangeCollection<object> ();
			NarratorId = narratorId;
			CurrentNarratorInfo = new NarratorInfo ();
			// Listens to the player so rows can be marked as playing when its current story
			// changes.
			fd.StoryPlayer.PropertyChanged += OnCurrentStoryChanged;
		}

		~NarratorInfoViewModel()
		{
			Fd.StoryPlayer.PropertyChanged -= OnCurrentStoryChanged;
		}

		/// <summary>
		/// Does nothing until rows exist, for any property other than CurrentStoryInfo, or when the
		/// player's source is not a narrator list. Each PlayQueueInfo row is compared with the
		/// current story by its FileIdent bytes. A matching row shows as playing only if
		/// Fd.CanPlayInCurrentNetwork is true, and with no current story every row is cleared.
		/// </summary>
		protected override void OnCurrentStoryChanged(object sender, PropertyChangedEventArgs e)
		{
			var sp = (Models.StoryPlayer)sender;
			if (NarratorInfos.Count <= 0 || 
				e.PropertyName != "CurrentStoryInfo" ||
				sp.SrcType != StoryDecrypt.SourceType.NARRATOR)
				return;
			
			var si = sp.CurrentStoryInfo;
			// With no current story an empty array is compared instead, and isPlaying stays false
			// anyway because si is null.
			var fileIndent = sp.CurrentStoryInfo == null ? new byte[0] : si.FileIdent;
			foreach (object itm in NarratorInfos) {
				var pqi = itm as PlayQueueInfo;
				if (pqi == null || pqi.FileIdent == null)
					continue;

				bool isPlaying = si != null && pqi.FileIdent.SequenceEqual (fileIndent);

				pqi.IsPlaying = isPlaying && Fd.CanPlayInCurrentNetwork;
				if (isPlaying) {
					INotifyPropertyChanged notifier = sp;
					// Only one item handler is kept at a time: the previous match's handler is
					// detached before the new one is attached, so earlier rows stop following
					// playback.
					if (PreItemChangeHandler != null)
						notifier.PropertyChanged -= PreItemChangeHandler;

					// Waits once for the player to switch its CurrentStoryItem, then keeps
					// pqi.IsPlaying in step with that item's PlayState.
					PropertyChangedEventHandler handler = null;
					handler = delegate(object o, PropertyChangedEventArgs args) {
						if (args.PropertyName != "CurrentStoryItem")
							return;

						var sp2 = o as Models.StoryPlayer;
						if (sp2 == null)
							return;

						var item = sp2.CurrentStoryItem as INotifyPropertyChanged;
						if (item == null)
							return;
						sp2.PropertyChanged -= handler;
						
						item.PropertyChanged += delegate(object s, PropertyChangedEventArgs ea) {
							if (!ea.PropertyName.Equals ("PlayState"))
								return;

							// Any PlayState other than Playing clears the row's mark.
							var si2 = (StoryItem)s;
							var state = si2.PlayState;

							if (state == PlayState.Playing) {
								pqi.IsPlaying = true;
								return;
							}
							pqi.IsPlaying = false;
						};
					};
					notifier.PropertyChanged += handler;
					PreItemChangeHandler = handler;
				}
			}
		}

		protected override Func<Task<List<PlayQueueInfo>>> GetMediaInst ()
		{
			// Only requestable rows are offered. The list is taken now, so the returned function
			// yields this same list even if more pages load later.
			List<PlayQueueInfo> insts = NarratorInfos.OfType<PlayQueueInfo>().Where(item => item.Requestable).ToList();
			return () => Task.FromResult (insts);
		}

		public async Task LoadNarratorInfo()
		{
			try {
				IsLoadFail = false;
				IsBusy = true;
				// Profile and first page load in parallel, and an RpcException from either marks
				// the load as failed.
				await LoadNarratorDetail (NarratorId, Limit);
			} catch (RpcException) {
				IsLoadFail = true;
				SendRpcErrorSig (this, "获取讲读者信息出错");
			} finally {
				IsBusy = false;
			}

		}

		public async Task LoadMoreNarratorMedias(object sender, ItemVisibilityEventArgs args)
		{
			int count = NarratorInfos.Count;
			// Infinite scroll: fetches the next page only when the last row appears, no load
			// is running, and the server still has more.
			if (IsBusy || 
				count <= 0 ||
				args.Item != NarratorInfos [count - 1] ||
				_hadGetMedias >= TotalMediaCount) {
				return;
			}
			// Busy while the page loads, so the last row appearing again starts no second load
			// on the shared buffer and offset.
			IsBusy = true;
			try { 
				await LoadNarratorMedias (NarratorId, Limit, _hadGetMedias);
			} catch (RpcException) {
				SendRpcErrorSig (this, "获取讲读者故事列表出错");
			} finally {
				IsBusy = false;
			}
		}

		int _hadGetMedias = 0;
		/// <summary>
		/// Starts from the current _hadGetMedias offset, which is 0 on the first load; the offset
		/// is not reset here.
		/// </summary>
		Task LoadNarratorDetail(int narratorId, int limit)
		{
			return Task.WhenAll (LoadNarratorPubInfo (narratorId),
				LoadNarratorMedias (narratorId, limit, _hadGetMedias));
		}

		async Task LoadNarratorPubInfo (int narratorId)
		{
			UserPubInfo narratorPubInfo = await Fd.RpcClient.UserPubInfo (narratorId);
			// The profile values are copied into the existing CurrentNarratorInfo rather than
			// replacing it, so CurrentNarratorInfo raises no change of its own.
			Device.BeginInvokeOnMainThread (() => {
				CurrentNarratorInfo.Icon = narratorPubInfo.Icon;
				CurrentNarratorInfo.NarratorName = narratorPubInfo.Name;
				CurrentNarratorInfo.NarratorIntro = narratorPubInfo.Intro;
			});
		}

		/// <summary>
		/// Keeps calling the RPC, advancing offset by each reply's count, until at least limit
		/// items are collected or everything up to TotalMediaCount has been fetched. Example: limit
		/// 10, and during review the first reply has 10 items of which 3 are not requestable. Only
		/// 7 are kept, so a second call from offset 10 tops up the buffer, which can end with 17.
		/// </summary>
		async Task<List<PlayQueueInfo>> LoadNarratorMedias(int narratorId, int limit, int offset)
		{
			if (limit < 1)
				throw new ArgumentOutOfRangeException ("limit");
			if (offset < 0)
				throw new ArgumentOutOfRangeException ("offset");
			
			_pqSum.Clear ();

			while (_pqSum.Count < limit) {
				MediasByUserContrib mediaInsts = await Fd.RpcClient.MediaInstByUserContrib (narratorId, "narrator", limit, offset);
				TotalMediaCount = mediaInsts.MediaList.TotalCount;
				// Counts every item fetched, including items filtered out below, so it follows the
				// server offset rather than the number of rows shown.
				_hadGetMedias += mediaInsts.MediaList.Medias.Count;
				offset += mediaInsts.MediaList.Medias.Count;

				// While Fd.IsAppleReviewing reports true, items that are not requestable are
				// dropped.
				var list = await Fd.IsAppleReviewing() ? mediaInsts.MediaList.Medias.Where (p => p.Requestable) : mediaInsts.MediaList.Medias;

				_pqSum.AddRange (list);
				if (_hadGetMedias >= TotalMediaCount) {
					break;
				}

			}
			// Rows are appended on the main thread, and then the playing mark is recomputed
			// against the current story.
			Device.BeginInvokeOnMainThread (() => {
				NarratorInfos.AddRange (_pqSum);
				// TO Update Player
				OnCurrentStoryChanged(Fd.StoryPlayer, new PropertyChangedEventArgs("CurrentStoryInfo"));
			});

			return _pqSum;
		}
		public void ClearProperty()
		{
			// Only the rows are cleared; TotalMediaCount and _hadGetMedias keep their values.
			Device.BeginInvokeOnMainThread(()=>{
				NarratorInfos.Clear();
			});
		}
	}
}
