/*
 * Shares the props placed by the local player with the other members of a Steam lobby, and shows
 * each member's props as local copies. Update drives the work. Every 1.5 s it turns active,
 * off-ship placements into a text payload and sends it as lobby chat chunks if the payload changed
 * or the resend time is due. Every 0.25 s it reads new chat entries, puts chunks back together by
 * sender and message id, and spawns template copies for each finished payload. A sender's copies
 * are replaced when its payload changes and removed after 40 s of silence, and all copies are
 * cleared when the player is no longer sharing a lobby with anyone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;

namespace ZenroLix
{
    internal static class CoopMirror
    {
        /// <summary>
        /// Poll checks the first four received bytes against these characters, so the two must
        /// match.
        /// </summary>
        private const string Tag = "wkm|";
        /// <summary>
        /// This is the number of payload characters in each chat message. Take accepts at most 8
        /// parts, which is 20800 characters, so MaxPayload keeps Build below that limit.
        /// </summary>
        private const int Chunk = 2600;
        private const int MaxPayload = 20000;
        /// <summary>
        /// Both values are seconds of unscaled time.
        /// </summary>
        private const float Resend = 12f;
        private const float Timeout = 40f;

        /// <summary>
        /// Holds the last complete payload from one sender, when it last arrived, and the objects
        /// spawned from it.
        /// </summary>
        private sealed class Shown
        {
            public string Payload;
            public float At;
            public readonly List<GameObject> Gos = new List<GameObject>();
        }

        private static readonly Dictionary<ulong, Shown> Views = new Dictionary<ulong, Shown>();
        /// <summary>
        /// Holds incomplete messages keyed "sender/messageId". Each slot stays null until that
        /// chunk arrives.
        /// </summary>
        private static readonly Dictionary<string, string[]> Partial = new Dictionary<string, string[]>();
        /// <summary>
        /// Six random hex characters go in front of _seq, so two runs that each count _seq from the
        /// start produce different message ids.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 6);
        /// <summary>
        /// Take drops messages whose second field differs from this, so only peers with the same
        /// prefix are read.
        /// </summary>
        private static string Key => Kit.Prefix ?? "x";

        /// <summary>
        /// Tries Lobby.LobbyID first, then the Steam lobby service's id when that is zero. The
        /// result is 0 when there is no lobby or any lookup throws.
        /// </summary>
        private static ulong LobbyId()
        {
            try
            {
                var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
                if (lobby == null) return 0UL;
                var l = lobby.LobbyID;
                return l != 0UL ? l : (lobby._lobbyService?.TryCast<SteamLobbyService>()?._lobbyID ?? 0UL);
            }
            catch { return 0UL; }
        }

        /// <summary>
        /// Returns true only when another member is present, so a solo lobby neither sends nor
        /// polls.
        /// </summary>
        private static bool InLobby(out ulong lobby)
        {
            lobby = LobbyId();
            if (lobby == 0UL) return false;
            try { return SteamMatchmaking.GetNumLobbyMembers(new CSteamID { m_SteamID = lobby }) > 1; }
            catch { return false; }
        }

        /// <summary>
        /// Poll uses this to skip the player's own messages, which the lobby chat echoes back.
        /// </summary>
        private static ulong Me()
        {
            try { return SteamUser.GetSteamID().m_SteamID; }
            catch { return 0UL; }
        }

        public static void Update()
        {
            if (!InLobby(out var lobby))
            {
                // Forgetting _published makes the first build after rejoining go out at once,
                // because Build never returns null.
                if (Views.Count > 0) Clear();
                _published = null;
                return;
            }
            float t = Time.unscaledTime;
            ulong me = Me();
            if (t >= _nextBuild)
            {
                _nextBuild = t + 1.5f;
                string payload = Build();
                // The periodic resend reaches members who joined late or lost a chunk, and it
                // refreshes their 40 s timeout.
                if (payload != _published || t >= _resendAt)
                {
                    _published = payload;
                    _resendAt = t + Resend;
                    Send(lobby, payload);
                }
            }
            if (t >= _nextPoll)
            {
                _nextPoll = t + 0.25f;
                Poll(lobby, me, t);
                // Expired senders are collected first because removing from Views while looping
                // over it would throw.
                List<ulong> gone = null;
                foreach (var pair in Views)
                    if (t - pair.Value.At > Timeout) { gone ??= new List<ulong>(); gone.Add(pair.Key); }
                if (gone != null) foreach (var id in gone) { Destroy(Views[id]); Views.Remove(id); }
            }
        }

        public static void Reset()
        {
            // Clear only drops the copies, so half-received messages are discarded here
            // separately.
            Clear(); Partial.Clear();
            _published = null; _nextPoll = _resendAt = _nextBuild = 0f;
            _pollLobby = 0UL; _nextChat = 0;
        }

        // ----- transport: lobby chat messages -----
        private static void Send(ulong lobby, string payload)
        {
            try
            {
                _seq++;
                // Ceiling division: 6000 characters give 3 parts. An empty payload still sends one
                // empty part, and the receiver then destroys that sender's copies.
                int parts = Math.Max(1, (payload.Length + Chunk - 1) / Chunk);
                for (int i = 0; i < parts; i++)
                {
                    // The fields are tag, key, message id, part index, part count and chunk text.
                    // For part 2 of 6000 characters, Substring(5200, min(2600, 800)) takes the
                    // last 800.
                    string body = Tag + Key + "|" + Session + _seq.ToString(CultureInfo.InvariantCulture)
                        + "|" + i.ToString(CultureInfo.InvariantCulture) + "|" + parts.ToString(CultureInfo.InvariantCulture)
                        + "|" + (payload.Length == 0 ? "" : payload.Substring(i * Chunk, Math.Min(Chunk, payload.Length - i * Chunk)));
                    // Poll strips the trailing zero bytes again before decoding.
                    var text = body + "\0";
                    var bytes = Encoding.UTF8.GetBytes(text);
                    SteamMatchmaking.SendLobbyChatMsg(
                        new CSteamID { m_SteamID = lobby }, new Il2CppStructArray<byte>(bytes), bytes.Length);
                }
            }
            catch { }
        }

        /// <summary>
        /// If the lobby changes, the chat index restarts at 0 and partial messages are dropped.
        /// </summary>
        private static ulong _pollLobby;
        private static int _nextChat;              // next chat index to look at, per lobby
        /// <summary>
        /// One 8192-byte buffer is reused for every read.
        /// </summary>
        private static Il2CppStructArray<byte> _buf;

        private static void Poll(ulong lobby, ulong me, float t)
        {
            if (lobby != _pollLobby)
            { _pollLobby = lobby; _nextChat = 0; Partial.Clear(); }
            try
            {
                if (_buf == null) _buf = new Il2CppStructArray<byte>(8192);
                var sid = new CSteamID { m_SteamID = lobby };
                // At most 80 entries are read per poll; any remaining entries wait for the next
                // tick.
                for (int guard = 0; guard < 80; guard++)
                {
                    int n = SteamMatchmaking.GetLobbyChatEntry(sid, _nextChat, out var from, _buf, 8192, out _);
                    if (n <= 0) break;
                    _nextChat++;
                    // A message shorter than the tag, the key and two separators cannot be one of
                    // ours.
                    if (n < Tag.Length + Key.Length + 2) continue;
                    if (_buf[0] != 'w' || _buf[1] != 'k' || _buf[2] != 'm' || _buf[3] != '|') continue;
                    if (from.m_SteamID == me) continue;
                    var raw = new byte[n];
                    for (int i = 0; i < n; i++) raw[i] = _buf[i];
                    int len = n;
                    while (len > 0 && raw[len - 1] == 0) len--;
                    Take(from.m_SteamID, Encoding.UTF8.GetString(raw, 0, len), t);
                }
            }
            catch { }
        }

        private static void Take(ulong from, string msg, float t)
        {
            // The limit of 6 keeps any '|' inside the chunk text within parts[5].
            var parts = msg.Split(new[] { '|' }, 6);
            if (parts.Length < 6 || parts[1] != Key) return;
            if (!int.TryParse(parts[3], out int idx) || !int.TryParse(parts[4], out int count)) return;
            // Requires 1 to 8 parts and an index inside that range.
            if (count <= 0 || count > 8 || idx < 0 || idx >= count) return;
            var key = from.ToString(CultureInfo.InvariantCulture) + "/" + parts[2];
            // A missing entry, or one with a different part count for the same key, starts a fresh
            // array.
            if (!Partial.TryGetValue(key, out var arr) || arr.Length != count) { arr = new string[count]; Partial[key] = arr; }
            arr[idx] = parts[5];
            // Returns until every slot is filled.
            foreach (var s in arr) if (s == null) return;
            Partial.Remove(key);
            string payload = string.Concat(arr);

            // A repeated identical payload only refreshes the time, so resends do not rebuild the
            // copies.
            if (Views.TryGetValue(from, out var shown) && shown.Payload == payload) { shown.At = t; return; }
            if (shown != null) Destroy(shown);
            shown = new Shown { Payload = payload, At = t };
            Views[from] = shown;
            Spawn(shown, payload);

            // Once a message completes, any other unfinished messages from the same sender are
            // discarded.
            List<string> gone = null;
            var pre = from.ToString(CultureInfo.InvariantCulture) + "/";
            foreach (var k in Partial.Keys)
                if (k.StartsWith(pre, StringComparison.Ordinal)) { gone ??= new List<string>(); gone.Add(k); }
            if (gone != null) foreach (var k in gone) Partial.Remove(k);
        }

        // ----- the picture -----
        private static string _published;
        private static float _nextBuild, _resendAt, _nextPoll;
        private static int _seq;

        /// <summary>
        /// Each record reads "id;x,y,z;qx,qy,qz,qw;sx,sy,sz" and records are joined with '~'. A
        /// position of 1.234 is written as "1.23". Null, on-ship, template-less and inactive
        /// placements are left out. A record that throws is skipped.
        /// </summary>
        private static string Build()
        {
            var sb = new StringBuilder();
            foreach (var p in Placement.All)
            {
                try
                {
                    if (p == null || p.Go == null || p.Spec == null) continue;
                    if (p.OnShip || p.Spec.Template == null) continue;
                    if (!p.Go.activeInHierarchy) continue;
                    var tr = p.Go.transform;
                    var pos = tr.position; var rot = tr.rotation; var sc = tr.lossyScale;
                    // two decimals for position, four for rotation, three for scale
                    var one = new StringBuilder();
                    one.Append(p.Spec.Id).Append(';');
                    Num(one, pos.x, 2); one.Append(','); Num(one, pos.y, 2); one.Append(','); Num(one, pos.z, 2); one.Append(';');
                    Num(one, rot.x, 4); one.Append(','); Num(one, rot.y, 4); one.Append(','); Num(one, rot.z, 4); one.Append(','); Num(one, rot.w, 4);
                    one.Append(';');
                    Num(one, sc.x, 3); one.Append(','); Num(one, sc.y, 3); one.Append(','); Num(one, sc.z, 3);
                    // The loop stops at the first record that would cross the limit, counting its
                    // separator, rather than skipping ahead.
                    if (sb.Length + one.Length + 1 > MaxPayload) break;   // never half a prop
                    if (sb.Length > 0) sb.Append('~');
                    sb.Append(one);
                }
                catch { }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Records with fewer than four fields, an unknown id or no template are skipped, and a
        /// record that throws does not stop the rest.
        /// </summary>
        private static void Spawn(Shown shown, string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            foreach (var rec in payload.Split('~'))
            {
                try
                {
                    var f = rec.Split(';');
                    if (f.Length < 4) continue;
                    var spec = Catalog.Get(f[0]);
                    if (spec == null || spec.Template == null) continue;
                    var go = UnityEngine.Object.Instantiate(spec.Template);
                    // IsMirror recognises copies by the "Mirror_" in this name.
                    go.name = Kit.Prefix + "Mirror_" + spec.Id;
                    // At the root, the sent world position and rotation apply directly, and the
                    // sent lossy scale can be used as the local scale.
                    go.transform.SetParent(null, false);
                    go.transform.SetPositionAndRotation(Vec(f[1]), Rot(f[2]));
                    var sc = Vec(f[3]);
                    // If any scale axis is 0.001 or less, the template's own scale is kept.
                    if (sc.x > 0.001f && sc.y > 0.001f && sc.z > 0.001f) go.transform.localScale = sc;
                    go.SetActive(true);
                    shown.Gos.Add(go);
                }
                catch { }
            }
        }

        // True for a mirrored copy or anything under one.
        internal static bool IsMirror(GameObject go)
        {
            // Walks up from the object through each parent to the root.
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                if ((t.name ?? "").Contains("Mirror_")) return true;
            return false;
        }

        // dev test hook
        internal static string DevTake(string payload)
        {
            // Feeds a payload through Take as if it came from a fixed sender. The arrival time is
            // set 100000 s ahead, so the 40 s timeout does not remove the copies. Passing "mine"
            // mirrors the local Build output.
            const ulong fake = 76561190000000002UL;
            if (Views.TryGetValue(fake, out var old)) { Destroy(old); Views.Remove(fake); }
            if (payload == "mine") payload = Build();
            int parts = Math.Max(1, (payload.Length + Chunk - 1) / Chunk);
            for (int i = 0; i < parts; i++)
                Take(fake, Tag + Key + "|dev1|" + i + "|" + parts + "|"
                    + (payload.Length == 0 ? "" : payload.Substring(i * Chunk, Math.Min(Chunk, payload.Length - i * Chunk))),
                    Time.unscaledTime + 100000f);
            return "copies " + (Views.TryGetValue(fake, out old) ? old.Gos.Count : 0) + " from " + payload.Length + " chars";
        }

        // ----- helpers -----
        private static void Num(StringBuilder sb, float v, int dp = 2)
            => sb.Append(Math.Round(v, dp).ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Missing or unparsable components become 0.
        /// </summary>
        private static Vector3 Vec(string s)
        {
            var p = s.Split(',');
            return new Vector3(P(p, 0), P(p, 1), P(p, 2));
        }

        /// <summary>
        /// Normalises the quaternion, since four-decimal rounding leaves its length slightly off 1.
        /// For example, (0,0,0,2) becomes (0,0,0,1), and all zeros become identity.
        /// </summary>
        private static Quaternion Rot(string s)
        {
            var p = s.Split(',');
            var q = new Quaternion(P(p, 0), P(p, 1), P(p, 2), P(p, 3));
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 0.0001f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }

        /// <summary>
        /// Parsing uses the invariant culture, so the '.' decimals written by Num parse in any
        /// locale.
        /// </summary>
        private static float P(string[] a, int i)
            => i < a.Length && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;

        /// <summary>
        /// Each object is destroyed in its own try, so one failure does not stop the rest. The
        /// Shown itself stays in Views.
        /// </summary>
        private static void Destroy(Shown s)
        {
            foreach (var go in s.Gos) { try { if (go != null) UnityEngine.Object.Destroy(go); } catch { } }
            s.Gos.Clear();
        }

        private static void Clear()
        {
            foreach (var pair in Views) Destroy(pair.Value);
            Views.Clear();
        }
    }
}
