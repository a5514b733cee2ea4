/*
 * Holds signer data parsed from an RPC map. ParseFromObjectMap returns the shared Default when the
 * input is null or lacks any of its three keys.
 */
using BraroNo.Helpers;
using System;

namespace BraroNo.Models
{
	public class SignInfo
	{
		public int? UserId { get; set; }

		public string Sign { get; set; }

		public string DisplayName { get; set; }

		/// <summary>
		/// Shared by every fallback result, so changing its properties changes all of them.
		/// </summary>
		public static readonly SignInfo Default = new SignInfo
		{
			UserId = null,
			Sign = "佚名",
			DisplayName = null,
		};

		public static SignInfo ParseFromObjectMap(object obj)
		{
			if (obj == null)
				return Default;
			var dict = RpcParseHelper.ObjectToDict(obj);
			if (!RpcParseHelper.DictContainKeys(dict, new[] { "sign", "display_name", "user_id" }))
			{
				return Default;
			}
			return new SignInfo
			{
				UserId = RpcParseHelper.ConvertObjToNullableInt(dict["user_id"]),
				Sign = Convert.ToString(dict["sign"]),
				DisplayName = Convert.ToString(dict["display_name"]),
			};
		}
	}
}
