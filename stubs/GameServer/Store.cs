// Part of the stand-in for the game's servers: the state (users, tokens, friends, friend requests,
// invitations, devices, settings, avatars, XP and race times), kept in a JSON file between runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CarGame.GameServer
{
    public sealed class UserRecord
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; } = "";
        public string PasswordSalt { get; set; }
        public string PasswordHash { get; set; }
        public string Token { get; set; }
        /// <summary>"online" or "offline"; not kept between runs (everyone starts offline).</summary>
        public string Presence { get; set; } = "offline";
        public bool LeaderboardNotifications { get; set; } = true;
        public bool FriendsPresenceNotifications { get; set; } = true;
        public List<int> Friends { get; set; } = new List<int>();
        public List<DeviceRecord> Devices { get; set; } = new List<DeviceRecord>();
        public int ExperiencePoints { get; set; }
        /// <summary>The tokens of the XP transactions already counted.</summary>
        public List<string> XpTokens { get; set; } = new List<string>();
        /// <summary>When the avatar was uploaded (whole seconds, UTC); null when there is none.</summary>
        public DateTime? AvatarModified { get; set; }
    }

    public sealed class DeviceRecord
    {
        public string RegistrationId { get; set; }
        public int Type { get; set; }
    }

    public sealed class FriendRequestRecord
    {
        public int Id { get; set; }
        public int IssuerId { get; set; }
        public int ReceiverId { get; set; }
    }

    public sealed class InvitationRecord
    {
        public string LobbyKey { get; set; }
        public string LobbyServer { get; set; }
        public int InviterId { get; set; }
        public int InviteeId { get; set; }
        /// <summary>"pending", "accepted" or "rejected".</summary>
        public string State { get; set; } = "pending";
    }

    public sealed class RaceTimeRecord
    {
        public int UserId { get; set; }
        public string Level { get; set; }
        public double Time { get; set; }
        public DateTime At { get; set; }
    }

    public sealed class StoreData
    {
        public int NextUserId { get; set; } = 1;
        public int NextFriendRequestId { get; set; } = 1;
        /// <summary>The highest build number seen in a client's User-Agent (newest_client_version).</summary>
        public int NewestClientBuild { get; set; }
        public List<UserRecord> Users { get; set; } = new List<UserRecord>();
        public List<FriendRequestRecord> FriendRequests { get; set; } = new List<FriendRequestRecord>();
        public List<InvitationRecord> Invitations { get; set; } = new List<InvitationRecord>();
        public List<RaceTimeRecord> RaceTimes { get; set; } = new List<RaceTimeRecord>();
    }

    /// <summary>
    /// All state, guarded by one lock (Sync) that callers hold around every read and change;
    /// Save writes it to DataDirectory/state.json, avatars are DataDirectory/avatars/{id}.jpg.
    /// </summary>
    public sealed class Store
    {
        public readonly object Sync = new object();
        private static readonly JsonSerializerOptions FileFormat = new JsonSerializerOptions { WriteIndented = true };
        private readonly string statePath;
        private readonly string avatarDirectory;
        private readonly Logger log;

        public Store(string dataDirectory, Logger log)
        {
            this.log = log;
            Directory.CreateDirectory(dataDirectory);
            statePath = Path.Combine(dataDirectory, "state.json");
            avatarDirectory = Path.Combine(dataDirectory, "avatars");
            Directory.CreateDirectory(avatarDirectory);
            if (File.Exists(statePath))
            {
                Data = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(statePath), FileFormat) ?? new StoreData();
                foreach (UserRecord user in Data.Users)
                {
                    user.Presence = "offline";
                }
                log.Line("Store: loaded " + Data.Users.Count + " users from " + Path.GetFullPath(statePath));
            }
            else
            {
                Data = new StoreData();
            }
        }

        public StoreData Data { get; }

        public void Save()
        {
            string temporary = statePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(Data, FileFormat));
            File.Move(temporary, statePath, true);
        }

        public string AvatarPath(int userId)
        {
            return Path.Combine(avatarDirectory, userId + ".jpg");
        }

        public UserRecord FindUser(int id)
        {
            return Data.Users.FirstOrDefault(u => u.Id == id);
        }

        public UserRecord FindUser(string id)
        {
            int number;
            return int.TryParse(id, out number) ? FindUser(number) : null;
        }

        public UserRecord FindUserByToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            return Data.Users.FirstOrDefault(u => u.Token == token);
        }

        /// <summary>Usernames are unique regardless of letter case.</summary>
        public UserRecord FindUserByName(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                return null;
            }
            return Data.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
        }

        public UserRecord CreateUser(string username, string password)
        {
            var user = new UserRecord
            {
                Id = Data.NextUserId++,
                Username = username ?? GenerateUsername(),
                Token = NewToken(20)
            };
            SetPassword(user, password);
            Data.Users.Add(user);
            return user;
        }

        public void SetPassword(UserRecord user, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            user.PasswordSalt = Convert.ToBase64String(salt);
            user.PasswordHash = Convert.ToBase64String(HashPassword(password, salt));
        }

        public bool CheckPassword(UserRecord user, string password)
        {
            if (password == null || user.PasswordSalt == null)
            {
                return false;
            }
            byte[] hash = HashPassword(password, Convert.FromBase64String(user.PasswordSalt));
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(user.PasswordHash));
        }

        /// <summary>A free name such as "player4821".</summary>
        public string GenerateUsername()
        {
            for (int digits = 4; ; digits++)
            {
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    int low = (int)Math.Pow(10, digits - 1);
                    string name = "player" + RandomNumberGenerator.GetInt32(low, low * 10);
                    if (FindUserByName(name) == null)
                    {
                        return name;
                    }
                }
            }
        }

        /// <summary>A random lowercase hex string of the given number of bytes.</summary>
        public static string NewToken(int bytes)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        }

        public bool AreFriends(UserRecord a, UserRecord b)
        {
            return a.Friends.Contains(b.Id);
        }

        public List<UserRecord> FriendsOf(UserRecord user)
        {
            return user.Friends.Select(FindUser).Where(u => u != null).OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public void MakeFriends(UserRecord a, UserRecord b)
        {
            if (!a.Friends.Contains(b.Id))
            {
                a.Friends.Add(b.Id);
            }
            if (!b.Friends.Contains(a.Id))
            {
                b.Friends.Add(a.Id);
            }
        }

        /// <summary>Removes the matching invitations and returns them.</summary>
        public List<InvitationRecord> RemoveInvitations(Func<InvitationRecord, bool> match)
        {
            List<InvitationRecord> removed = Data.Invitations.Where(match).ToList();
            Data.Invitations.RemoveAll(i => removed.Contains(i));
            return removed;
        }

        /// <summary>Keeps a race time and tells whether it beat the user's best time on that level.</summary>
        public bool AddRaceTime(int userId, string level, double time, DateTime at)
        {
            double best = Data.RaceTimes.Where(r => r.UserId == userId && r.Level == level).Select(r => r.Time).DefaultIfEmpty(double.MaxValue).Min();
            Data.RaceTimes.Add(new RaceTimeRecord { UserId = userId, Level = level, Time = time, At = at });
            return time < best;
        }

        /// <summary>
        /// Each user's best time on the level since the given moment, among the given users (all
        /// when null), fastest first; equal times in the order they were driven.
        /// </summary>
        public List<RaceTimeRecord> BestTimes(string level, DateTime since, HashSet<int> users)
        {
            return Data.RaceTimes
                .Where(r => r.Level == level && r.At >= since && (users == null || users.Contains(r.UserId)))
                .GroupBy(r => r.UserId)
                .Select(g => g.OrderBy(r => r.Time).ThenBy(r => r.At).First())
                .OrderBy(r => r.Time).ThenBy(r => r.At).ThenBy(r => r.UserId)
                .ToList();
        }

        // JSON shapes shared by the REST API, the IAN pushes and the lobby server. Ids are numbers.

        public static JsonObject UserJson(UserRecord user)
        {
            return new JsonObject { ["id"] = user.Id, ["username"] = user.Username, ["presence"] = user.Presence };
        }

        public JsonObject FriendRequestJson(FriendRequestRecord request)
        {
            UserRecord issuer = FindUser(request.IssuerId);
            UserRecord receiver = FindUser(request.ReceiverId);
            return new JsonObject
            {
                ["id"] = request.Id,
                ["issuer"] = new JsonObject { ["id"] = request.IssuerId, ["username"] = issuer == null ? null : issuer.Username },
                ["receiver"] = new JsonObject { ["id"] = request.ReceiverId, ["username"] = receiver == null ? null : receiver.Username }
            };
        }

        public JsonObject InvitationJson(InvitationRecord invitation)
        {
            UserRecord inviter = FindUser(invitation.InviterId);
            UserRecord invitee = FindUser(invitation.InviteeId);
            return new JsonObject
            {
                ["lobby_key"] = invitation.LobbyKey,
                ["lobby_server"] = invitation.LobbyServer,
                ["state"] = invitation.State,
                ["inviter"] = inviter == null ? new JsonObject { ["id"] = invitation.InviterId } : UserJson(inviter),
                ["invitee"] = invitee == null ? new JsonObject { ["id"] = invitation.InviteeId } : UserJson(invitee)
            };
        }

        private static byte[] HashPassword(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);
        }
    }
}
