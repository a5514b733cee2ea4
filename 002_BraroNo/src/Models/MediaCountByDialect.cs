/*
 * Pairs a dialect code with a title and a count, and maps the code to an embedded channel icon.
 */
using Xamarin.Forms;

namespace BraroNo.Models
{
    public class MediaCountByDialect
    {
        public string Code { set; get; }
        public string Title { set; get; }
        public int Count { set; get; }

        public ImageSource Image 
        {
            get 
            {
                // The string switch matches exactly and is case-sensitive; a null or unknown code
                // falls to the default image, and each get builds a new ImageSource.
                switch (Code)
	            {
                    case "zh_cn":
                        return ImageSource.FromResource("BraroNo.Images.Channels.channel_cn.png", (System.Reflection.Assembly)null);
                    case "zh_gz":
                        return ImageSource.FromResource("BraroNo.Images.Channels.channel_gz.png", (System.Reflection.Assembly)null);
                    case "en":
                        return ImageSource.FromResource("BraroNo.Images.Channels.channel_en.png", (System.Reflection.Assembly)null);
                    default:
                        return  ImageSource.FromResource("BraroNo.Images.Player.DefaultImage.png", (System.Reflection.Assembly)null);
		        }
            }
        }
    }
}
