// Stand-in for the app's backend: every RPC method the app calls (shared/notes/code-rpc.md section 2), each reply
// computed from the state and the call's input. Passwords arrive RSA-encrypted under a key no stand-in has: they are
// stored as they come, and `user_login_s` takes any password for an existing user name (shared/DESIGN.md).
using System.Security.Cryptography;
using System.Text;

namespace Backend
{
    public partial class Rpc
    {
        static readonly object[] GmidHead = { "type", "id" };
        static readonly object[] ExtHead = { "type", "language", "order", "title", "content", "content_type", "display" };

        /// <summary>Runs one method under the state's lock and gives the value of its [nil, value] reply.</summary>
        object Call(Conn c, string method, object[] p)
        {
            object P(int i) => i < p.Length ? p[i] : null;
            int I(int i) => Convert.ToInt32(P(i));
            string S(int i) => P(i) is byte[] b ? Encoding.UTF8.GetString(b) : (string)P(i);
            byte[] Bytes(object o) => o is string str ? Encoding.UTF8.GetBytes(str) : (byte[])o;
            User U() => c.User ?? throw new AppError(301);
            Baby B() => State.Current(U()) ?? throw new AppError(410);
            Dictionary<object, object> M(int i) => (Dictionary<object, object>)P(i);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            switch (method)
            {
                // session, compression, version
                case "ec":
                    c.Dict = true;
                    return P(0) is { } md5 && Bytes(md5).SequenceEqual(s.DictMd5) ? null : s.DictZ;
                case "src":
                    c.Src = S(0);
                    if (c.User != null) c.User.Src = c.Src;
                    return null;
                case "check_my_version":
                    return new object[] { null, s.C.Versions.Where(v => v.Platform == S(0) && v.Channel == S(1) && Newer(v.Version, S(3)))
                        .OrderByDescending(v => System.Version.Parse(v.Version)).Select(v => new Dictionary<string, object> {
                            ["channel"] = v.Channel, ["version"] = v.Version, ["url"] = s.Url(v.Url), ["changes"] = v.Changes }).ToArray() };
                case "pull_news":
                    U();
                    return s.C.News.Where(n => !n.DebugOnly || Convert.ToBoolean(P(0))).Select(n => new Dictionary<string, object> {
                        ["id"] = n.Id, ["title"] = n.Title, ["desc"] = n.Desc, ["url"] = s.Url(n.Url), ["priority"] = n.Priority }).ToArray();

                // account
                case "quick_register_user":
                    c.User = new User { Id = s.NextUser++, Src = c.Src };
                    s.Users.Add(c.User);
                    return NewSession(c.User);
                case "recover_login":
                    c.User = s.Sessions.GetValueOrDefault(Convert.ToHexString(Bytes(P(0)))) ?? throw new AppError(301);
                    return Account(c.User);
                case "user_login_s":
                    var known = s.Users.FirstOrDefault(u => u.Name != null && u.Name == S(0)) ?? throw new AppError(404);
                    c.User = known;
                    return new object[] { NewSession(known), Account(known) };
                case "is_user_name_available":
                    U();
                    return !Taken(S(0), null);
                case "complete_name_pwd":
                    if (Taken(S(0), U())) throw new AppError(405);
                    (U().Name, U().Pwd) = (S(0), Bytes(P(1)));
                    return null;
                case "change_pwd":
                    U().Pwd = Bytes(P(1));
                    return null;
                case "get_user_profile":
                    return new Dictionary<string, object> { ["real_name"] = U().RealName, ["birthday"] = U().Birthday };
                case "edit_user_profile":
                    if (M(0).TryGetValue("real_name", out var realName)) U().RealName = (string)realName;
                    if (M(0).TryGetValue("birthday", out var birthday)) U().Birthday = (string)birthday;
                    return null;
                case "user_pub_info":
                    U();
                    var n = s.C.Narrators.FirstOrDefault(x => x.UserId == I(0)) ?? throw new AppError(404);
                    return new Dictionary<string, object> {
                        ["display_name"] = n.DisplayName, ["intro"] = n.Intro, ["pub_wechat_name"] = n.WechatName,
                        ["pub_wechat_account"] = n.WechatAccount, ["pub_wechat_id"] = n.WechatId, ["icon"] = s.Img(n.Icon),
                        ["contrib_counters"] = new object[] { new object[] { "narrator", s.Insts.Values.Count(i => i.Narrator == n.UserId) } } };

                // membership, story machines, activation codes
                case "register_kado":
                    var machine = s.Machines.GetValueOrDefault(S(0)) ?? throw new AppError(418);
                    if (machine.Owner != null) throw new AppError(419);
                    machine.Owner = U();
                    U().Kados.Add(machine.Id);
                    return null;
                case "my_kado_list":
                    return U().Kados.ToArray();
                case "my_membership":
                    return new object[] { U().Level, U().Future };
                case "coupon_precheck":
                case "coupon_apply":
                    var coupon = s.Coupons.GetValueOrDefault(S(0));
                    if (coupon == null || coupon.UsedBy != null) return new object[] { "激活码无效或已被使用", null };
                    if (method == "coupon_precheck") return new object[] { null, coupon.Precheck };
                    (coupon.UsedBy, U().Level) = (U(), coupon.Level);
                    U().Future = new() { new object[] { now + coupon.Days * 86400L, "regular" } };
                    return new object[] { null, coupon.Applied };
                case "gartabex_machine_list_dir":
                    return MachineDirs(U()).Select(d => {
                        var insts = d.Insts.Select(s.Inst).ToList();
                        return new Dictionary<string, object> {
                            ["title"] = d.Title, ["img"] = s.Img(insts.FirstOrDefault()?.Product.Cover),
                            ["count_products"] = insts.Select(i => i.Product).Distinct().Count(),
                            ["count_files"] = insts.Select(i => i.File).Distinct().Count(), ["count_inst"] = insts.Count };
                    }).ToArray();
                case "gartabex_machine_get_one_dir":
                    var dir = MachineDirs(U()).FirstOrDefault(d => d.Title == S(0));
                    if (dir.Insts == null) throw new AppError(420);
                    return new Dictionary<string, object> { ["title"] = dir.Title, ["instances"] = s.Pqt(dir.Insts.Select(s.Inst), U()) };

                // babies
                case "create_user_baby":
                    var name = (string)M(0)["name"] ?? "";
                    if (U().Babies.Any(b => b.Name == name)) throw new AppError(409);
                    var baby = new Baby { Id = s.NextBaby++ };
                    SetBaby(baby, M(0));
                    U().Babies.Add(baby);
                    U().Baby = baby.Id;
                    return baby.Id;
                case "edit_user_baby":
                    var edited = U().Babies.FirstOrDefault(b => b.Id == Convert.ToInt32(M(0)["baby_id"])) ?? throw new AppError(408);
                    if (U().Babies.Any(b => b != edited && b.Name == (string)M(0)["name"])) throw new AppError(409);
                    SetBaby(edited, M(0));
                    return null;
                case "drop_user_baby":
                    if (U().Babies.RemoveAll(b => b.Id == I(0)) == 0) throw new AppError(408);
                    if (U().Baby == I(0)) U().Baby = U().Babies.FirstOrDefault()?.Id;
                    return U().Baby;
                case "get_user_babies":
                    return U().Babies.Select(b => new Dictionary<string, object> {
                        ["baby_id"] = b.Id, ["name"] = b.Name, ["birthday"] = b.Birthday, ["gender"] = b.Gender, ["languages"] = b.Languages }).ToArray();
                case "set_current_baby":
                    U().Baby = (U().Babies.FirstOrDefault(b => b.Name == S(0)) ?? throw new AppError(408)).Id;
                    return null;

                // channels, play queues, playback marks
                case "list_channels":
                    U();
                    return new object[] {
                        new object[] { "channel_id", "title", "owner_name", "stream_only", "cover_img", "abstruct" },
                        s.C.Channels.Where(ch => ch.Online).Select(ch => new object[] {
                            ch.ChannelId, ch.Title, ch.OwnerName, ch.StreamOnly, s.Img(ch.Cover), ch.Abstract }).ToArray() };
                case "play_queue_of_channel":
                    var channel = s.C.Channels.FirstOrDefault(ch => ch.ChannelId == I(0)) ?? throw new AppError(411);
                    if (!channel.Online) throw new AppError(412);
                    return Next(B(), channel.ChannelId, s.Insts.Values.Where(i =>
                        (channel.Dir == null || State.InDir(i.Product, new object[] { channel.Dir })) && (channel.Dialect == null || i.Dialect == channel.Dialect)));
                case "play_queue_of_baby_channel":
                    // the baby's bookmarks first, then stories in the baby's languages, then the rest
                    var mine = B();
                    return Next(mine, -1, mine.Bookmarks.Select(s.Inst).Concat(s.Insts.Values
                        .OrderByDescending(i => mine.Languages.Any(l => i.Language.Contains((string)l) || i.Dialect == (string)l))).Distinct());
                case "play_queue_of_what_is_new":
                    return Next(B(), -2, s.Insts.Values.OrderByDescending(i => i.Product.Created).ThenByDescending(i => i.InstId));
                case "pq_set_temp":
                    var temp = ((object[])P(0)).Select(id => Convert.ToInt32(id)).ToArray();
                    (B().Temp, B().TempPos) = (temp, Math.Max(0, Array.IndexOf(temp, P(1) == null ? -1 : I(1))));
                    return null;
                case "pq_set_current_pos":
                    if (I(0) < 0 || I(0) >= B().Temp.Length) throw new AppError(480);
                    B().TempPos = I(0);
                    return null;
                case "pq_mark_start":
                case "pq_mark_end":
                case "pq_mark_skip":
                case "pq_mark_fail_skip":
                    var marked = B();
                    if (P(1) != null)
                        marked.History.Add((s.Inst(I(1)).InstId, method == "pq_mark_start" ? "playing" : method[8..], DateTime.Now));
                    return null;

                // media details, lists, search
                case "media_product_details":
                    var product = s.Product(I(0));
                    return product == null ? null : s.ProductMap(product, U());
                case "media_inst_details":
                    if (!s.Insts.TryGetValue(I(0), out var inst)) return null;
                    var series = s.Series(inst.Product);
                    return new Dictionary<string, object> {
                        ["inst_info"] = s.InstMap(inst, U()),
                        ["siblings"] = inst.File.Insts.Where(i => i != inst).Select(i => s.InstMap(i, U())).ToArray(),
                        ["file_info"] = s.FileMap(inst.File, inst.Product, U()),
                        ["file_siblings"] = inst.Product.Files.Where(f => f != inst.File).Select(f => s.FileMap(f, inst.Product, U())).ToArray(),
                        ["product_info"] = s.ProductMap(inst.Product, U(), "product_"),
                        ["content_ext"] = new object[] { ExtHead, inst.File.ContentExt.Select(e => new object[] {
                            e.Type, e.Language, e.Order, e.Title, e.Content, e.ContentType, e.Display }).ToArray() },
                        ["series"] = new Dictionary<string, object> { ["id"] = series.Id, ["title"] = series.Title,
                            ["synopsis"] = series.Synopsis, ["abstract"] = series.Abstract, ["cover_img"] = s.Img(series.Cover) } };
                case "suggest_media_for_media":
                    return s.C.Products.Where(x => x.ProducerId == I(0)).Select(x => s.ProductMap(x, U())).ToArray();
                case "some_media_inst_summaries":
                    return s.Pqt(((object[])P(0)).Select(id => s.Insts.GetValueOrDefault(Convert.ToInt32(id))).Where(i => i != null), U());
                case "search_media_simple":
                    U();
                    var hits = s.C.Products.Where(x => x.Title.Contains(S(2), StringComparison.OrdinalIgnoreCase)).Select(x => new object[] { 2, x.ProductId })
                        // an instance once: not again when its product is a hit
                        .Concat(s.Insts.Values.Where(i => i.File.Title.Contains(S(2), StringComparison.OrdinalIgnoreCase)
                            && !i.Product.Title.Contains(S(2), StringComparison.OrdinalIgnoreCase)).Select(i => new object[] { 0, i.InstId })).ToList();
                    return new object[] { new object[] { GmidHead, hits.Skip(I(1)).Take(I(0)).ToArray() }, hits.Count };
                case "media_dir_forest":
                    U();
                    return s.C.Categories.Select(Tree).ToArray();
                case "list_media_of_dir":
                    return s.Page(s.Insts.Values.Where(i => State.InDir(i.Product, (object[])P(2))), P(0), P(1), U());
                case "media_count_by_dialect":
                    U();
                    return s.C.Dialects.Select(d => new Dictionary<string, object> {
                        ["code"] = d.Code, ["name"] = d.Name, ["count"] = s.Insts.Values.Count(i => i.Dialect == d.Code) }).ToArray();
                case "media_inst_by_dialect":
                    return s.Page(s.Insts.Values.Where(i => i.Dialect == S(2)), P(0), P(1), U());
                case "user_with_media_contrib_type":
                    U();
                    var narrators = S(2) == "narrator" ? s.C.Narrators : new List<Narrator>();
                    return new object[] { narrators.Skip(I(1)).Take(I(0)).Select(x => new Dictionary<string, object> {
                        ["user_id"] = x.UserId, ["display_name"] = x.DisplayName, ["icon"] = s.Img(x.Icon),
                        ["count"] = s.Insts.Values.Count(i => i.Narrator == x.UserId) }).ToArray(), narrators.Count };
                case "media_inst_by_user_contrib":
                    return s.Page(s.Insts.Values.Where(i => S(3) == "narrator" && i.Narrator == I(2)), P(0), P(1), U());

                // bookmarks, blacklist, history
                case "baby_bookmark_media_inst":
                    if (!B().Bookmarks.Contains(s.Inst(I(0)).InstId)) B().Bookmarks.Add(I(0));
                    return null;
                case "baby_unbookmark_media_inst":
                    B().Bookmarks.Remove(I(0));
                    return null;
                case "baby_bookmarked_media":
                    return new object[] { GmidHead, B().Bookmarks.Select(id => new object[] { 0, id }).ToArray() };
                case "my_blacklist_add_media":
                    var gmid = M(0);
                    var type = gmid["type"] is string t ? Array.IndexOf(State.GTypes, t) : Convert.ToInt32(gmid["type"]);
                    if (type < 0 || type > 3) throw new AppError(480);
                    U().Blacklist.RemoveAll(b => b.Type == type && b.Id == Convert.ToInt32(gmid["id"]));
                    U().Blacklist.Add((type, Convert.ToInt32(gmid["id"]), Convert.ToInt64(P(1))));
                    return null;
                case "baby_play_media_history":
                    var rows = Enumerable.Reverse(B().History).Skip(I(1)).Take(I(0)).ToList();
                    return new object[] {
                        new object[] { new object[] { "media", "result", "time" }, rows.Select(h => new object[] {
                            h.Inst, h.Result, h.Time.ToString("yyyy-MM-dd HH:mm:ss") }).ToArray() },
                        s.Pqt(rows.Select(h => s.Insts[h.Inst]).Distinct(), U()), B().History.Count };
                default:
                    throw new MissingMethodException(method);
            }
        }

