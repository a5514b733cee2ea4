/*
 * Parses an RPC array of directory summaries, where each element is a map with a title, an image
 * and three counts. It also extracts a directory's instance table as play-queue entries through
 * PlayQueueInfo's table parser.
 */
using System;
using System.Collections.Generic;
using StoryPlayer.Core;
using BraroNo.Helpers;

namespace BraroNo.Models
{
    public class GartaBexMachineDir
    {
        public string Title { get; set; }
        public ImgInfo CoverImage { get; set; }
        public int ProductsCount { get; set; }
        public int FilesCount { get; set; }
        public int InstancesCount { get; set; }

        public static List<GartaBexMachineDir> ParseFromObjectMap(object obj) 
        {
            var boldsObj = (object[])obj;
            var bolds = new List<GartaBexMachineDir>();
            // All five keys are required in every element; a single missing key throws
            // SerializeRpcException, and no partial list is returned.
            string[] nList = { "title", "img", "count_products", "count_files", "count_inst" };
            foreach (var o in boldsObj)
            {
                var dict = RpcParseHelper.ObjectToDict(o);
                if(!RpcParseHelper.DictContainKeys(dict, nList))
                    throw new SerializeRpcException("Not Except Result");
                var bold = new GartaBexMachineDir()
                {
                    Title = Convert.ToString(dict["title"]),
                    CoverImage = RpcParseHelper.ObjectToImgInfo(dict["img"]),
                    ProductsCount = Convert.ToInt32(dict["count_products"]),
                    FilesCount = Convert.ToInt32(dict["count_files"]),
                    InstancesCount = Convert.ToInt32(dict["count_inst"]),
                };
                bolds.Add(bold);
            }
            return bolds;
        }

        public static List<PlayQueueInfo> ParseDirInstances(object obj) 
        {
            var dict = RpcParseHelper.ObjectToDict(obj);
            // The map can hold other keys, but "instances" is required, and its value has to be in
            // the table head-and-body form that PlayQueueInfo parses.
            if (!dict.ContainsKey("instances"))
                throw new SerializeRpcException("Not Except Result");
            return PlayQueueInfo.ParseFromTableHeadAndBody(dict["instances"]);
        }
    }
}
