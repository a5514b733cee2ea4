/*
 * Loads the content for an on-demand browsing page: a growing list of narrators, media counts per
 * dialect, and story categories. Directory entries are loaded separately through LoadDirs.
 * InitOptionalFm runs the three main loads together on a background task, and ReloadInformations
 * reuses that task unless none exists or the last one finished with a failure. Results are applied
 * on the main thread. More names which collection is currently expanded, and LoadMoreFrom pages in
 * further narrators when the last one is reached.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using BraroNo.Models;
using BraroNo.Component;
using StoryPlayer.Core;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
	public class OptionalFmViewModel : BaseViewModel
	{
		ObservableRangeCollection<StoryCategoryTree> _storyCategory;
		public ObservableRangeCollection<StoryCategoryTree> StoryCategory {
			get { return _storyCategory; }
			private set {
				if (Equals (_storyCategory, value))
					return;
				
				_storyCategory = value;
				OnPropertyChanged ();
			}
		}
        ObservableRangeCollection<GartaBexMachineDir> _gartaBexMachineDirs;
        public ObservableRangeCollection<GartaBexMachineDir> GartaBexMachineDirs
        {
            get { return _gartaBexMachineDirs; }
            private set
            {
                if (Equals(_gartaBexMachineDirs, value))
                    return;

                _gartaBexMachineDirs = value;
                OnPropertyChanged();
            }
        }

        GroupingWithTotalCount<string, UserWithTypeItem> _newNarrators;
		public GroupingWithTotalCount<string, UserWithTypeItem> NewNarrators
		{
			get{ return _newNarrators; }
			private set {
				if (Equals (_newNarrators, value))
					return;

				_newNarrators = value;
				OnPropertyChanged ();
			}
		}
		ObservableCollection<MediaCountByDialect> _dialectsCollection;
		public ObservableCollection<MediaCountByDialect> DialectsCollection {
			get { return _dialectsCollection; }
			set { 
				if (Equals (_dialectsCollection, value))
					return;

				_dialectsCollection = value;
				OnPropertyChanged ();
			}
		}

		/// <summary>
		/// Accepts only one of the four collection instances this object holds, compared by
		/// reference. Any other value throws, and an unchanged value returns early.
		/// </summary>
		INotifyCollectionChanged _more;
		public INotifyCollectionChanged More {
			get { return _more; }
			set {
				if (Equals (_more, value))
					return;
				if (value == NewNarrators ||
					value == DialectsCollection ||
                    value == GartaBexMachineDirs || 
                    value == StoryCategory) {
					_more = value;
					OnPropertyChanged ();
				} else {
					throw new ArgumentException ("More should only set to Narrators or DialectsCollection or GartaBexMachineDirs");
				}
			}
		}

		/// <summary>
		/// Shared by ReloadInformations, so callers that overlap await the same load.
		/// </summary>
		public Task LoadingTask;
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

		const int Limit = 6;

		public OptionalFmViewModel ()
		{
			NewNarrators = new GroupingWithTotalCount<string, UserWithTypeItem> ("narrator");
			DialectsCollection = new ObservableCollection<MediaCountByDialect> ();
			GartaBexMachineDirs = new ObservableRangeCollection<GartaBexMachineDir>();
            StoryCategory = new ObservableRangeCollection<StoryCategoryTree>();
		}

		public async Task ReloadInformations(int narratorOffset = 0)
		{
			// A task that is still running, or one that finished without failure, is awaited again
			// instead of starting a new load. Only a missing task or a completed failed one starts
			// InitOptionalFm. Example: after a failed load the task is complete and IsLoadFail is
			// true, so the next call retries.
			LoadingTask = (LoadingTask == null) || (LoadingTask.IsCompleted && IsLoadFail) ? InitOptionalFm (0) : LoadingTask;
			await LoadingTask;
		}
		public Task InitOptionalFm(int narratorOffset = 0)
		{
			return Task.Run (async () => {
				IsBusy = true; 
				IsLoadFail = false;

				Task taskMedia = LoadMoreNarrators ();
				Task taskCountByDialects = LoadMediaCountByDialects ();
				Task taskLoadCategories = LoadCategories();

				// Expect exception that require retry.
				try {
					// LoadCategories catches its own RpcException and sets IsLoadFail itself,
					// while narrator and dialect RpcExceptions surface here.
					await Task.WhenAll (taskMedia, taskCountByDialects, taskLoadCategories);
				} catch (RpcException) {
					SendRpcErrorSig (this, "获取点播内容出错");
					IsLoadFail = true;
				}

				IsBusy = false;
			});
		}

		public async Task LoadMoreNarrators()
		{
			// Stops once the server total is known and every narrator has been loaded. A
			// TotalCount of 0 still lets the request through, so a list whose total has not been
			// set yet is still fetched.
			if (NewNarrators.TotalCount > 0 && NewNarrators.TotalCount == NewNarrators.Count) {
				return ;
			}

			// The number of narrators already loaded is used as the next offset.
			int offset = NewNarrators.Count;
			UsersWithType res = await App.RpcClient.UserWithMediaContribType ("narrator", Limit, offset);
			// TotalCount is set immediately, while the rows are added later on the main thread.
			NewNarrators.TotalCount = res.TotalCount;
			Device.BeginInvokeOnMainThread (() => NewNarrators.AddRange (res.Users));
		}

        public async Task LoadDirs()
        {
            try
            {
                var res = await App.RpcClient.GetGartaBexMachineDirs();
                Device.BeginInvokeOnMainThread(() => GartaBexMachineDirs.AddRange(res));
            }
            catch (RpcException)
            {
                SendRpcErrorSig(this, "获取卡哚故事机目录失败");
                IsLoadFail = true;
            }
        }


        public async Task LoadCategories()
		{
            try
            {
                var res = await App.RpcClient.GetCategories();
                // A reload after a failed one replaces the categories it had already shown.
                Device.BeginInvokeOnMainThread(() =>
                {
                    StoryCategory.Clear();
                    StoryCategory.AddRange(res);
                });
            }
            catch (RpcException)
            {
                SendRpcErrorSig(this, "获取故事分类失败");
                IsLoadFail = true;
            }
		}


		public async Task LoadMoreFrom (object itm)
		{
			// Only narrators page in, and only when the item reached is the last loaded narrator;
			// the other collections have no paging here.
			if (_more == NewNarrators &&
			    itm == NewNarrators.Last ()) {
				await LoadMoreNarrators ();
			}
		}

		public async Task LoadMediaCountByDialects()
		{
			ObservableCollection<MediaCountByDialect> res = await App.RpcClient.MediaCountByDialect ();

			// The whole collection is replaced rather than filled, so bindings receive the new
			// instance through the property change.
			Device.BeginInvokeOnMainThread (() => DialectsCollection = res);
		}
	}
}
