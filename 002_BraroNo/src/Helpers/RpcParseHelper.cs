/*
 * Static helpers that turn loosely typed RPC reply values, such as object arrays and dictionaries,
 * into dictionaries, column-index maps, ImgInfo objects and nullable ints, and map a
 * ContentInitiative to its wire string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraroNo.Models;

namespace BraroNo.Helpers
{
	public class RpcParseHelper
	{
		public static Dictionary<object, object> ObjectToDict(object obj)
		{
			Dictionary<object, object> dict = new Dictionary<object, object>();
            // An existing Dictionary<object, object> is returned as the same instance. Otherwise
            // obj must be an object[] of two-item arrays: [["a",1],["b",2]] gives {"a":1,"b":2}.
            // Keys become strings, a repeated key keeps its last value, and obj must not be null.
            if (obj.GetType() == dict.GetType())
            {
                dict = (Dictionary<object, object>)obj;
            }
            else
            {
                foreach (object[] pair in (object[])obj)
                {
                    if (pair.Length != 2)
                    {
                        // At the first pair that does not have exactly two items, the entries
                        // gathered so far are returned.
                        return dict;
                    }
                    
                    dict[Convert.ToString(pair[0])] = pair[1];
                }
            }
			return dict;
		}

		public static bool DictContainKeys(Dictionary<object, object> dict, string[] keys, string prefix="")
		{
			// Each key is looked up with prefix prepended; an empty keys array returns true.
			return keys.All (key => dict.ContainsKey(prefix+key));
		}

		public static Dictionary<object, int> ParseTableHead(object head)
		{
			Dictionary<object, int> dict = new Dictionary<object, int>();
			var _head = head as object[];
			if (_head == null) { 
				return dict;
			}

			for (int i = 0; i < _head.Length; i++) {
				// Maps each column name to its position, so ["id","name"] gives id→0 and name→1; a
				// repeated name makes Add throw ArgumentException.
				dict.Add (_head [i], i);
			}

			return dict;
		}

		public static ImgInfo ObjectToImgInfo(object obj)
		{
			var _obj = (object[])obj;
			var info = new ImgInfo ();
            // A null value, or an array of any length other than 2, yields an empty ImgInfo;
            // otherwise item 0 must be a byte array.
            if (_obj == null || _obj.Length != 2)
            {
                return info;
            }

            info.Ident = (byte[])_obj[0];
            info.Url = Convert.ToString (_obj[1]);
            return info;
		}

		public static int? ConvertObjToNullableInt(object obj)
		{
			if (obj != null) {
				// A non-null value that Convert.ToInt32 cannot handle throws instead of returning
				// null.
				return Convert.ToInt32 (obj);
			} else {
				return null;
			}
		}

        public static string CovertInitiative(ContentInitiative ci)
        {
            switch (ci)
            {
                case ContentInitiative.PUSH:
                    return "push";
                case ContentInitiative.SUGGEST:
                    return "suggest";
                case ContentInitiative.BROWSE:
                    return "browse";
                case ContentInitiative.ASK_FOR:
                    return "ask_for";
                // NONE maps to null, while a value not listed here maps to an empty string.
                case ContentInitiative.NONE:
                    return null;
                default:
                    return "";
            }
        }
	}
}
