/*
 * Represents the user's current membership level and scheduled future levels, parsed from a
 * two-element server result. It also supplies two Xamarin.Forms value converters that turn a level
 * into its display name or permission description for binding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BraroNo.Utils;
using StoryPlayer.Core;
using Xamarin.Forms;

namespace BraroNo.Models
{
    public class MyMembership
    {
        public enum MembershipType
        {
            regular = 0,
            junior,
            senior
        }

        /// <summary>
        /// Both dictionaries are expression-bodied, so each access builds a new dictionary, and
        /// every converter call allocates one.
        /// </summary>
        public static Dictionary<MembershipType, string> MembershipTypeZhCnDict => new Dictionary<MembershipType, string>
        {
            {MembershipType.regular, "普通用户"},
            {MembershipType.junior, "高级会员"},
            {MembershipType.senior, "白金会员"},
        };

        public static Dictionary<MembershipType, string> MembershipTypeZhCnDescDict => new Dictionary<MembershipType, string>
        {
            {MembershipType.regular, "可以收听【电台频道】里的所有故事和【故事分类】的免费故事"},
            {MembershipType.junior, "拥有普通用户的所有权限和收听【故事分类】里的所有收费故事"},
            {MembershipType.senior, ""},
        };

        public class MembershipConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null) return "未知等级";
                string mtype;
                // A value that is not a MembershipType, such as a boxed int, is treated as regular
                // rather than rejected; only null, or an enum value missing from the dictionary,
                // gives the unknown-level text.
                var mclass = value is MembershipType ? (MembershipType)value : default(MembershipType);
                if (MembershipTypeZhCnDict.TryGetValue(mclass, out mtype))
                {
                    return mtype;
                }
                return "未知等级";
            }

            /// <summary>
            /// The converters are one-way; ConvertBack throws if a two-way binding tries to use it.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        public class MembershipDescConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null) return "权限未知";
                string desc;
                var mclass = value is MembershipType ? (MembershipType)value : default(MembershipType);
                if (MembershipTypeZhCnDescDict.TryGetValue(mclass, out desc))
                {
                    return desc;
                }
                return "权限未知";
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }


        public MembershipType Now { get; set; }
        public List<Tuple<DateTime, MembershipType>> Future { get; set; }

        public static MyMembership FromRpc(object source)
        {
            var rst = new MyMembership();

            // source must be [current level, array of [timestamp, level] pairs]; a different outer
            // length throws RpcException.
            var arrResult = (object[]) source;
            if (arrResult.Length != 2)
            {
                throw new RpcException("Not Except Result");
            }

            // Enum.Parse here is case-sensitive and throws on an unknown name, so the current
            // level must match an enum member exactly, e.g. "junior".
            rst.Now = (MembershipType) Enum.Parse(typeof (MembershipType), Convert.ToString(arrResult[0]));
            rst.Future = new List<Tuple<DateTime, MembershipType>>();
            foreach (var mmState in (object[]) arrResult[1])
            {
                var mmStateArray = mmState as object[];
                // Malformed future entries, either not a pair or with an unparsable level, are
                // skipped silently instead of failing the whole result.
                if (mmStateArray != null && mmStateArray.Length == 2)
                {
                    // The first element is converted to double before the Unix timestamp helper
                    // turns it into a DateTime.
                    var timestamp = Convert.ToDouble(mmStateArray[0]);
                    var ts = DataTimeUtils.UnixTimeStampToDateTime(timestamp);

                    MembershipType mt;
                    if (Enum.TryParse(mmStateArray[1] as string, out mt))
                    {
                        rst.Future.Add(new Tuple<DateTime, MembershipType>(ts, mt));
                    }
                }
            }

            return rst;
        }
    }
}
