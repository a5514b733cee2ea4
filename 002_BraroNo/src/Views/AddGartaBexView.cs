/*
 * Presents a text entry for an activation code or device id. The entry is bound to a view model
 * shared with the caller, and the value is submitted through handlers attached to the page's
 * toolbar. An empty value only raises an alert. A device id goes through a single AddGartaBex
 * call, and any other text goes through PreCheckCoupon, a user confirmation and then
 * ApplyCheckCoupon. Each successful path pops this page off the navigation stack, while failures
 * show the message returned by the view model and leave the page open for another try. A captured
 * flag stops overlapping submissions.
 */
using System;

using Xamarin.Forms;
using BraroNo.Component;
using BraroNo.Models;
using BraroNo.ViewModels;


namespace BraroNo.Views
{
    public class AddGartaBexView : BaseView
    {
        /// <summary>
        /// The binding context is the shared view model passed in, so the entered text lands in
        /// vm.CouponOrGartaBexId and stays on that object after the page closes.
        /// </summary>
        public AddGartaBexView(MyGartaBexViewModel vm)
        {
            Title = "输入激活码";
            BackgroundColor = Color.White;

            BindingContext = vm;
            var couponEntry = new CustomEntry{Placeholder="输入激活码，可以播放更多故事",HeightRequest =55};
            // The submit handlers read vm.CouponOrGartaBexId, not couponEntry.Text. The default
            // two-way binding of Entry.Text keeps the two equal.
            couponEntry.SetBinding(Entry.TextProperty,"CouponOrGartaBexId");
            StackLayout sl = new StackLayout
            {
                Padding = new Thickness(0, 10, 0, 0),
                Spacing = 10,
                Orientation = StackOrientation.Vertical,
                Children = {
                    couponEntry,
                    new StackLayout
                    {
                        BackgroundColor = Color.FromHex("b4f8f9"),
                        Padding = new Thickness(80*(double)Application.Current.Resources["ContentScaleX"],0,80,0),
                        Children =
                        {
                            new Label
                            {
                                Style = (Style)Application.Current.Resources["SmallTextStyle"],
                                BackgroundColor = Color.FromHex("b4f8f9"),
                                VerticalOptions = LayoutOptions.CenterAndExpand,
                                Text = "\n\n如何获得激活码：\n\n1、购买故事机，说明书内附有激活码；\n2、关注星星故事屋微博及微信，参与互动有机会获得激活码。\n\n\n",
                            }
                        }
                    },
                }
            };
            // Both submit handlers capture this one local flag. While either is awaiting the view
            // model or a dialog, a second tap on either toolbar action returns at once instead of
            // starting a parallel submission.
            bool disabled = false;
            SetToolBarItem("提交", async () =>//提交
                {
                    if(disabled) return;

                    disabled =true;


                    // A null or empty value is rejected locally with an alert. No view model call
                    // is made, and the flag is cleared at the end.
                    if(string.IsNullOrEmpty(vm.CouponOrGartaBexId)){
                        await DisplayAlert("激活码无效", "请输入激活码", "确定");
                    }else{

                     
                        // A value recognised as a device id goes through AddGartaBex; anything
                        // else is treated as an activation code and handled in two steps.
                        if(GartaBexInfo.IsGartabexId(vm.CouponOrGartaBexId))
                        {
                            if (await vm.AddGartaBex())
                                await Navigation.PopAsync();//POP back to MyGartabexView
                        }
                        else
                        {
                            // The returned pair's Item1 tells whether the code can be used. Item2
                            // is the text shown to the user, either as the confirmation message or
                            // as the error below.
                            var gartaBexInfo = await vm.PreCheckCoupon();
                            if (gartaBexInfo.Item1)
                            {
                                
                                // The two-button DisplayAlert resolves to true only for the first
                                // button. Only then is the code applied with ApplyCheckCoupon.
                                if (await DisplayAlert("是使用这个激活码吗？", gartaBexInfo.Item2,"是","否"))
                                {
                                    var pair = await vm.ApplyCheckCoupon();
                                    if (pair.Item1)
                                    {
                                        await DisplayAlert("使用激活码成功", pair.Item2, "确定");

                                        await Navigation.PopAsync();//POP back to MyGartabexView
                                    }
                                    else
                                    {
                                        await DisplayAlert("使用激活码失败", pair.Item2, "确定");
                                    }
                                }else{
                                    // Declining clears the flag and returns early, leaving the
                                    // entered code in place so the user can edit or resubmit it.
                                    disabled = false;
                                    return;
                                }
                            }
                            else
                            {
                                await DisplayAlert("出错啦", gartaBexInfo.Item2, "确定");
                            }

                        }
                    }

                   
                    // Every other path, success or failure, reaches this line. After a failure
                    // this re-enables submission. After a successful pop the page is already gone.
                    disabled = false;
                });
            // This handler repeats the first one's logic step for step and shares its disabled
            // flag, so any change to the submit flow must be made in both.
            ToolbarItems.Add(new ToolbarItem("提交", null, async () =>//提交
            {
                if (disabled) return;

                disabled = true;


                if (string.IsNullOrEmpty(vm.CouponOrGartaBexId))
                {
                    await DisplayAlert("激活码无效", "请输入激活码", "确定");
                }
                else
                {

                  
                    if (GartaBexInfo.IsGartabexId(vm.CouponOrGartaBexId))
                    {
                        if (await vm.AddGartaBex())
                            await Navigation.PopAsync();//POP back to MyGartabexView
                    }
                    else
                    {
                        var gartaBexInfo = await vm.PreCheckCoupon();
                        if (gartaBexInfo.Item1)
                        {
                         
                            if (await DisplayAlert("是使用这个激活码吗？", gartaBexInfo.Item2, "是", "否"))
                            {
                                var pair = await vm.ApplyCheckCoupon();
                                if (pair.Item1)
                                {
                                    await DisplayAlert("使用激活码成功", pair.Item2, "确定");

                                    await Navigation.PopAsync();//POP back to MyGartabexView
                                }
                                else
                                {
                                    await DisplayAlert("使用激活码失败", pair.Item2, "确定");
                                }
                            }
                            else
                            {
                                disabled = false;
                                return;
                            }
                        }
                        else
                        {
                            await DisplayAlert("出错啦", gartaBexInfo.Item2, "确定");
                        }

                    }
                }

               
                disabled = false;
            }));





            // Content is assigned once in the constructor, so this layout persists for the page's
            // lifetime instead of being rebuilt on each appearance.
            Content = sl;
        }
    }
}
