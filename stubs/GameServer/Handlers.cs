// Stand-in for the game's server: what it keeps for each player (the event stream, and the
// snapshot the game's own UserProfileAggregateEventHandlers make of it) and how each gateway
// endpoint answers. Plain rules, read from the bundled content where the server would use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Unicorn.Gateway.Api;
using Unicorn.Gateway.Api.Commands;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.EventHandlers;
using Unicorn.Gateway.Api.Events;
using Unicorn.Gateway.Api.Events.Server;
using Unicorn.Gateway.CompiledProtocol;

namespace GameServer
{
    [ProtoContract]
    public class Player
    {
        [ProtoMember(1)] public string UserId;
        [ProtoMember(2)] public string DeviceId;
        [ProtoMember(3)] public DateTime InstallDate;
        [ProtoMember(4)] public bool FacebookLinked;
        [ProtoMember(5)] public List<DomainEvent> Events = new List<DomainEvent>();
        [ProtoMember(6)] public string FacebookToken;
        public UserProfileAggregateSnapshot Snapshot = new UserProfileAggregateSnapshot();
    }

    [ProtoContract]
    public class Players
    {
        [ProtoMember(1)] public List<Player> List = new List<Player>();
    }

    /// <summary>
    /// The bundled content file the server hands out, and the settings it reads from it.
    /// </summary>
    public class Content
    {
        public readonly string Path;

        public Content(string path)
        {
            Path = path;
        }

