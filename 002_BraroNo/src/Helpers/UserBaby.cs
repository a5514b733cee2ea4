/*
 * Holds a user's baby profile as settable properties. baby_id is nullable, so a profile can exist
 * without an identifier.
 */
using System.Collections.Generic; using System.Linq;
using Newtonsoft.Json.Linq;

namespace BraroNo.Helpers
{
    public class UserBaby
    {
        public int? baby_id { get; set; }
        public string name { get; set; }
        public string birthday { get; set; }
        public string gender { get; set; }
        public string[] languages { get; set; }
        public string[] dialects { get; set; }
    }
}
