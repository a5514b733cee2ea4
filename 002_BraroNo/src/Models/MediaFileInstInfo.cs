/*
 * Builds a flat media file instance from an RPC key map, converting each field and parsing the
 * narrator through SignInfo.
 */
using BraroNo.Helpers;
using System;
using System.Linq;
using StoryPlayer.Core;

namespace BraroNo.Models
{
    public class MediaFileInstInfo
    {
        public int Id { get; set; }
        public Byte[] FileIdent{ get; set; }
        public string Language { get; set; }
        public string Version { get; set; }
        public int ByteLen { get; set; }
        public int TimeLen { get; set; }
        public int? FileId { get; set; }
        public string Url { get; set; }
        public SignInfo Narrator { get; set; }
        public bool Bookmarked { get; set; }
        public bool Blacklisted { get; set; }
        public bool Encrypted { get; set; }

        public static MediaFileInstInfo ParseFromObjectMap(object instInfoObject) 
        {
            var instInfo = new MediaFileInstInfo();
            var objDict = RpcParseHelper.ObjectToDict(instInfoObject);
            string[] objDictKeys = { "inst_id", "file_ident", "language", "version", "byte_len", "time_len", "url", "narrator","bookmarked","blacklisted","encrypted" };
            // If the key check fails, the instance is returned with default values, Id 0 and null
            // strings, instead of throwing.
            if(!RpcParseHelper.DictContainKeys(objDict, objDictKeys, ""))
                return instInfo;
            instInfo.Id = Convert.ToInt32(objDict["inst_id"]);
            // A direct cast: null stays null, and a value of any other type throws
            // InvalidCastException.
            instInfo.FileIdent = (Byte[])objDict["file_ident"];
            // Language arrives as an array of parts joined with hyphens, so ["zh", "cn"] gives
            // "zh-cn", and null gives an empty string.
            instInfo.Language = objDict["language"] == null ? String.Empty : String.Join("-", (object[])objDict["language"]);
            instInfo.Version = Convert.ToString(objDict["version"]);
            instInfo.ByteLen = Convert.ToInt32(objDict["byte_len"]);
            instInfo.TimeLen = Convert.ToInt32(objDict["time_len"]);
            instInfo.Url = Convert.ToString(objDict["url"]);
            instInfo.Narrator = SignInfo.ParseFromObjectMap(objDict["narrator"]);
            instInfo.Bookmarked = Convert.ToBoolean(objDict["bookmarked"]);
            instInfo.Blacklisted = Convert.ToBoolean(objDict["blacklisted"]);
            instInfo.Encrypted = Convert.ToBoolean(objDict["encrypted"]);
            // file_id is optional: an absent key gives null, while a present key with a null value
            // gives 0, because Convert.ToInt32(null) returns 0.
            if (objDict.ContainsKey("file_id"))
                instInfo.FileId = Convert.ToInt32(objDict["file_id"]);
            else
                instInfo.FileId = null;
            return instInfo;
        }
    }
}
