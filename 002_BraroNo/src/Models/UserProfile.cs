using System;
using BraroNo.Component;

namespace BraroNo.Models
{
    /// <summary>
    /// The account's profile; Birthday is CustomDatePicker.MagicNotSetDate while unset.
    /// </summary>
    public class UserProfile
    {
        public string RealName { get; set; }
        public DateTime Birthday { get; set; }

        public RpcUserProfile ToRpcClass()
        {
            // Sent as a date-only string, or nil when unset, as for a baby's birthday.
            return new RpcUserProfile
            {
                real_name = RealName,
                birthday = Birthday != CustomDatePicker.MagicNotSetDate ? Birthday.Date.ToString("yyyy-MM-dd") : null
            };
        }

        public class RpcUserProfile
        {
            public string real_name;
            public string birthday;
        }
    }
}
