/*
 * Backs a page that loads the user's kado list and membership details through _fd.RpcClient. It
 * also submits the code in CouponOrGartaBexId, either to register a kado or to pre-check and apply
 * a coupon. The two load methods set IsBusy and IsLoadFail around the call and report an
 * RpcException through SendRpcErrorSig. AddGartaBex signals failure by returning false and the
 * coupon methods by returning null. Collection is refilled on the main thread, with a placeholder
 * string when the list is empty.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BraroNo.Helpers;
using BraroNo.Models;
using Xamarin.Forms;
using StoryPlayer.Core;
using System.Collections.Generic;
using BraroNo.Component;

namespace BraroNo.ViewModels
{
    public class MyGartaBexViewModel : BaseViewModel
    {
        bool _isLoadFail;
        public bool IsLoadFail
        {
            get { return _isLoadFail; }
            set
            {
                if (_isLoadFail == value)
                    return;
                _isLoadFail = value;
                OnPropertyChanged();
            }
        }

        string _couponOrGartaBexId;
        public string CouponOrGartaBexId
        {
            get { return _couponOrGartaBexId; }
            set
            {
                if (string.Equals(_couponOrGartaBexId, value, StringComparison.Ordinal))
                    return;
                _couponOrGartaBexId = value;
                OnPropertyChanged();
            }
        }

        MyMembership _membership;
        public MyMembership Membership
        {
            get { return _membership; }
            set
            {
                if (Equals(_membership, value))
                    return;
                _membership = value;
                OnPropertyChanged();
            }
        }

        DateTime _expiredTime;
        public DateTime ExpiredTime
        {
            get { return _expiredTime; }
            set
            {
                if (Equals(_expiredTime, value))
                    return;
                _expiredTime = value;
                OnPropertyChanged();
            }
        }

        readonly Foundation _fd;

        bool _isRegularMember;
        public bool IsRegularMember
        {
            get { return _isRegularMember; }
            set
            {
                if (_isRegularMember == value)
                    return;
                _isRegularMember = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This is read from the session on each access and raises no change notification of its
        /// own.
        /// </summary>
        public bool IsTempUserOrNoAccount => _fd.Session.User.Account == null || _fd.Session.User.Account.TempUser;

        ObservableRangeCollection<Object> _collection;
        /// <summary>
        /// Typed as Object so it can hold either kado entries or the "No machine" placeholder
        /// string.
        /// </summary>
        public ObservableRangeCollection<Object> Collection
        {
            get { return _collection; }
            set
            {
                if (Equals(_collection, value))
                    return;
                _collection = value;
                OnPropertyChanged();
            }
        }

        public MyGartaBexViewModel(Foundation fd)
        {
            _fd = fd;
            Collection = new ObservableRangeCollection<Object>();
        }

        public async Task LoadKaDuos()
        {
            IsBusy = true;
            IsLoadFail = false;
            try
            {
                var kadoList = await _fd.RpcClient.MyKadoList();

                // True when the list has no first entry, which includes an empty list.
                IsRegularMember = kadoList.FirstOrDefault() == null;

                //在主线程上初始化绑定
                Device.BeginInvokeOnMainThread(() =>
                {
                    Collection.Clear();

                    if (kadoList.Count == 0)
                    {
                        Collection.Add("No machine");
                        return;
                    }
                    Collection.AddRange(kadoList);
                });
            }
            catch (RpcException)
            {
                IsLoadFail = true;
                SendRpcErrorSig(this, "获取卡哚列表出错");
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task LoadMemberShip()
        {
            IsBusy = true;
            IsLoadFail = false;
            try
            {
                Membership = await _fd.RpcClient.MyMembership();
                // ExpiredTime comes from Item1 of the first Future entry. When Future is empty,
                // ExpiredTime keeps its previous value.
                if (Membership.Future.Any())
                {
                    ExpiredTime = Membership.Future.First().Item1;
                }
            }
            catch (RpcException)
            {
                IsLoadFail = true;
                SendRpcErrorSig(this, "获取用户等级信息出错");
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task<bool> AddGartaBex()
        {
            try
            {
                // Only AppLevelRpcException is caught, and its message is shown to the user. Other
                // RPC errors propagate to the caller.
                await _fd.RpcClient.RegisterKado(CouponOrGartaBexId);
                return true;
            }
            catch (AppLevelRpcException e)
            {
                SendRpcErrorSig(this, e.Message);
                return false;
            }
        }

        //检查优惠券
        public async Task<Tuple<bool, string>> PreCheckCoupon()
        {
            try
            {
                // Passes the server's tuple through, but returns null after an RpcException, so
                // callers must check for null before reading Item1.
                return await _fd.RpcClient.CouponPrecheck(CouponOrGartaBexId);
            }
            catch (RpcException)
            {
                SendRpcErrorSig(this, "添加优惠券出错");
                return null;
            }
        }

        //应用优惠券
        public async Task<Tuple<bool, string>> ApplyCheckCoupon()
        {
            try
            {
                // Uses the same null-on-error contract as PreCheckCoupon, with the same error
                // text.
                return await _fd.RpcClient.CouponApply(CouponOrGartaBexId);
            }
            catch (RpcException)
            {
                SendRpcErrorSig(this, "添加优惠券出错");
                return null;
            }
        }
    }
}