        byte[] NewSession(User u)
        {
            var sid = RandomNumberGenerator.GetBytes(16);
            s.Sessions[Convert.ToHexString(sid)] = u;
            return sid;
        }

        static Dictionary<string, object> Account(User u) =>
            new() { ["baby_id"] = u.Baby, ["temp"] = u.Name == null, ["user"] = u.Name };

        /// <summary>406 for a name that is empty, too long, all digits or has white space; else whether another user has it.</summary>
        bool Taken(string name, User self)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 32 || name.All(char.IsDigit) || name.Any(char.IsWhiteSpace)) throw new AppError(406);
            return s.Users.Any(u => u != self && u.Name == name);
        }

        static bool Newer(string a, string b) =>
            System.Version.TryParse(a, out var va) && System.Version.TryParse(b, out var vb) ? va > vb : string.CompareOrdinal(a, b) > 0;

        static void SetBaby(Baby b, Dictionary<object, object> m)
        {
            (b.Name, b.Birthday, b.Gender) = ((string)m["name"] ?? "", (string)m.GetValueOrDefault("birthday"), (string)m.GetValueOrDefault("gender"));
            (b.Languages, b.Dialects) = (m.GetValueOrDefault("languages") as object[] ?? [], m.GetValueOrDefault("dialects") as object[] ?? []);
        }

        IEnumerable<(string Title, int[] Insts)> MachineDirs(User u) => s.Machines.Values.Where(m => m.Owner == u).SelectMany(m => m.Dirs);

        object Tree(Category cat) => new object[] {
            new Dictionary<string, object> { ["icon"] = s.Url(cat.Icon), ["name"] = cat.Name }, cat.Children.Select(Tree).ToArray() };

        /// <summary>The next few stories of a stream from the baby's cursor on it, leaving out blacklisted ones; it wraps round, so a stream never ends.</summary>
        object[] Next(Baby b, int stream, IEnumerable<Inst> pool)
        {
            var u = s.Users.First(x => x.Babies.Contains(b));
            var list = pool.Where(i => !s.Blacklisted(u, i)).ToList();
            var at = b.Cursor.GetValueOrDefault(stream) % Math.Max(1, list.Count);
            var batch = list.Skip(at).Concat(list).Take(Math.Min(3, list.Count)).ToList();
            b.Cursor[stream] = at + batch.Count;
            return s.Pqt(batch, u, true);
        }
    }
}
