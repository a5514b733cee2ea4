/*
 * Keeps the account, profile and babies in memory, syncs them with the server through
 * _fd.RpcClient and caches them in the local DBConn. RecoverOrRegister either recovers the last
 * saved account or registers a temporary one. That path and Login both end by refreshing
 * SystemSettings and choosing a current baby. Setting CurrentBaby writes the baby id back to the
 * saved account, and UserUpdate messages announce account changes. Logout clears local state and
 * then registers a new temporary user.
 */
using BraroNo.Component;
using BraroNo.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroNo.Models
{
    public class User : INotifyPropertyChanged
    {
        #region property
        AccountInfo _Account;
        /// <summary>
        /// Changing the account also raises CurrentBaby, because the baby lookup reads
        /// Account.CurrentBabyId.
        /// </summary>
        public AccountInfo Account { get { return _Account; } private set { if (Equals(_Account, value)) return; _Account = value; OnPropertyChanged("CurrentBaby"); OnPropertyChanged(); } }

        public UserProfile Profile { get; private set; }

        ObservableRangeCollection<BabyInfo> _Babies;
        public ObservableRangeCollection<BabyInfo> Babies
        {
            get
            {
                return _Babies;
            }
            set
            {
                if (Equals(_Babies, value)) return;
                _Babies = value;
                OnPropertyChanged("CurrentBaby");
                OnPropertyChanged();
            }
        }

        BabyInfo _currentBaby;
        /// <summary>
        /// The getter fills the cached baby lazily by matching Account.CurrentBabyId in Babies; a
        /// null result is looked up again on the next read. The setter stores the baby's id on the
        /// account and saves the account row.
        /// </summary>
        public BabyInfo CurrentBaby { get { _currentBaby = _currentBaby ?? Babies.FirstOrDefault(b => b.BabyId == Account.CurrentBabyId); return _currentBaby; } set { if (Equals(_currentBaby, value)) return; _currentBaby = value; OnPropertyChanged(); if (Account != null) { Account.CurrentBabyId = value.BabyId; Account.Save(DB); } } }

        public List<ChannelInfo> Channels { get; set; }
        public bool IsLastOptionFmPlaying { get; set; }
        #endregion

        /// <summary>
        /// The database, the settings row saved on each login or logout, and the object whose
        /// RpcClient makes every server call.
        /// </summary>
        DBConn DB;
        SystemSettings _settings;
        readonly Foundation _fd;

        #region constructure and general method
        public User(DBConn db, SystemSettings settings, Foundation fd)
        {
            _fd = fd;
            DB = db;
            Profile = new UserProfile();
            Babies = new ObservableRangeCollection<BabyInfo>();
            Channels = new List<ChannelInfo>();
            _settings = settings;
        }

        [NonSerialized]
        PropertyChangedEventHandler propertyChanged;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = this.propertyChanged;
                PropertyChangedEventHandler previous;
                do
                {
                    previous = handler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.propertyChanged, newHandler, previous);
                } while (handler != previous);
            }
            remove
            {
                PropertyChangedEventHandler handler = this.propertyChanged;
                PropertyChangedEventHandler previous;
                do
                {
                    previous = handler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.propertyChanged, newHandler, previous);
                } while (handler != previous);
            }
        }

        public virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler changed = this.propertyChanged;
            if (changed != null)
                changed(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region login & logout (account + settings)

        /// <summary>
        /// The password is encrypted with the platform IRsaCrypto before the RPC. The returned
        /// account is stored and saved, then the shared post-login steps run. A failing RPC throws
        /// instead of returning false.
        /// </summary>
        public async Task<bool> Login(string uname, string pwd)
        {
            if (uname == null) throw new ArgumentNullException(nameof(uname));
            if (pwd == null) throw new ArgumentNullException(nameof(pwd));
            var encrypedByte = DependencyService.Get<IRsaCrypto>().GetRsaPwd(pwd);
            Account = await _fd.RpcClient.UserLogin(uname, encrypedByte);
            
            Account.Save(DB);
            await PartialLogin();
            return true;
        }

        public Task Logout()
        {
            if (Account != null)
                return Logout(Account);
            else
                return Task.FromResult<object>(null);
        }

        /// <summary>
        /// The account row is deleted and the settings are saved as logged out, with channel info
        /// cleared, before in-memory state is reset. A temporary user is registered at the end.
        /// </summary>
        public Task Logout(AccountInfo account)
        {
            account.Delete(DB);
            _settings.IsLogin = false;
            _settings.SerializedChannelInfo = null;
            _settings.Save(DB);
            Account = null;
            Profile = new UserProfile();
            Babies.Clear();
            return QuickRegisterUser();
        }

        /// <summary>
        /// Resumes a stored session by its Sid. If the server raises SessionNotAuth, the stored
        /// account is logged out, which also registers a temporary user. Otherwise the Uid is
        /// copied from the stored account onto the returned one.
        /// </summary>
        public async Task RecoverLogin(AccountInfo account)
        {
            bool isSessionNotAuth = false;
            try
            {
                Account = await _fd.RpcClient.RecoverLogin(account.Sid);
            }
            catch (Helpers.SessionNotAuth)
            {
                isSessionNotAuth = true;
            }
            if (isSessionNotAuth)
            {
                await Logout(account);
                return;
            }
            Account.Uid = account.Uid;
            await PartialLogin();
        }

        /// <summary>
        /// Saves the login settings, then fetches the profile and the babies in parallel. If there
        /// are no babies, a placeholder is added. If no current id is saved, the first baby is
        /// chosen and the server is told. Otherwise the saved id is looked up, and First throws if
        /// that id is not among the fetched babies.
        /// </summary>
        private async Task PartialLogin()
        {
            RefreshSettings();
            await Task.WhenAll(GetUserProfile(), GetAllBabies());
            if (Babies.Count == 0)
                await AddTempBabyAndSetCurrent();
            else if (Account.CurrentBabyId == null && Babies.Count > 0)
            {
                await SetCurrentBaby(Babies[0]);
            }else if (Account.CurrentBabyId != null)
            {
                CurrentBaby = Babies.First(b => b.BabyId == Account.CurrentBabyId);
            }
            MessagingCenter.Send(this, "UserUpdate");
        }


        /// <summary>
        /// Creates a temporary account from a server-issued session id, saves it and the settings,
        /// announces UserUpdate, then adds a placeholder baby as current.
        /// </summary>
        public async Task QuickRegisterUser()
        {
            var tmpSid = await _fd.RpcClient.QuickRegisterUser();
            Account = new AccountInfo { TempUser = true, Sid = tmpSid };
            Account.Save(DB);
            RefreshSettings();
            MessagingCenter.Send(this, "UserUpdate");
            await AddTempBabyAndSetCurrent();
        }

        /// <summary>
        /// Looks up the stored account whose Uid equals LastUserId. Convert.ToUInt32 throws
        /// OverflowException if LastUserId is negative. With no match, a temporary user is
        /// registered. If an account is already in memory, that account is recovered instead of the
        /// stored one.
        /// </summary>
        public Task RecoverOrRegister()
        {
            var acnt = AccountInfo.Load(DB).FirstOrDefault(arg => arg.Uid == Convert.ToUInt32(_settings.LastUserId));
            if (acnt == null)
            {
                return QuickRegisterUser();
            }
            else
            {
                if (Account != null)
                {
                    return RecoverLogin(Account);
                }
                return RecoverLogin(acnt);
            }
        }

        private Task AddTempBabyAndSetCurrent()
        {
            // The placeholder has an empty name, today's date, female gender and no languages. The
            // empty name keeps it out of the three-baby limit.
            return AddBabyAndSetCurrent("", DateTime.Now.Date, GenderType.female, new string[0]);
        }

        #endregion

        #region account info
        public async Task ChangePasswd(string oldPwd, string newPwd)
        {
            if (oldPwd == null) throw new ArgumentNullException(nameof(oldPwd));
            if (newPwd == null) throw new ArgumentNullException(nameof(newPwd));
            var crypto = DependencyService.Get<IRsaCrypto>();
            byte[] encrypedOldPwd = crypto.GetRsaPwd(oldPwd);
            byte[] encrypedNewPwd = crypto.GetRsaPwd(newPwd);
            await _fd.RpcClient.ChangePwd(encrypedOldPwd, encrypedNewPwd);
        }

        public async Task<bool> CompleteNamePwd(string uname, string pwd)
        {
            if (uname == null) throw new ArgumentNullException(nameof(uname));
            if (pwd == null) throw new ArgumentNullException(nameof(pwd));
            // Only a temporary account can get a name and password; for any other account this
            // returns false without a server call.
            if (!Account.TempUser) return false;

            var encrypedPwd = DependencyService.Get<IRsaCrypto>().GetRsaPwd(pwd);
            await _fd.RpcClient.CompleteNamePwd(uname, encrypedPwd);

            Account.UserName = uname;
            Account.TempUser = false;
            Account.Save(DB);
            return true;
        }

        public async Task<bool> IsUserNameAvailable(string name)
        {
            if (name == null) return false;
            return await _fd.RpcClient.IsUserNameAvailable(name);
        }
        #endregion

        #region user profile
        public async Task<bool> GetUserProfile()
        {
            // Copies only RealName and Birthday into the existing Profile object, so code holding
            // that reference sees the update.
            var profile = await _fd.RpcClient.GetUserProfile();
            Profile.RealName = profile.RealName;
            Profile.Birthday = profile.Birthday;
            return true;
        }

        public async Task<bool> EditUserProfile()
        {
            if (Account.TempUser) return false;
            await _fd.RpcClient.EditUserProfile(Profile);
            return true;
        }

        public class TooManyBabies : Exception { }

        #endregion

        #region user babies
        public async Task AddBabyAndSetCurrent(string name, DateTime birthday, GenderType gender, string[] languages)
        {
            // Only named babies count toward the limit. Three named babies plus a placeholder give
            // a count of 3, so TooManyBabies is thrown.
            if (Babies.Count(b => b.Name != "") >= 3) throw new TooManyBabies();
            var baby = new BabyInfo { Name = name, Birthday = birthday, Gender = gender, Languages = RpcHelper.ConvertLanguagesArrayToStr(languages) };
            // The server assigns the id, so the baby is created remotely before it becomes
            // current, joins Babies and is saved locally.
            baby.BabyId = await _fd.RpcClient.CreateUserBaby(baby);
            CurrentBaby = baby;
            Babies?.Add(baby);
            baby.Save(DB);
        }

        public async Task<bool> DeleteCurrentBaby()
        {
            var baby = CurrentBaby;
            if (baby == null) return false;
            return await DeleteBaby(baby);
        }

        public async Task<bool> DeleteBaby(BabyInfo baby)
        {
            // The server returns the id of the baby to make current, or null. With an id, that
            // baby is selected and the account is saved. With null, an empty list gets a
            // placeholder and a non-empty list makes its first baby current.
            int? newId = await _fd.RpcClient.DropUserBaby(baby.BabyId);
            var oldBaby = Babies.First(arg => arg.BabyId == baby.BabyId);
            Babies.Remove(oldBaby);
            oldBaby.Delete(DB);
            if (newId != null)
            {
                CurrentBaby = Babies.First(b => b.BabyId == newId.Value);
                Account.Save(DB);
            }
            else
            {
                if (Babies.Count == 0)
                {
                    await AddTempBabyAndSetCurrent();
                }
                else if (Babies.Count > 0)
                {
                    return await SetCurrentBaby(Babies[0]);
                }
            }
            return true;
        }

        public async Task<bool> EditCurrentBaby(string name, DateTime birthday, GenderType gender, string[] languages)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            var currBaby = CurrentBaby;
            if (currBaby == null) return false;
            // A separate object carries the edit to the server, and the cached baby changes only
            // after the call succeeds. Languages are sent when given but are not copied onto the
            // cached baby.
            BabyInfo baby = new BabyInfo
            {
                BabyId = currBaby.BabyId,
                Name = name,
                Birthday = birthday,
                Gender = gender,
            };
            if (languages != null)
            {
                baby.Languages = RpcHelper.ConvertLanguagesArrayToStr(languages);
            }
            await _fd.RpcClient.EditUserBaby(baby);
            currBaby.Name = name;
            currBaby.Birthday = birthday;
            currBaby.Gender = gender;
            currBaby.Save(DB);
            return true;
        }

        public async Task GetAllBabies()
        {
            // Replaces the whole list with the server's babies and saves each one locally.
            BabyInfo[] babies = await _fd.RpcClient.GetUserBabies();
            Babies.Clear();
            Babies.AddRange(babies);
            foreach (var item in Babies)
            {
                item.Save(DB);
            }
        }

        public async Task<bool> SetCurrentBaby(BabyInfo baby)
        {
            // The server receives the baby's Name, not its BabyId. The local current baby changes
            // only after that call returns.
            await _fd.RpcClient.SetCurrentBaby(baby.Name);
            CurrentBaby = baby;
            return true;
        }

        #endregion

        /// <summary>
        /// Marks the settings as logged in with the current time and the account Uid, then saves.
        /// Account must be set first.
        /// </summary>
        private void RefreshSettings()
        {
            _settings.IsLogin = true;
            _settings.LastLogin = DateTime.Now;
            _settings.LastUserId = Account.Uid;
            _settings.Save(DB);
        }
    }
}
