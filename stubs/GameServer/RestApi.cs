// Part of the stand-in for the game's servers: the REST API (…/api/v1/, DRF style, read off the
// game's RestApi class) and the avatar images (GET /{userId}/{size}, S3 style, read off AvatarClient).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace CarGame.GameServer
{
    /// <summary>
    /// Answers each HTTP request in one of two ways, after reading its whole body: a path under the
    /// API prefix is split into unescaped segments and matched in Route against fixed patterns,
    /// while any other path goes to HandleAvatar, which serves a stored JPEG for GET or HEAD. Each
    /// API request runs under store.Sync, so noting the client build from the User-Agent, the token
    /// lookup and every change to records and store.Save happen as one step. An exception becomes a
    /// 500 detail reply. Every route except user creation and sign-in first needs an Authorization
    /// header of the form "Token &lt;token&gt;". Errors come in two JSON shapes, {"detail": text}
    /// and {field: [text]} with status 400, and handlers whose changes other users must learn of
    /// save the store and then push notifications through NotificationServer to the users involved.
    /// </summary>
    public sealed class RestApiHandler
    {
        private const string ApiPrefix = "/api/v1/";
        private static readonly Regex UserAgentBuild = new Regex(@"^RaceDay/\S* \((\d+);");
        private static readonly Regex UsernameCharacters = new Regex(@"^[\w.@+-]+$");

        private readonly Store store;
        private readonly NotificationServer notifications;
        private readonly Logger log;
        private readonly ServerOptions options;
        private readonly Func<int> ianPort;

        public RestApiHandler(Store store, NotificationServer notifications, Logger log, ServerOptions options, Func<int> ianPort)
        {
            this.store = store;
            this.notifications = notifications;
            this.log = log;
            this.options = options;
            this.ianPort = ianPort;
        }

        /// <summary>A reply: status and a JSON body (null for none).</summary>
        private sealed class Reply
        {
            public int Status;
            public JsonNode Body;

            public Reply(int status, JsonNode body)
            {
                Status = status;
                Body = body;
            }
        }

        public async Task Handle(HttpContext context)
        {
            HttpRequest request = context.Request;
            string target = context.Features.Get<IHttpRequestFeature>().RawTarget ?? request.Path.Value;
            int queryStart = target.IndexOf('?');
            string path = queryStart < 0 ? target : target.Substring(0, queryStart);
            var body = new MemoryStream();
            await request.Body.CopyToAsync(body);

            if (!path.StartsWith(ApiPrefix, StringComparison.Ordinal))
            {
                int status = await HandleAvatar(context, path);
                log.Line("AVATAR " + request.Method + " " + target + " -> " + status);
                return;
            }

            Reply reply;
            try
            {
                string[] segments = path.Substring(ApiPrefix.Length).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                lock (store.Sync)
                {
                    NoteClientBuild(request.Headers.UserAgent.ToString());
                    reply = Route(request, segments, body.ToArray());
                }
            }
            catch (Exception e)
            {
                log.Line("REST error: " + e);
                reply = Detail(500, "Server error.");
            }

            context.Response.StatusCode = reply.Status;
            if (reply.Body != null)
            {
                // Exactly "application/json": RestApi.GetUserErrorMessage reads error bodies only then.
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(reply.Body.ToJsonString(), Encoding.UTF8);
            }
            log.Line("REST " + request.Method + " " + target + " -> " + reply.Status);
        }

        private Reply Route(HttpRequest request, string[] s, byte[] body)
        {
            string method = request.Method;
            if (s is ["users"])
            {
                return method == "POST" ? CreateUser(ParseBody(body)) : NotAllowed(method);
            }
            if (s is ["auth-token"])
            {
                return method == "POST" ? Login(ParseBody(body)) : NotAllowed(method);
            }

            UserRecord me = Authenticate(request);
            if (me == null)
            {
                return Detail(401, "Invalid token.");
            }
            switch (s)
            {
                case ["users", "me"]:
                    return method == "GET" ? Ok(MeJson(me)) : method == "PUT" ? UpdateMe(me, ParseBody(body)) : NotAllowed(method);
                case ["users", "me", "presence"]:
                    return method == "PUT" ? SetPresence(me, ParseBody(body)) : NotAllowed(method);
                case ["users", "me", "settings"]:
                    return method == "GET" ? Ok(SettingsJson(me)) : method == "PUT" ? UpdateSettings(me, ParseBody(body)) : NotAllowed(method);
                case ["users", "me", "devices"]:
                    return method == "POST" ? AddDevice(me, ParseBody(body)) : NotAllowed(method);
                case ["users", "me", "devices", var registrationId]:
                    return method == "DELETE" ? DeleteDevice(me, registrationId) : NotAllowed(method);
                case ["users", "me", "avatar"]:
                    return method == "POST" ? UploadAvatar(me, request.ContentType, body) : NotAllowed(method);
                case ["lobbyservers"]:
                    return method == "GET" ? Ok(new JsonArray(new JsonObject { ["hostname"] = options.LobbyHost })) : NotAllowed(method);
                case ["ian", "server"]:
                    return method == "GET" ? Ok(new JsonObject { ["server"] = options.IanHost + ":" + ianPort() }) : NotAllowed(method);
                case ["leaderboard", var type, var level]:
                    return method == "GET" ? Leaderboard(me, type, level, request.Query["length"].ToString()) : NotAllowed(method);
                case ["friends"]:
                    return method == "GET" ? Ok(new JsonArray(store.FriendsOf(me).Select(f => (JsonNode)Store.UserJson(f)).ToArray())) : NotAllowed(method);
                case ["friends", var friendId]:
                    return method == "DELETE" ? DeleteFriend(me, friendId) : NotAllowed(method);
                case ["friendrequests"]:
                    return method == "GET" ? Ok(new JsonArray(FriendRequestsOf(me).Select(r => (JsonNode)store.FriendRequestJson(r)).ToArray()))
                        : method == "POST" ? SendFriendRequest(me, ParseBody(body)) : NotAllowed(method);
                case ["friendrequests", var requestId]:
                    return method == "PUT" ? AnswerFriendRequest(me, requestId, ParseBody(body))
                        : method == "DELETE" ? DeleteFriendRequest(me, requestId) : NotAllowed(method);
                case ["invitations"]:
                    return method == "POST" ? Invite(me, ParseBody(body)) : NotAllowed(method);
                case ["invitations", var lobbyKey]:
                    return method == "DELETE" ? DeleteAllInvitations(me, lobbyKey) : NotAllowed(method);
                case ["invitations", var lobbyKey, var userId]:
                    return method == "DELETE" ? DeleteInvitation(me, lobbyKey, userId)
                        : method == "PUT" ? AnswerInvitation(me, lobbyKey, userId, ParseBody(body)) : NotAllowed(method);
                case ["combined"]:
                    return method == "GET" ? Ok(Combined(me)) : NotAllowed(method);
                case ["xp", "transactions"]:
                    return method == "POST" ? AddXp(me, ParseBody(body)) : NotAllowed(method);
                case ["xp", "balance"]:
                    return method == "GET" ? Ok(new JsonObject { ["amount"] = me.ExperiencePoints }) : NotAllowed(method);
                default:
                    return Detail(404, "Not found");
            }
        }

        // Users and sign-in

        private Reply CreateUser(JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            string password = Text(body, "password");
            if (string.IsNullOrEmpty(password))
            {
                return Field("password", password == null ? "This field is required." : "This field may not be blank.");
            }
            string username = Text(body, "username");
            if (username != null)
            {
                Reply invalid = CheckUsername(username, null);
                if (invalid != null)
                {
                    return invalid;
                }
            }
            UserRecord user = store.CreateUser(username, password);
            store.Save();
            return new Reply(201, new JsonObject { ["id"] = user.Id, ["username"] = user.Username, ["token"] = user.Token });
        }

        private Reply Login(JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            string username = Text(body, "username");
            string password = Text(body, "password");
            if (string.IsNullOrEmpty(username))
            {
                return Field("username", "This field is required.");
            }
            if (string.IsNullOrEmpty(password))
            {
                return Field("password", "This field is required.");
            }
            UserRecord user = store.FindUserByName(username);
            if (user == null || !store.CheckPassword(user, password))
            {
                // RestApi.GetUserErrorMessage turns exactly this text with 400 into "wrong username or password".
                return Field("non_field_errors", "Unable to log in with provided credentials.");
            }
            return Ok(new JsonObject { ["token"] = user.Token, ["id"] = user.Id });
        }

        private UserRecord Authenticate(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Token ", StringComparison.Ordinal))
            {
                return null;
            }
            return store.FindUserByToken(header.Substring("Token ".Length).Trim());
        }

        private static JsonObject MeJson(UserRecord me)
        {
            return new JsonObject { ["id"] = me.Id, ["username"] = me.Username, ["email"] = me.Email };
        }

        private Reply UpdateMe(UserRecord me, JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            string username = Text(body, "username");
            string password = Text(body, "password");
            string email = Text(body, "email");
            if (username != null)
            {
                Reply invalid = CheckUsername(username, me);
                if (invalid != null)
                {
                    return invalid;
                }
            }
            if (password != null && password.Length == 0)
            {
                return Field("password", "This field may not be blank.");
            }
            if (!string.IsNullOrEmpty(email) && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                return Field("email", "Enter a valid email address.");
            }
            if (username != null)
            {
                me.Username = username;
            }
            if (password != null)
            {
                store.SetPassword(me, password);
            }
            if (body.ContainsKey("email"))
            {
                me.Email = email ?? "";
            }
            store.Save();
            return Ok(MeJson(me));
        }

        private Reply CheckUsername(string username, UserRecord me)
        {
            if (username.Length == 0)
            {
                return Field("username", "This field may not be blank.");
            }
            if (username.Length > 150)
            {
                return Field("username", "Ensure this field has no more than 150 characters.");
            }
            if (!UsernameCharacters.IsMatch(username))
            {
                return Field("username", "Enter a valid username. This value may contain only letters, numbers, and @/./+/-/_ characters.");
            }
            UserRecord other = store.FindUserByName(username);
            if (other != null && other != me)
            {
                return Field("username", "A user with that username already exists.");
            }
            return null;
        }

        private Reply SetPresence(UserRecord me, JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            string status = Text(body, "status");
            if (status != "online" && status != "offline")
            {
                return Field("status", "\"" + status + "\" is not a valid choice.");
            }
            notifications.SetPresence(me, status);
            return Ok(new JsonObject { ["status"] = status });
        }

        // Settings and devices

        private static JsonObject SettingsJson(UserRecord me)
        {
            return new JsonObject
            {
                ["leaderboard_notifications"] = me.LeaderboardNotifications,
                ["friends_presence_notifications"] = me.FriendsPresenceNotifications
            };
        }

        /// <summary>The reply holds every setting, so it echoes the key that was sent with its bool.</summary>
        private Reply UpdateSettings(UserRecord me, JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            foreach (string key in new[] { "leaderboard_notifications", "friends_presence_notifications" })
            {
                if (!body.ContainsKey(key))
                {
                    continue;
                }
                JsonNode value = body[key];
                if (value == null || (value.GetValueKind() != JsonValueKind.True && value.GetValueKind() != JsonValueKind.False))
                {
                    return Field(key, "Must be a valid boolean.");
                }
                if (key == "leaderboard_notifications")
                {
                    me.LeaderboardNotifications = (bool)value;
                }
                else
                {
                    me.FriendsPresenceNotifications = (bool)value;
                }
            }
            store.Save();
            return Ok(SettingsJson(me));
        }

        private Reply AddDevice(UserRecord me, JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            string registrationId = Text(body, "registration_id");
            if (string.IsNullOrEmpty(registrationId))
            {
                return Field("registration_id", "This field is required.");
            }
            int type = body["type"] is JsonValue t && t.TryGetValue(out int number) ? number : 0;
            // A device belongs to one user: registering it moves it from any other account.
            foreach (UserRecord user in store.Data.Users)
            {
                user.Devices.RemoveAll(d => d.RegistrationId == registrationId);
            }
            me.Devices.Add(new DeviceRecord { RegistrationId = registrationId, Type = type });
            store.Save();
            return new Reply(201, new JsonObject { ["registration_id"] = registrationId, ["type"] = type });
        }

        private Reply DeleteDevice(UserRecord me, string registrationId)
        {
            if (me.Devices.RemoveAll(d => d.RegistrationId == registrationId) == 0)
            {
                return Detail(404, "Not found");
            }
            store.Save();
            return new Reply(204, null);
        }

        // Avatars

        /// <summary>Takes the part named "image" of the multipart body and keeps it as the user's JPEG.</summary>
        private Reply UploadAvatar(UserRecord me, string contentType, byte[] body)
        {
            contentType = contentType ?? "";
            Match boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?");
            if (!contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) || !boundary.Success)
            {
                return Detail(415, "Unsupported media type \"" + contentType + "\" in request.");
            }
            byte[] image = FindMultipartPart(body, boundary.Groups[1].Value, "image");
            if (image == null || image.Length == 0)
            {
                return Field("image", "No file was submitted.");
            }
            File.WriteAllBytes(store.AvatarPath(me.Id), image);
            DateTime now = DateTime.UtcNow;
            me.AvatarModified = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            store.Save();
            return Ok(new JsonObject { ["user_id"] = me.Id, ["size"] = image.Length, ["modified"] = me.AvatarModified.Value.ToString("R", CultureInfo.InvariantCulture) });
        }

        private static byte[] FindMultipartPart(byte[] body, string boundary, string name)
        {
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int position = IndexOf(body, delimiter, 0);
            while (position >= 0)
            {
                int headersStart = position + delimiter.Length;
                int contentStart = IndexOf(body, headerEnd, headersStart);
                if (contentStart < 0)
                {
                    return null;
                }
                string headers = Encoding.UTF8.GetString(body, headersStart, contentStart - headersStart);
                contentStart += headerEnd.Length;
                int next = IndexOf(body, delimiter, contentStart);
                if (next < 0)
                {
                    return null;
                }
                // The part's content ends with the CRLF before the next delimiter.
                int contentEnd = next >= 2 && body[next - 2] == '\r' && body[next - 1] == '\n' ? next - 2 : next;
                if (Regex.IsMatch(headers, "Content-Disposition:[^\r\n]*\\bname=\"" + Regex.Escape(name) + "\"", RegexOptions.IgnoreCase))
                {
                    return body.AsSpan(contentStart, contentEnd - contentStart).ToArray();
                }
                position = next;
            }
            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            int found = data.AsSpan(start).IndexOf(pattern);
            return found < 0 ? -1 : start + found;
        }

        /// <summary>
        /// GET /{userId}/{size}: the uploaded JPEG (at every size: it is not scaled) with
        /// Last-Modified and x-amz-meta-moderated: yes; 304 when If-Modified-Since is not older;
        /// 403 when there is none, as S3 answers.
        /// </summary>
        private async Task<int> HandleAvatar(HttpContext context, string path)
        {
            HttpResponse response = context.Response;
            string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (context.Request.Method != "GET" && context.Request.Method != "HEAD")
            {
                response.StatusCode = 405;
                return 405;
            }
            DateTime? modified = null;
            string file = null;
            int userId;
            int size;
            if (segments.Length == 2 && int.TryParse(segments[0], out userId) && int.TryParse(segments[1], out size) && (size == 64 || size == 128 || size == 256 || size == 512))
            {
                lock (store.Sync)
                {
                    UserRecord user = store.FindUser(userId);
                    if (user != null && user.AvatarModified != null && File.Exists(store.AvatarPath(userId)))
                    {
                        modified = user.AvatarModified;
                        file = store.AvatarPath(userId);
                    }
                }
            }
            if (file == null)
            {
                response.StatusCode = 403;
                response.ContentType = "application/xml";
                await response.WriteAsync("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Error><Code>AccessDenied</Code><Message>Access Denied</Message></Error>");
                return 403;
            }
            response.Headers["Last-Modified"] = modified.Value.ToString("R", CultureInfo.InvariantCulture);
            response.Headers["x-amz-meta-moderated"] = "yes";
            DateTime since;
            string ifModifiedSince = context.Request.Headers.IfModifiedSince.ToString();
            if (DateTime.TryParseExact(ifModifiedSince, "R", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out since)
                && modified.Value <= since)
            {
                response.StatusCode = 304;
                return 304;
            }
            byte[] image = await File.ReadAllBytesAsync(file);
            response.StatusCode = 200;
            response.ContentType = "image/jpeg";
            response.ContentLength = image.Length;
            if (context.Request.Method == "GET")
            {
                await response.Body.WriteAsync(image);
            }
            return 200;
        }

        // Leaderboards

        /// <summary>
        /// Each player's best time on the level, fastest first (equal times: the one driven first):
        /// global = all times, weekly = since Monday 00:00 UTC, friends = the player and friends.
        /// </summary>
        private Reply Leaderboard(UserRecord me, string type, string level, string lengthText)
        {
            DateTime since = DateTime.MinValue;
            HashSet<int> users = null;
            switch (type)
            {
                case "global":
                    break;
                case "weekly":
                    DateTime today = DateTime.UtcNow.Date;
                    since = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                    break;
                case "friends":
                    users = new HashSet<int>(me.Friends) { me.Id };
                    break;
                default:
                    return Detail(404, "Not found");
            }
            int length;
            if (!int.TryParse(lengthText, out length) || length < 1)
            {
                length = 10;
            }
            length = Math.Min(length, 100);
            List<RaceTimeRecord> best = store.BestTimes(level, since, users);
            var entries = new JsonArray();
            for (int i = 0; i < best.Count && i < length; i++)
            {
                UserRecord user = store.FindUser(best[i].UserId);
                entries.Add(new JsonObject
                {
                    ["position"] = i + 1,
                    ["user_id"] = best[i].UserId,
                    ["username"] = user == null ? "" : user.Username,
                    ["time"] = best[i].Time
                });
            }
            return Ok(new JsonObject { ["total_number_of_entries"] = best.Count, ["entries"] = entries });
        }

        // Friends and friend requests

        private List<FriendRequestRecord> FriendRequestsOf(UserRecord me)
        {
            return store.Data.FriendRequests.Where(r => r.IssuerId == me.Id || r.ReceiverId == me.Id).ToList();
        }

        private Reply DeleteFriend(UserRecord me, string friendId)
        {
            UserRecord friend = store.FindUser(friendId);
            if (friend == null || !store.AreFriends(me, friend))
            {
                return Detail(404, "Not found");
            }
            me.Friends.Remove(friend.Id);
            friend.Friends.Remove(me.Id);
            store.Save();
            // GameRequestsManager drops a friend whose presence is "offline".
            notifications.Push(friend.Id, new JsonObject { ["type"] = "friend_changed", ["user"] = GoneFriendJson(me) });
            notifications.Push(me.Id, new JsonObject { ["type"] = "friend_changed", ["user"] = GoneFriendJson(friend) });
            return new Reply(204, null);
        }

        private static JsonObject GoneFriendJson(UserRecord user)
        {
            return new JsonObject { ["id"] = user.Id, ["username"] = user.Username, ["presence"] = "offline" };
        }

        private Reply SendFriendRequest(UserRecord me, JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            string receiverName = Text(body, "receiver");
            if (string.IsNullOrEmpty(receiverName))
            {
                return Field("receiver", "This field is required.");
            }
            UserRecord receiver = store.FindUserByName(receiverName);
            if (receiver == null)
            {
                // AddFriendViewController matches this text.
                return Detail(404, "Not found");
            }
            if (receiver == me)
            {
                return Field("receiver", "You cannot send a friend request to yourself.");
            }
            if (store.AreFriends(me, receiver))
            {
                return Field("receiver", "You are already friends with " + receiver.Username + ".");
            }
            if (store.Data.FriendRequests.Any(r => r.IssuerId == me.Id && r.ReceiverId == receiver.Id))
            {
                // AddFriendViewController matches this text.
                return Detail(400, "Pending request");
            }
            FriendRequestRecord opposite = store.Data.FriendRequests.FirstOrDefault(r => r.IssuerId == receiver.Id && r.ReceiverId == me.Id);
            if (opposite != null)
            {
                // Both asked: the earlier request is accepted.
                JsonObject accepted = store.FriendRequestJson(opposite);
                BecomeFriends(opposite);
                accepted["accepted"] = true;
                return new Reply(201, accepted);
            }
            var request = new FriendRequestRecord { Id = store.Data.NextFriendRequestId++, IssuerId = me.Id, ReceiverId = receiver.Id };
            store.Data.FriendRequests.Add(request);
            store.Save();
            JsonObject json = store.FriendRequestJson(request);
            PushToBoth(request, new JsonObject { ["type"] = "friend_request_created", ["friend_request"] = json.DeepClone() });
            return new Reply(201, json);
        }

        private Reply AnswerFriendRequest(UserRecord me, string requestId, JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            FriendRequestRecord request = FindFriendRequest(requestId);
            if (request == null || request.ReceiverId != me.Id)
            {
                return Detail(404, "Not found");
            }
            JsonNode accepted = body["accepted"];
            if (accepted == null || (accepted.GetValueKind() != JsonValueKind.True && accepted.GetValueKind() != JsonValueKind.False))
            {
                return Field("accepted", "Must be a valid boolean.");
            }
            JsonObject json = store.FriendRequestJson(request);
            json["accepted"] = (bool)accepted;
            if ((bool)accepted)
            {
                BecomeFriends(request);
            }
            else
            {
                RemoveFriendRequest(request);
            }
            return Ok(json);
        }

        private Reply DeleteFriendRequest(UserRecord me, string requestId)
        {
            FriendRequestRecord request = FindFriendRequest(requestId);
            if (request == null || (request.ReceiverId != me.Id && request.IssuerId != me.Id))
            {
                return Detail(404, "Not found");
            }
            RemoveFriendRequest(request);
            return new Reply(204, null);
        }

        private FriendRequestRecord FindFriendRequest(string id)
        {
            int number;
            return int.TryParse(id, out number) ? store.Data.FriendRequests.FirstOrDefault(r => r.Id == number) : null;
        }

        private void RemoveFriendRequest(FriendRequestRecord request)
        {
            store.Data.FriendRequests.Remove(request);
            store.Save();
            PushToBoth(request, new JsonObject { ["type"] = "friend_request_deleted", ["friend_request"] = store.FriendRequestJson(request) });
        }

        private void BecomeFriends(FriendRequestRecord request)
        {
            UserRecord issuer = store.FindUser(request.IssuerId);
            UserRecord receiver = store.FindUser(request.ReceiverId);
            store.MakeFriends(issuer, receiver);
            RemoveFriendRequest(request);
            // To the issuer only: the receiver's game registers the friend itself when its accept succeeds.
            notifications.Push(issuer.Id, new JsonObject { ["type"] = "new_friend", ["user"] = Store.UserJson(receiver) });
        }

        private void PushToBoth(FriendRequestRecord request, JsonObject notification)
        {
            notifications.Push(request.ReceiverId, notification);
            notifications.Push(request.IssuerId, notification);
        }

        // Invitations

        private Reply Invite(UserRecord me, JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            string lobbyKey = Text(body, "lobby_key");
            string lobbyServer = Text(body, "lobby_server");
            string inviteeId = body["invitee"] == null ? null : body["invitee"].ToString();
            if (string.IsNullOrEmpty(lobbyKey))
            {
                return Field("lobby_key", "This field is required.");
            }
            if (string.IsNullOrEmpty(lobbyServer))
            {
                return Field("lobby_server", "This field is required.");
            }
            UserRecord invitee = store.FindUser(inviteeId);
            if (invitee == null)
            {
                return Field("invitee", "Invalid pk \"" + inviteeId + "\" - object does not exist.");
            }
            if (!store.AreFriends(me, invitee))
            {
                return Field("invitee", "You can only invite your friends.");
            }
            store.RemoveInvitations(i => i.LobbyKey == lobbyKey && i.InviteeId == invitee.Id);
            var invitation = new InvitationRecord { LobbyKey = lobbyKey, LobbyServer = lobbyServer, InviterId = me.Id, InviteeId = invitee.Id };
            store.Data.Invitations.Add(invitation);
            store.Save();
            JsonObject json = store.InvitationJson(invitation);
            notifications.Push(invitee.Id, new JsonObject { ["type"] = "invitation_changed", ["invitation"] = json.DeepClone() });
            return new Reply(201, json);
        }

        private Reply DeleteInvitation(UserRecord me, string lobbyKey, string userId)
        {
            UserRecord invitee = store.FindUser(userId);
            InvitationRecord invitation = invitee == null ? null
                : store.Data.Invitations.FirstOrDefault(i => i.LobbyKey == lobbyKey && i.InviteeId == invitee.Id && (i.InviterId == me.Id || i.InviteeId == me.Id));
            if (invitation == null)
            {
                // The game's CancelInvite takes 400 as "already gone".
                return Detail(400, "No such invitation.");
            }
            store.RemoveInvitations(i => i == invitation);
            store.Save();
            PushInvitationDeleted(invitation);
            return new Reply(204, null);
        }

        private Reply DeleteAllInvitations(UserRecord me, string lobbyKey)
        {
            List<InvitationRecord> removed = store.RemoveInvitations(i => i.LobbyKey == lobbyKey && i.InviterId == me.Id);
            store.Save();
            foreach (InvitationRecord invitation in removed)
            {
                PushInvitationDeleted(invitation);
            }
            return new Reply(204, null);
        }

        private void PushInvitationDeleted(InvitationRecord invitation)
        {
            PushInvitationDeleted(store, notifications, invitation);
        }

        /// <summary>invitation_deleted goes to both: the invitee drops it, the inviter unticks the friend.</summary>
        public static void PushInvitationDeleted(Store store, NotificationServer notifications, InvitationRecord invitation)
        {
            var notification = new JsonObject { ["type"] = "invitation_deleted", ["invitation"] = store.InvitationJson(invitation) };
            notifications.Push(invitation.InviteeId, notification);
            notifications.Push(invitation.InviterId, notification);
        }

        private Reply AnswerInvitation(UserRecord me, string lobbyKey, string userId, JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            if (userId != me.Id.ToString(CultureInfo.InvariantCulture))
            {
                return Detail(403, "You do not have permission to perform this action.");
            }
            InvitationRecord invitation = store.Data.Invitations.FirstOrDefault(i => i.LobbyKey == lobbyKey && i.InviteeId == me.Id);
            if (invitation == null)
            {
                return Detail(404, "Not found");
            }
            string state = Text(body, "state");
            if (state != "accepted" && state != "rejected")
            {
                return Field("state", "\"" + state + "\" is not a valid choice.");
            }
            invitation.State = state;
            store.Save();
            JsonObject json = store.InvitationJson(invitation);
            // Only the inviter is told: the invitee's GameRequestsManager would take the
            // invitation as a new one.
            notifications.Push(invitation.InviterId, new JsonObject { ["type"] = "invitation_changed", ["invitation"] = json.DeepClone() });
            return Ok(json);
        }

        // Combined and XP

        private JsonObject Combined(UserRecord me)
        {
            return new JsonObject
            {
                ["friend_requests"] = new JsonArray(FriendRequestsOf(me).Select(r => (JsonNode)store.FriendRequestJson(r)).ToArray()),
                ["invitations"] = new JsonArray(store.Data.Invitations.Where(i => i.InviteeId == me.Id && i.State == "pending").Select(i => (JsonNode)store.InvitationJson(i)).ToArray()),
                ["user_info"] = new JsonObject { ["username"] = me.Username, ["email"] = me.Email },
                ["user_settings"] = SettingsJson(me),
                ["friends"] = new JsonArray(store.FriendsOf(me).Select(f => (JsonNode)Store.UserJson(f)).ToArray()),
                ["version_info"] = new JsonObject
                {
                    ["required_client_version"] = options.RequiredClientVersion,
                    ["newest_client_version"] = Math.Max(options.RequiredClientVersion, store.Data.NewestClientBuild)
                }
            };
        }

        /// <summary>Counts a transaction once per token: a repeated token changes nothing.</summary>
        private Reply AddXp(UserRecord me, JsonObject body)
        {
            if (body == null)
            {
                return ParseError();
            }
            int amount;
            if (!(body["amount"] is JsonValue value) || value.GetValueKind() != JsonValueKind.Number || !value.TryGetValue(out amount))
            {
                return Field("amount", "A valid integer is required.");
            }
            if (amount < 0)
            {
                return Field("amount", "Ensure this value is greater than or equal to 0.");
            }
            string token = Text(body, "token");
            if (string.IsNullOrEmpty(token))
            {
                return Field("token", "This field is required.");
            }
            bool counted = me.XpTokens.Contains(token);
            if (!counted)
            {
                me.XpTokens.Add(token);
                me.ExperiencePoints += amount;
                store.Save();
            }
            return new Reply(counted ? 200 : 201, new JsonObject { ["amount"] = amount, ["token"] = token, ["balance"] = me.ExperiencePoints });
        }

        private void NoteClientBuild(string userAgent)
        {
            Match match = UserAgentBuild.Match(userAgent ?? "");
            int build;
            if (match.Success && int.TryParse(match.Groups[1].Value, out build) && build > store.Data.NewestClientBuild)
            {
                store.Data.NewestClientBuild = build;
                store.Save();
            }
        }

        // Helpers

        private static JsonObject ParseBody(byte[] body)
        {
            if (body.Length == 0)
            {
                return new JsonObject();
            }
            try
            {
                return JsonNode.Parse(body) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string Text(JsonObject body, string key)
        {
            JsonNode node = body[key];
            if (node == null)
            {
                return null;
            }
            return node.GetValueKind() == JsonValueKind.String ? (string)node : node.ToJsonString();
        }

        private static Reply Ok(JsonNode body)
        {
            return new Reply(200, body);
        }

        private static Reply Detail(int status, string text)
        {
            return new Reply(status, new JsonObject { ["detail"] = text });
        }

        private static Reply Field(string field, string text)
        {
            return new Reply(400, new JsonObject { [field] = new JsonArray(text) });
        }

        private static Reply NotAllowed(string method)
        {
            return Detail(405, "Method \"" + method + "\" not allowed.");
        }

        private static Reply ParseError()
        {
            return Detail(400, "JSON parse error - the body must be a JSON object.");
        }
    }
}
