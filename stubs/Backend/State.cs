// Stand-in for the app's backend: the servers' in-memory state, seeded from data/catalog.json, and the reply
// fragments built from it (play-queue tables, product/file/instance/book maps; shared/notes/code-rpc.md section 1).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Backend
{
    /// <summary>An application-level error: the reply becomes [code, nil] (the app's codes, LeanCloudRpc.cs).</summary>
    public class AppError : Exception
    {
        public readonly int Code;
        public AppError(int code) : base("app error " + code) { Code = code; }
    }

    public class Catalog
    {
        public string Dictionary;
        public List<AppVersion> Versions = new();
        public List<News> News = new();
        public List<Narrator> Narrators = new();
        public List<Dialect> Dialects = new();
        public List<Category> Categories = new();
        public List<Channel> Channels = new();
        public List<Series> Series = new();
        public List<Product> Products = new();
    }
    public class AppVersion { public string Platform, Channel, Version, Url; public List<string> Changes = new(); }
    public class News { public int Id, Priority; public string Title, Desc, Url; public bool DebugOnly; }
    public class Narrator { public int UserId; public string DisplayName, Sign, Intro, WechatName, WechatAccount, WechatId, Icon; }
    public class Dialect { public string Code, Name; }
    public class Category { public string Name, Icon; public List<Category> Children = new(); }
    public class Channel { public int ChannelId; public string Title, OwnerName, Cover, Abstract, Dir, Dialect; public bool StreamOnly = true, Online = true; }
    public class Series { public int Id; public string Title, Synopsis, Abstract, Cover; }
    public class Product
    {
        public int ProductId, ProducerId, SeriesId; public string Title, Synopsis, Abstract, ProducerComment, Cover, Created;
        public List<List<string>> Dirs = new(); public Book Book; public List<MediaFile> Files = new();
    }
    public class Book { public int BookId; public string Title, Isbn, Publisher, Author, Abstract, PubDay, Cover, ExternalUrl; public int? PageCount; public double? FixedPrice; }
    public class MediaFile { public int FileId, Order; public string Title, Synopsis, Abstract, Cover; public bool StreamOnly, Paid; public List<Ext> ContentExt = new(); public List<Inst> Insts = new(); }
    public class Ext { public string Type, Language, Title, Content, ContentType = "plain", Display = "inline"; public int Order; }
    public class Inst
    {
        public int InstId, TimeLen, Narrator; public string Audio, Dialect, Version = "1"; public List<string> Language = new();
        [JsonIgnore] public byte[] Ident; [JsonIgnore] public long ByteLen; [JsonIgnore] public MediaFile File; [JsonIgnore] public Product Product;
    }

    public class User
    {
        public int Id; public string Name, RealName, Birthday, Src; public byte[] Pwd; public int? Baby;
        public string Level = "regular"; public List<object> Future = new(); public List<string> Kados = new();
        public List<(int Type, int Id, long Expire)> Blacklist = new(); public List<Baby> Babies = new();
    }
    public class Baby
    {
        public int Id; public string Name, Birthday, Gender; public object[] Languages = [], Dialects = [];
        public List<int> Bookmarks = new(); public List<(int Inst, string Result, DateTime Time)> History = new();
        public int[] Temp = []; public int TempPos; public Dictionary<int, int> Cursor = new();
    }
    public class Coupon { public string Code, Level, Precheck, Applied; public int Days; public User UsedBy; }
    public class Machine { public string Id; public User Owner; public List<(string Title, int[] Insts)> Dirs = new(); }

    public class State
    {
        public static readonly string[] GTypes = { "MediaFileInstance", "MediaFile", "MediaProduct", "MediaSeries" };
        static readonly object[] PqHead = { "media_id", "file_id", "producer_id", "product_id", "product_title", "product_synopsis", "file_title",
            "file_synopsis", "file_url", "file_ident", "milli_sec_len", "cover_img", "narrator", "bookmarked", "blacklisted", "requestable" };

        public readonly Catalog C;
        public readonly string BaseUrl;
        public readonly byte[] Dict, DictMd5, DictZ;
        public readonly SortedDictionary<int, Inst> Insts = new();
        public readonly Dictionary<string, User> Sessions = new();
        public readonly List<User> Users = new();
        public readonly Dictionary<string, Coupon> Coupons = new();
        public readonly Dictionary<string, Machine> Machines = new();
        public int NextUser = 10001, NextBaby = 1;

        public State(string dataDir, string baseUrl)
        {
            var options = new JsonSerializerOptions { IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
            C = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(dataDir, "catalog.json")), options);
            BaseUrl = baseUrl;
            foreach (var p in C.Products)
                foreach (var f in p.Files)
                    foreach (var i in f.Insts)
                    {
                        var audio = File.ReadAllBytes(Path.Combine(dataDir, i.Audio));
                        // Each inst is its own media file with its own ident, also where the seed reuses an audio file.
                        (i.Ident, i.ByteLen, i.File, i.Product) = (SHA256.HashData([.. BitConverter.GetBytes(i.InstId), .. audio]), audio.Length, f, p);
                        Insts[i.InstId] = i;
                    }
            Dict = System.Text.Encoding.UTF8.GetBytes(C.Dictionary);
            DictMd5 = MD5.HashData(Dict);
            DictZ = Rpc.Deflate(Dict, null);
        }

        public string Url(string rel) => rel == null || rel.Contains("://") ? rel : BaseUrl + rel;
        public object Img(string rel) => rel == null ? null : new object[] { SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(rel)), Url(rel) };
        public Inst Inst(int id) => Insts.GetValueOrDefault(id) ?? throw new AppError(480);
        public Product Product(int id) => C.Products.FirstOrDefault(p => p.ProductId == id);
        public Series Series(Product p) => C.Series.FirstOrDefault(s => s.Id == p.SeriesId)
            ?? new Series { Id = p.ProductId, Title = p.Title, Synopsis = p.Synopsis, Abstract = p.Abstract, Cover = p.Cover };
        public static bool InDir(Product p, IList<object> path) => p.Dirs.Any(d => d.Count >= path.Count && path.Select((x, k) => (string)x == d[k]).All(b => b));

        public object Sign(int narrator)
        {
            var n = C.Narrators.FirstOrDefault(x => x.UserId == narrator);
            return n == null ? null : new Dictionary<string, object> { ["sign"] = n.Sign, ["display_name"] = n.DisplayName, ["user_id"] = n.UserId };
        }

        public static Baby Current(User u) => u.Babies.FirstOrDefault(b => b.Id == u.Baby);
        public bool Bookmarked(User u, Inst i) => Current(u)?.Bookmarks.Contains(i.InstId) == true;
        public bool Blacklisted(User u, Inst i)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var ids = new[] { i.InstId, i.File.FileId, i.Product.ProductId, i.Product.SeriesId };
            return u.Blacklist.Any(b => b.Expire > now && ids[b.Type] == b.Id);
        }
        /// <summary>Free files for everyone; paid ones for members above "regular" or through a registered story machine.</summary>
        public bool Requestable(User u, Inst i) => !i.File.Paid || u.Level != "regular"
            || Machines.Values.Any(m => m.Owner == u && m.Dirs.Any(d => d.Insts.Contains(i.InstId)));

        /// <summary>A play-queue table; a radio stream's rows are all requestable (every member may hear the radio channels).</summary>
        public object[] Pqt(IEnumerable<Inst> insts, User u, bool stream = false) => new object[] { PqHead, insts.Select(i => (object)new object[] {
            i.InstId, i.File.FileId, i.Product.ProducerId, i.Product.ProductId, i.Product.Title, i.Product.Synopsis, i.File.Title,
            i.File.Synopsis, Url(i.Audio), i.Ident, i.TimeLen, new[] { Img(i.File.Cover ?? i.Product.Cover) }.Where(x => x != null).ToArray(),
            Sign(i.Narrator), Bookmarked(u, i), Blacklisted(u, i), stream || Requestable(u, i) }).ToArray() };

        public object[] Page(IEnumerable<Inst> all, object limit, object offset, User u)
        {
            var list = all.ToList();
            return new object[] { Pqt(list.Skip(Convert.ToInt32(offset)).Take(Convert.ToInt32(limit)), u), list.Count };
        }

        public Dictionary<string, object> InstMap(Inst i, User u) => new()
        {
            ["inst_id"] = i.InstId, ["file_id"] = i.File.FileId, ["file_ident"] = i.Ident, ["language"] = i.Language.ToArray(),
            ["version"] = i.Version, ["byte_len"] = i.ByteLen, ["time_len"] = i.TimeLen, ["url"] = Url(i.Audio), ["narrator"] = Sign(i.Narrator),
            ["bookmarked"] = Bookmarked(u, i), ["blacklisted"] = Blacklisted(u, i), ["encrypted"] = false,
        };

        public Dictionary<string, object> FileMap(MediaFile f, Product p, User u) => new()
        {
            ["file_id"] = f.FileId, ["file_title"] = f.Title, ["file_synopsis"] = f.Synopsis, ["file_abstract"] = f.Abstract,
            ["file_cover_img"] = Img(f.Cover), ["file_order_in_set"] = f.Order, ["file_streamonly"] = f.StreamOnly,
            ["file_requestable"] = f.Insts.Any(i => Requestable(u, i)), ["file_books"] = new[] { BookMap(p.Book) },
            ["file_insts"] = f.Insts.ToDictionary(i => i.InstId.ToString(), i => (object)InstMap(i, u)),
        };

        public Dictionary<string, object> ProductMap(Product p, User u, string prefix = "") => new()
        {
            [prefix + "id"] = p.ProductId, [prefix + "producer_id"] = p.ProducerId, [prefix + "title"] = p.Title,
            [prefix + "synopsis"] = p.Synopsis, [prefix + "abstract"] = p.Abstract, [prefix + "cover_img"] = Img(p.Cover),
            [prefix + "producer_comment"] = p.ProducerComment, [prefix + "books"] = new[] { BookMap(p.Book) },
            [prefix + "files"] = p.Files.ToDictionary(f => f.FileId.ToString(), f => (object)FileMap(f, p, u)),
        };

        public Dictionary<string, object> BookMap(Book b) => new()
        {
            ["title"] = b.Title, ["isbn"] = b.Isbn, ["publisher"] = b.Publisher, ["orig_lang"] = null, ["orig_dynasty"] = null,
            ["abstract"] = b.Abstract, ["cover_img"] = Img(b.Cover), ["pub_day"] = b.PubDay, ["print_day"] = b.PubDay,
            ["print_ordinal"] = 1, ["ver_ordinal"] = 1, ["page_count"] = b.PageCount, ["char_count"] = null, ["fixed_price"] = b.FixedPrice,
            ["page_type"] = null, ["page_size"] = null, ["vol_count"] = 1, ["vol_idx_type"] = null, ["vol_idx_prefix"] = null,
            ["vol_idx_suffix"] = null, ["book_id"] = b.BookId, ["relation"] = "foundation", ["vol_title"] = b.Title, ["vol_idx"] = null,
            ["vol_abstract"] = b.Abstract, ["description"] = b.Abstract, ["desc_text_type"] = "plain", ["display_mode"] = "inline",
            ["external_url"] = b.ExternalUrl == null ? Array.Empty<object>() : new object[] { new object[] { "amazon", b.ExternalUrl } },
            ["contributors"] = new object[] { new Dictionary<string, object> {
                ["abstract"] = b.Author, ["details"] = null, ["icon"] = null, ["type"] = "author", ["sign"] = b.Author } },
        };
    }
}
