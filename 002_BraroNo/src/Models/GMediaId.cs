/*
 * Identifies a media item by a MediaType and an integer id. It builds these ids from three RPC
 * result shapes: a table of column names and rows, a single key map, and a search result that
 * pairs a table with an integer. ToRpcClass turns an id back into a plain object that carries the
 * type's member name.
 */
using System;
using System.Collections.Generic;
using StoryPlayer.Core;
using BraroNo.Helpers;

namespace BraroNo.Models
{
    public class GMediaId
    {
        public MediaType Type;
        public int Id;

        public static List<GMediaId> ParseFromTableHeadAndBody(object source)
        {
            var list = new List<GMediaId>();
            var tableHeadAndBody = (object[])source;
            if(tableHeadAndBody.Length != 2)
                throw new RpcException("Not Except Result");
            var th = new List<string>();
            foreach (var f in (object[])tableHeadAndBody[0])
                th.Add(Convert.ToString(f));
            // Columns are found by name, so their order can vary; a missing column gives -1, and
            // indexing a row with -1 throws IndexOutOfRangeException.
            var iType = th.IndexOf("type");
            var iId = th.IndexOf("id");

            foreach (object[] item in (object[])tableHeadAndBody[1])
            {
                var gMediaId = new GMediaId()
                {
                    Type = (MediaType)Convert.ToInt32(item[iType]),
                    Id = Convert.ToInt32(item[iId])
                };
                list.Add(gMediaId);
            }
            return list;
        }

        /// <summary>
        /// The members take the default values 0 to 3 in order, and the parsers rely on this when
        /// they cast from integers.
        /// </summary>
        public enum MediaType 
        {   
            MediaFileInstance,
            MediaFile,
            MediaProduct,
            MediaSeries,
        }

        public static GMediaId ParseFromObjectMap(object source)
        {
            var dict = RpcParseHelper.ObjectToDict(source);
            string[] keys = { "type", "id" };
            if (!RpcParseHelper.DictContainKeys(dict, keys))
                    throw new RpcException("Not Except Result");
            return new GMediaId()
            {
                Type = (MediaType)Convert.ToInt32(dict["type"]),
                Id = Convert.ToInt32(dict["id"])
             };
        }

        public static Tuple<List<GMediaId>, int> ParseSimpleSearchResult(object result) 
        {
            var results = (object[])result;
            if (results.Length != 2)
                throw new RpcException("Not Except Result");
            // Element 0 is parsed as a table, and element 1 becomes the tuple's second item.
            return new Tuple<List<GMediaId>, int>(GMediaId.ParseFromTableHeadAndBody(results[0]), Convert.ToInt32(results[1]));
        }

        public RpcGMediaId ToRpcClass()
        {
            // Enum ToString gives the member name, such as "MediaSeries"; a value outside the four
            // members comes out as its number in text.
            var typeStr = Type.ToString();
            return new RpcGMediaId()
            {
                type = typeStr,
                id = Id
            };
        }

        #region for [Serilizable]

        public class RpcGMediaId 
        {
            public string type;
            public int id;
        } 

        #endregion
    }
}
