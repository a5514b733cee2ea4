/*
 * Menu entry model that adds an icon name and an ItemTarget to BaseModel.
 */
using BraroNo.ViewModels;

namespace BraroNo.Models
{
    public class HomeMenuItem:BaseModel
    {
        public string IconName { set; get; }

        public BraroNo.ViewModels.ItemTarget ItemTarget { set; get; }

    }
}
