/*
 * Plain container pairing a playlist id and title with its queue entries.
 */
using System.Collections.Generic;

namespace BraroNo.Models
{
    public class PlayList
    {
        public int PlayListId { get; set; }
        public string Title { get; set; }
        public List<PlayQueueInfo> ItemList { get; set; }
    }
}
