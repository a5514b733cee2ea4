/*
 * Code-behind for a XAML page whose listView holds mixed items. The selection handler branches on
 * each item's runtime type: a UserWithTypeItem opens a NarratorInfoView, and a StoryCategoryTree
 * or GartaBexMachineDir opens a MediaInstResultsView. In those last two cases the category or
 * directory view model runs InitMedia after the page is pushed. When a row comes into view, the
 * list's OptionalFmViewModel, if that is its BindingContext, is asked to load more.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using BraroNo.Component;
using BraroNo.Utils;
using BraroNo.ViewModels;
using BraroNo.Models;
using System;

namespace BraroNo.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OptionalFmMoreView : BaseView
	{
		public OptionalFmMoreView (Foundation fd)
		{
			// Must run first, because listView is created by the XAML loaded here.
			InitializeComponent ();
            var offset = (double)Application.Current.Resources["PaddingScaleX"];
            var lv = listView;
            // Horizontal padding of 58 × PaddingScaleX on each side. For example, 0.5 gives 29.
            listView.Padding = new Thickness(58 * offset,0);
			listView.ItemSelected += async (sender, args) => {
                var itm = args.SelectedItem as object;
                var author = itm as UserWithTypeItem;
                // Each branch clears the selection only after the push completes. That raises this
                // handler again with null, which passes every type test and reaches the final
                // clear.
                if(author != null){
                      var narratorPage = new NarratorInfoView(fd);
                      var app = (App)Xamarin.Forms.Application.Current;
                      // The page receives fd, while its view model uses the Foundation of the
                      // running App.
                      narratorPage.BindingContext = new NarratorInfoViewModel(author.UserId, app.Foundation); 
                      await SafePushAsync(narratorPage);
                      ((ListView)sender).SelectedItem = null;
                      return;
                }


                var cate = itm as StoryCategoryTree;
                if(cate != null){

                      var page = new MediaInstResultsView(fd);
                      var app = (App)Xamarin.Forms.Application.Current;
                      var vm = new StoryCategoryViewModel(app.Foundation, cate.Title);
                      page.BindingContext = vm;
                      await SafePushAsync(page);

                      // Media loading starts after the page is on the stack, so the page is
                      // already shown while the view model fills it.
                      await vm.InitMedia();
                      ((ListView)sender).SelectedItem = null;
                      return;
                 }

                var dir = itm as GartaBexMachineDir;
                if(dir != null){

                      var page = new MediaInstResultsView(fd);
                      var app = (App)Xamarin.Forms.Application.Current;
                      var vm = new DirStoryViewModel(app.Foundation, dir.Title);
                      page.BindingContext = vm;
                      await SafePushAsync(page);

                      await vm.InitMedia();
                      ((ListView)sender).SelectedItem = null;
                      return;
                 }

                 // Reached for null and for any other item type, including the null raised by
                 // clearing the selection in the branches above.
                 lv.SelectedItem = null;
                 return;
            };

            // Runs as each row appears and passes that item to LoadMoreFrom. Nothing happens
            // unless the list's BindingContext is an OptionalFmViewModel.
            lv.ItemAppearing += async (sender, args) => {
                var item = args.Item;
                var vm = lv.BindingContext as OptionalFmViewModel;
                if(vm != null)
                {
                    await vm.LoadMoreFrom(item);
                }
            };
            var stack = new StackLayout();
            stack.VerticalOptions = LayoutOptions.FillAndExpand;
            stack.Children.Add(lv);

            Content = lv;
		}
	}
}
