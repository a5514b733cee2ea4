namespace BraroNo.Models
{
    /// <summary>
    /// Base of the menu entries: an id and the title shown.
    /// </summary>
    public class BaseModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }
}
