/*
 * Data shapes for public user information. UserPubInfo and ContribCounter have auto-increment
 * SQLite keys, and ContribCounter points back to its owner through UserPubInfoId. UsersWithType
 * groups users by contribution type with a total count.
 */
using System;
using System.Collections.Generic;
using SQLite.Net.Attributes;
using System.Collections.ObjectModel;

namespace BraroNo.Models
{
    public class ContribCounter
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        //在服务端定义
        public string Type { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Holds the Id of the UserPubInfo row that owns this counter.
        /// </summary>
        public int UserPubInfoId { get; set; }
    }

    public class UserWithTypeItem
    {
        public int UserId { get; set; }
        public string DisplayName { get; set; }
        public ImgInfo Icon { get; set; }
        public int Count { get; set; }
    }
 
    public class UsersWithType
    {
        public string ContribType { get; set; }
        public ObservableCollection<UserWithTypeItem> Users { get; set; }
        /// <summary>
        /// TotalCount is stored separately, so it can differ from Users.Count.
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// Starts with an empty collection so callers can add items without a null check.
        /// </summary>
        public UsersWithType()
        {
            Users = new ObservableCollection<UserWithTypeItem>();
        }
    }
    
    public class UserPubInfo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        
        public string Name { get; set; }
        public string Intro { get; set; }
        public string WechatName { get; set; }
        public string WechatAccount { get; set; }
        public string WechatId { get; set; }
        
        public List<ContribCounter> ContribCounters { get; set; }
        //use FK to ignore
        public int IconId { get; set; }
        public ImgInfo Icon { get; set; }
    }

 

}