        /// <summary>
        /// The content version bundled beside the file (LocalCMSVersion.json), so a client with the
        /// bundled content is current.
        /// </summary>
        public string Version
        {
            get
            {
                string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), "LocalCMSVersion.json");
                return File.Exists(file) ? (string)JObject.Parse(File.ReadAllText(file))["contentVersion"] ?? "1" : "1";
            }
        }

        /// <summary>
        /// The content file as the content host serves it to a player of that language (a segment's
        /// "lang"): for another of locale_settings' languages, the content with that language set.
        /// </summary>
        public byte[] Bytes(string lang)
        {
            byte[] bytes = File.ReadAllBytes(Path);
            JObject content = JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            JObject settings = (JObject)((JArray)content["locale_settings"])?.FirstOrDefault(row => (string)row["id"] == "settings");
            JToken language = settings?["languages"]?.FirstOrDefault(l => ((string)l["language_id"] ?? "").Split(' ').Contains(lang));
            if (language == null || (string)language["id"] == (string)settings["language"]) return bytes;
            settings["language"] = language["id"];
            return System.Text.Encoding.UTF8.GetBytes(content.ToString(Newtonsoft.Json.Formatting.None));
        }

        public string ETag(byte[] bytes)
        {
            return "\"" + Convert.ToHexString(SHA1.HashData(bytes)).Substring(0, 16) + "\"";
        }

        public JArray Table(string name)
        {
            return (JArray)JObject.Parse(File.ReadAllText(Path))[name] ?? new JArray();
        }

        public JObject Settings(string name)
        {
            return (JObject)Table(name).FirstOrDefault(row => (string)row["id"] == "settings");
        }

        /// <summary>
        /// True when a client's content version (User-Content-Version, a number) is older than
        /// this content's.
        /// </summary>
        public bool IsNewerThan(string clientVersion)
        {
            long client, served;
            return long.TryParse(clientVersion, out client) && long.TryParse(Version, out served) && client < served;
        }

        /// <summary>
        /// The content's groups (tables) by name, as the content host answers ?groups=a,b.
        /// </summary>
        public JObject Groups(IEnumerable<string> names)
        {
            JObject content = JObject.Parse(File.ReadAllText(Path));
            JObject groups = new JObject();
            foreach (string name in names)
            {
                groups[name] = content[name] ?? new JArray();
            }
            return groups;
        }

        /// <summary>
        /// The content's segments, as the content host lists them: a locale segment for each of
        /// locale_settings' languages, matched by its language code, in their order.
        /// </summary>
        public JObject Segments()
        {
            JObject segments = new JObject();
            JObject settings = Settings("locale_settings");
            int order = 0;
            foreach (JToken language in settings != null ? (JArray)settings["languages"] : new JArray())
            {
                JObject rule = new JObject { ["targetParameter"] = "lang", ["value"] = new JArray((string)language["language_id"]) };
                segments[(string)language["id"]] = new JObject { ["is_locale"] = true, ["order"] = order++, ["rulesets"] = new JArray(new JObject { ["rules"] = new JArray(rule) }) };
            }
            return segments;
        }
    }

    public class Handlers
    {
        // The game's reducer: one Handle(snapshot, event) for each kind of event it changes.
        private static readonly Dictionary<Type, MethodInfo> Reducers = typeof(UserProfileAggregateEventHandlers)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m.Name == "Handle" && m.GetParameters().Length == 2)
            .ToDictionary(m => m.GetParameters()[1].ParameterType);

        private readonly string _url;
        private readonly string _dataFile;
        private readonly Players _players = new Players();
        private readonly Dictionary<string, Player> _sessions = new Dictionary<string, Player>();
        private readonly GatewayProtocolSerializer _serializer = new GatewayProtocolSerializer();
        private readonly Random _random = new Random();

        public readonly Content Content;

        public Handlers(string url, string contentPath, string dataFolder)
        {
            _url = url;
            Content = new Content(contentPath);
            if (dataFolder != null)
            {
                _dataFile = Path.Combine(Directory.CreateDirectory(dataFolder).FullName, "players.dat");
                if (File.Exists(_dataFile))
                {
                    using (FileStream file = File.OpenRead(_dataFile))
                    {
                        _players = (Players)_serializer.Deserialize(file, null, typeof(Players));
                    }
                    foreach (Player player in _players.List)
                    {
                        player.Events.ForEach(e => Apply(player.Snapshot, e));
                    }
                }
            }
        }

        /// <summary>
        /// Answers one gateway call; status is the HTTP status (401 without a known session token).
        /// </summary>
        public object Handle(string method, string path, string fromVersion, string token, Func<Type, object> read, out int status)
        {
            status = 200;
            Match login = Regex.Match(path, @"^/api/v(\d+)/login/device$");
            if (method == "POST" && login.Success)
            {
                return Login((LoginWithDeviceId)read(typeof(LoginWithDeviceId)), int.Parse(login.Groups[1].Value));
            }
            Player player;
            if (token == null || !_sessions.TryGetValue(token, out player))
            {
                status = 401;
                return null;
            }
            switch (method + " " + path)
            {
                case "GET /api/userprofileaggregate":
                    if (fromVersion == null)
                    {
                        return new UserProfileAggregateDto { Snapshot = player.Snapshot, ServerStreamVersion = player.Events.Count };
                    }
                    return new UserProfileAggregateDto { Events = EventsFrom(player, int.Parse(fromVersion)), ServerStreamVersion = player.Events.Count };
                case "POST /api/userprofileaggregate":
                    CommitUserProfileChanges commit = (CommitUserProfileChanges)read(typeof(CommitUserProfileChanges));
                    return Commit(player, commit.LastSyncStreamVersion, commit.NewEvents, false);
                case "POST /api/userprofileaggregate/force":
                    ForceCommitUserProfileChanges force = (ForceCommitUserProfileChanges)read(typeof(ForceCommitUserProfileChanges));
                    return Commit(player, force.LastSyncStreamVersion, force.NewEvents, true);
                case "POST /api/userprofileaggregate/contentversion":
                    return new GameContentInfo { GamefuelVersion = Content.Version, ResolvedGamefuelUrl = _url + "/content" };
                case "POST /api/v2/shop/redeemreceipt":
                    read(typeof(RedeemExternalOfferPurchase));
                    // No store can confirm a payment here, so every receipt is refused: unpaid.
                    return new RedeemExternalOfferPurchaseResponse { StatusCode = RedeemExternalOfferPurchaseStatusCode.Failed_ReceiptVerificationFailed_453 };
                case "POST /api/facebook/link":
                    string facebookToken = ((LinkWithFacebook)read(typeof(LinkWithFacebook))).FacebookAccessToken;
                    Player owner = FacebookOwner(facebookToken);
                    if (owner != null && owner != player)
                    {
                        return new FacebookLinkResult { FacebookLinkStatusCode = FacebookLinkStatusCode.IdentityConflict, ConflictedUserProfileAggregateSnapshot = owner.Snapshot };
                    }
                    bool linked = Link(player, facebookToken);
                    return new FacebookLinkResult { FacebookLinkStatusCode = linked ? FacebookLinkStatusCode.Success : FacebookLinkStatusCode.ErrorGeneric };
                case "POST /api/facebook/forcelink":
                    ForceLinkWithFacebook forceLink = (ForceLinkWithFacebook)read(typeof(ForceLinkWithFacebook));
                    Player previous = FacebookOwner(forceLink.FacebookAccessToken);
                    if (previous != null && previous != player && forceLink.Target == ForceLinkTarget.Remote)
                    {
                        // The cloud progress wins: this device plays as the identity's player from now on.
                        previous.DeviceId = player.DeviceId;
                        player.DeviceId = null;
                        _sessions[token] = player = previous;
                    }
                    else if (previous != null && previous != player)
                    {
                        previous.FacebookLinked = false;
                    }
                    bool forced = Link(player, forceLink.FacebookAccessToken);
                    return new ForceLinkWithFacebookResult { StatusCode = forced ? FacebookForceLinkStatusCode.Success : FacebookForceLinkStatusCode.ErrorGeneric };
                case "POST /api/facebook/unlink":
                    player.FacebookLinked = false;
                    Save();
                    return FacebookUnlinkStatusCode.Success;
                case "GET /api/facebook/friends":
                    // No Facebook here, so no player has Facebook friends.
                    return new FacebookFriendsResult { Friends = new List<FacebookFriendResult>() };
                case "POST /api/friend/giftenergy":
                    GiveEnergyRequest gift = (GiveEnergyRequest)read(typeof(GiveEnergyRequest));
                    bool given = Mail(player, gift.UserIdOfReceiver, gift.MailboxTemplateId, new Gift { Type = GiftType.Energy, Quantity = gift.Energy });
                    return new GiveEnergyResponse { StatusCode = given ? GiveEnergyResponseStatusCode.Succeeded : GiveEnergyResponseStatusCode.UserDoesNotExist };
                case "POST /api/friend/requestenergy":
                    AskForEnergyRequest ask = (AskForEnergyRequest)read(typeof(AskForEnergyRequest));
                    bool asked = Mail(player, ask.RequestedFromUserId, ask.MailboxTemplateId, null);
                    return new AskForEnergyResponse { StatusCode = asked ? EnergyRequestResponseStatusCode.Succeeded : EnergyRequestResponseStatusCode.UserDoesNotExist };
                case "GET /api/loginrewards/deltas":
                    return Deltas(player);
                case "POST /api/loginrewards/collect":
                    return Collect(player);
            }
            status = 404;
            return null;
        }

        private LoginResult Login(LoginWithDeviceId command, int endpointVersion)
        {
            Player player = _players.List.Find(p => p.DeviceId == command.DeviceId);
            if (player == null)
            {
                player = new Player { UserId = Guid.NewGuid().ToString(), DeviceId = command.DeviceId, InstallDate = DateTime.UtcNow };
                _players.List.Add(player);
            }
            // Login rewards come with login version 3: a player with a history and no board gets
            // the first board (a new player's stream must start with the client's own events).
            if (endpointVersion >= 3 && player.Events.Count > 0 && player.Snapshot.CurrentMonthlyLoginBoard == null)
            {
                OpenBoard(player);
            }
            else if (endpointVersion < 3 && player.Events.Count > 0)
            {
                DailyBonus(player);
            }
            Save();
            string token = Guid.NewGuid().ToString("N");
            _sessions[token] = player;
            return new LoginResult
            {
                SessionToken = token,
                UserId = player.UserId,
                FacebookLinkStatus = player.FacebookLinked ? FacebookLinkStatus.Linked : FacebookLinkStatus.Unlinked,
                InstallDate = player.InstallDate,
                ServerUtcTime = DateTime.UtcNow,
                GamefuelNetworkSettings = new GamefuelNetworkSettings { GamefuelTimeoutMs = 5000, GamefuelRetryCount = 3, GamefuelRetryBaseMs = 750 }
            };
        }

        /// <summary>
        /// In step with the server: Created. Behind it: the events are appended after the ones the
        /// client lacks, which come back with Accepted. Ahead of it (a history the server never
        /// had): InvalidHistory. A forced commit is appended whatever the client's version.
        /// </summary>
        private CommitUserProfileChangesResponse Commit(Player player, int lastSyncStreamVersion, List<DomainEvent> events, bool force)
        {
            if (lastSyncStreamVersion > player.Events.Count && !force)
            {
                return new CommitUserProfileChangesResponse { StatusCode = CommitUserProfileChangesStatusCode.InvalidHistory, ServerStreamVersion = player.Events.Count };
            }
            List<DomainEvent> missed = EventsFrom(player, lastSyncStreamVersion + 1);
            Append(player, events);
            return new CommitUserProfileChangesResponse
            {
                StatusCode = missed == null ? CommitUserProfileChangesStatusCode.Created : CommitUserProfileChangesStatusCode.Accepted,
                ServerStreamVersion = player.Events.Count,
                NewEvents = missed
            };
        }

        // Stream versions count from 1: the events from version `from` on, or null if none.
        private static List<DomainEvent> EventsFrom(Player player, int from)
        {
            int skip = Math.Max(0, from - 1);
            return skip < player.Events.Count ? player.Events.GetRange(skip, player.Events.Count - skip) : null;
        }

        private void Append(Player player, List<DomainEvent> events)
        {
            foreach (DomainEvent e in events ?? new List<DomainEvent>())
            {
                player.Events.Add(e);
                Apply(player.Snapshot, e);
            }
            Save();
        }

        // As the client does: each event moves the stream on by one; the game's handler, where
        // there is one, changes the rest.
        private static void Apply(UserProfileAggregateSnapshot snapshot, DomainEvent e)
        {
            snapshot.Stream.Version++;
            snapshot.Stream.Timestamp = e.Timestamp;
            MethodInfo reducer;
            if (Reducers.TryGetValue(e.GetType(), out reducer))
            {
                try
                {
                    reducer.Invoke(null, new object[] { snapshot, e });
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            }
        }

        private static T Stamp<T>(T e) where T : DomainEvent
        {
            e.ActivityId = Guid.NewGuid();
            e.Timestamp = DateTime.UtcNow;
            return e;
        }

        private void Save()
        {
            if (_dataFile != null)
            {
                using (FileStream file = File.Create(_dataFile))
                {
                    _serializer.Serialize(file, _players);
                }
            }
        }

        private Player FacebookOwner(string accessToken)
        {
            return _players.List.Find(p => p.FacebookLinked && p.FacebookToken == accessToken);
        }

        // No Facebook sign-in exists here: any token the client sends links the account, and stands
        // for the Facebook identity (a token linked to another player's progress is a conflict).
        private bool Link(Player player, string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                return false;
            }
            player.FacebookLinked = true;
            player.FacebookToken = accessToken;
            Save();
            return true;
        }

        // A gift or request lands in the receiver's mailbox as a server event in their stream.
        private bool Mail(Player sender, string receiverId, string templateId, Gift gift)
        {
            Player receiver = _players.List.Find(p => p.UserId == receiverId);
            if (receiver == null)
            {
                return false;
            }
            MailboxMessage message = new MailboxMessage { MessageGuid = Guid.NewGuid(), TemplateId = templateId, SenderUserId = sender.UserId, Timestamp = DateTime.UtcNow, Gift = gift };
            Append(receiver, new List<DomainEvent> { Stamp(new MailboxMessageReceived { Message = message }) });
            return true;
        }

        // Without login rewards, a player with a history gets one daily bonus message a day, from
        // daily_bonus_settings; its "day" counts the days in a row from 0 (a missed day starts again).
        private void DailyBonus(Player player)
        {
            JObject settings = Content.Settings("daily_bonus_settings");
            string template = TemplateId("dailybonus");
            DateTime today = DateTime.UtcNow.Date;
            MailboxMessage last = player.Events.OfType<MailboxMessageReceived>().Select(e => e.Message).LastOrDefault(m => m.TemplateId == template);
            if (settings == null || template == null || (last != null && last.Timestamp.Date == today))
            {
                return;
            }
            int day = last != null && last.Timestamp.Date == today.AddDays(-1) ? int.Parse(last.Parameters["day"]) + 1 : 0;
            JArray items = (JArray)settings["items"];
            JToken item = items[Math.Min(day, items.Count - 1)];
            GiftType type = (string)item["type"] == "energy" ? GiftType.Energy : (string)item["type"] == "hard" ? GiftType.HardCurrency : GiftType.SoftCurrency;
            MailboxMessage message = new MailboxMessage { MessageGuid = Guid.NewGuid(), TemplateId = template, Timestamp = DateTime.UtcNow, Gift = new Gift { Type = type, Quantity = (int)item["amount"] } };
            message.Parameters["day"] = day.ToString();
            Append(player, new List<DomainEvent> { Stamp(new MailboxMessageReceived { Message = message }) });
        }

        private string TemplateId(string messageType)
        {
            JToken template = Content.Table("mailbox_templates").FirstOrDefault(t => ((string)t["message_type"] ?? "").Replace("_", "").Equals(messageType, StringComparison.OrdinalIgnoreCase));
            return template != null ? (string)template["id"] : null;
        }

        // ---- Monthly login rewards, from monthly_bonus_settings in the content ----

        private JArray Boards()
        {
            JObject settings = Content.Settings("monthly_bonus_settings");
            return settings != null ? (JArray)settings["monthly_boards"] ?? new JArray() : new JArray();
        }

        private int Setting(string key)
        {
            JObject settings = Content.Settings("monthly_bonus_settings");
            return settings != null ? (int)settings[key] : 0;
        }

        // The board after the current one (the first board at the start).
        private void OpenBoard(Player player)
        {
            JArray boards = Boards();
            if (boards.Count == 0)
            {
                return;
            }
            MonthlyLoginBoard current = player.Snapshot.CurrentMonthlyLoginBoard;
            int index = current == null ? 0 : (boards.ToList().FindIndex(b => (string)b["name"] == current.BoardName) + 1) % boards.Count;
            CMS.MonthlyBoard.BoardType type;
            Enum.TryParse(((string)boards[index]["board_type"] ?? "").Replace("_", ""), true, out type);
            Append(player, new List<DomainEvent> { Stamp(new MonthlyLoginBoardOpened { BoardName = (string)boards[index]["name"], BoardLevel = (int)type }) });
        }

        private List<JObject> BoardItems(string boardName)
        {
            JToken board = Boards().FirstOrDefault(b => (string)b["name"] == boardName);
            if (board == null)
            {
                return new List<JObject>();
            }
            Dictionary<string, JObject> items = Content.Table("monthly_bonus_items").Cast<JObject>().ToDictionary(i => (string)i["id"]);
            return board["monthly_bonus_items"].Select(id => items[(string)id]).ToList();
        }

        private static DateTime LastCollect(Player player)
        {
            DomainEvent last = player.Events.LastOrDefault(e => e is MonthlyLoginRewardCollected);
            return last != null ? last.Timestamp : DateTime.MinValue;
        }

        /// <summary>
        /// 200 with the seconds to the next gift and to the board's end (-1: just started, nothing
        /// collected yet); 451 when the board ran out of days or was finished and cooled down,
        /// after the next board has opened. 404 without a board.
        /// </summary>
        private MonthlyLoginDeltas Deltas(Player player)
        {
            MonthlyLoginBoard board = player.Snapshot.CurrentMonthlyLoginBoard;
            if (board == null)
            {
                return new MonthlyLoginDeltas { StatusCode = 404 };
            }
            if (board.CollectedRewards == 0)
            {
                return new MonthlyLoginDeltas { StatusCode = 200, CurrentBoardExpiryDelta = -1 };
            }
            DateTime now = DateTime.UtcNow;
            DateTime expiry = board.FirstRewardCollectionTime.AddDays(Setting("day_limit"));
            DateTime next = LastCollect(player).AddMinutes(Setting("cool_down_time"));
            if (now >= expiry || (board.CollectedRewards >= BoardItems(board.BoardName).Count && now >= next))
            {
                OpenBoard(player);
                return new MonthlyLoginDeltas { StatusCode = 451, CurrentBoardExpiryDelta = -1 };
            }
            return new MonthlyLoginDeltas
            {
                StatusCode = 200,
                NextAvailableGiftDelta = Math.Max(0L, (long)(next - now).TotalSeconds),
                CurrentBoardExpiryDelta = (long)(expiry - now).TotalSeconds
            };
        }

        /// <summary>
        /// The board's next item, as mailbox messages of the monthly bonus template (a mystery item
        /// gives one of its actions at random, other items each of theirs). 409 when there is none
        /// to collect yet.
        /// </summary>
        private LoginRewardsResponse Collect(Player player)
        {
            MonthlyLoginBoard board = player.Snapshot.CurrentMonthlyLoginBoard;
            List<JObject> items = board != null ? BoardItems(board.BoardName) : new List<JObject>();
            if (board == null || board.CollectedRewards >= items.Count || DateTime.UtcNow < LastCollect(player).AddMinutes(Setting("cool_down_time")))
            {
                return new LoginRewardsResponse { StatusCode = 409 };
            }
            int index = board.CollectedRewards;
            bool mystery = (string)items[index]["item_type"] == "mystery";
            List<JToken> actions = items[index]["actions"].ToList();
            if (mystery)
            {
                actions = new List<JToken> { actions[_random.Next(actions.Count)] };
            }
            string template = TemplateId("monthlybonus");
            List<DomainEvent> events = new List<DomainEvent> { Stamp(new MonthlyLoginRewardCollected { RewardIndex = index, IsMysteryReward = mystery }) };
            foreach (JToken action in actions)
            {
                MailboxMessage message = new MailboxMessage { MessageGuid = Guid.NewGuid(), TemplateId = template, Timestamp = DateTime.UtcNow, Gift = GiftOf(player, action) };
                events.Add(Stamp(new MailboxMessageReceived { Message = message }));
            }
            if (index + 1 == items.Count)
            {
                events.Add(Stamp(new MonthlyLoginBoardCompleted()));
            }
            Append(player, events);
            return new LoginRewardsResponse { StatusCode = 200, Changes = new UserProfileAggregateChanges { Events = events, ServerStreamVersion = player.Events.Count } };
        }

        // Experience is granted as level progress, converted with the content's level thresholds.
        private Gift GiftOf(Player player, JToken action)
        {
            int amount = (int)action["amount"];
            switch ((string)action["action_type"])
            {
                case "energy": return new Gift { Type = GiftType.Energy, Quantity = amount };
                case "hard_currency": return new Gift { Type = GiftType.HardCurrency, Quantity = amount };
                case "soft_currency": return new Gift { Type = GiftType.SoftCurrency, Quantity = amount };
                case "potion": return new Gift { Type = GiftType.Potion, Id = (string)action["potion"], Quantity = amount };
                case "potion_ingredient": return new Gift { Type = GiftType.PotionIngredient, Id = (string)action["potion_ingredient"], Quantity = amount };
                case "experience":
                    List<int> thresholds = Content.Settings("player_xp_settings")["level_thresholds"].Select(t => (int)t).ToList();
                    return new Gift { Type = GiftType.LevelProgress, Quantity = LevelProgressConverter.ConvertXpToLevelProgress(player.Snapshot.LevelProgress, amount, thresholds).Progress };
            }
            return new Gift { Type = GiftType.None, Quantity = amount };
        }
    }
}
