/*
 * Shares each player's placed building pieces with the other members of a Steam lobby, and shows
 * theirs as local copies. Update drives everything on a timer. It encodes the local layout with
 * Build and sends it in chunks through lobby chat with Send. It reads new chat entries with Poll,
 * reassembles chunks per sender and per send in Take, then turns a finished layout into
 * GameObjects with Spawn. The static dictionaries Views and Partial hold all the shared state.
 * Rebuild flattens every sender's pieces into All and bumps Placement.Version, while Clear and
 * Reset tear everything down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace HouseBuilder
{
    /// <summary>
    /// Lightweight structure sharing. Each client already simulates its own
    /// buildings, so we never send the things themselves - just where each one
    /// is. Short positional strings, sent as separate lobby chat messages.
    ///
    /// Larger layouts are split into several parts. Each part carries its
    /// index and the total count, so lost or out-of-order parts just cost a
    /// frame.
    /// </summary>
    internal static class CoopMirror
    {
        /// <summary>
        /// One sender's currently displayed layout. Payload is kept so an identical resend only
        /// refreshes At (the last receive time) instead of respawning every piece.
        /// </summary>
        private sealed class Shown
        {
            public string Payload;
            public readonly List<Placement.Placed> Pieces = new List<Placement.Placed>();
            public float At;
        }

        /// <summary>
        /// Keyed by the sender's Steam id. DevFake uses key 1 and DevTake uses a fixed fake id.
        /// </summary>
        private static readonly Dictionary<ulong, Shown> Views =
            new Dictionary<ulong, Shown>();

        private const string Tag = "wkm|";
        /// <summary>
        /// Chunk size in characters per chat message, so a 7000-character layout goes out as
        /// (7000+2999)/3000 = 3 messages of 3000, 3000 and 1000.
        /// </summary>
        private const int Chunk = 3000;
        /// <summary>
        /// Only used by Take to cap the accepted part count at 150000/3000+1 = 51.
        /// </summary>
        private const int MaxPayload = 150000;
        /// <summary>
        /// Resend (30 s) is well under Timeout (75 s). A peer's copy therefore expires only after
        /// about two consecutive periodic resends fail to arrive.
        /// </summary>
        private const float Resend = 30f;
        private const float Timeout = 75f;
        private static string Key { get { return "hbp"; } }

        /// <summary>
        /// Incomplete chunk sets, keyed by "senderId/sessionSeq", with one slot per part index that
        /// stays null until that part arrives.
        /// </summary>
        private static readonly Dictionary<string, string[]> Partial =
            new Dictionary<string, string[]>();
        /// <summary>
        /// Six random hex characters chosen once per process, so sequence numbers from an earlier
        /// run of the game never collide with the current run's keys.
        /// </summary>
        private static readonly string Session =
            Guid.NewGuid().ToString("N").Substring(0, 6);

        private static string _published;
        private static float _nextBuild, _resendAt, _nextPoll;
        private static int _seq;
        private static ulong _pollLobby;
        private static int _nextChat;
        /// <summary>
        /// Receive buffer of 8192 bytes, allocated once and reused by every Poll.
        /// </summary>
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> _buf;

        // ----- membership -----

        private static ulong LobbyId()
        {
            try
            {
                // Any interop failure or missing lobby yields 0, which callers treat as "not in a
                // lobby".
                var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Networking.Lobby>.Instance;
                if (lobby == null) return 0;
                ulong id = lobby.LobbyID;
                // When the Lobby's own id is 0, the underlying Steam lobby service's id is tried
                // as a fallback.
                if (id != 0) return id;
                var s = lobby._lobbyService
                    ?.TryCast<Il2CppScheduleOne.Networking.SteamLobbyService>();
                return s != null ? s._lobbyID : 0;
            }
            catch { return 0; }
        }

        private static bool InLobby(out ulong lobby)
        {
            lobby = LobbyId();
            if (lobby == 0) return false;
            try
            {
                var id = new Il2CppSteamworks.CSteamID { m_SteamID = lobby };
                // Needs at least two members, so a solo lobby counts as no lobby and nothing is
                // sent or shown.
                return Il2CppSteamworks.SteamMatchmaking.GetNumLobbyMembers(id) > 1;
            }
            catch { return false; }
        }

        private static ulong Me()
        {
            try { return Il2CppSteamworks.SteamUser.GetSteamID().m_SteamID; }
            catch { return 0; }
        }

        // ----- the loop -----

        public static void Update()
        {
            ulong lobby;
            if (!InLobby(out lobby))
            {
                // Leaving the lobby removes every remote copy. Nulling _published makes the first
                // Update after rejoining send immediately, because any built string then differs
                // from null.
                if (Views.Count > 0) Clear();
                _published = null;
                return;
            }

            float now = Time.unscaledTime;
            ulong me = Me();

            if (now >= _nextBuild)
            {
                _nextBuild = now + 1.5f;
                string payload = Build();
                // Sends on any layout change, and otherwise re-sends the unchanged layout every 30
                // s as a keep-alive for peers' timeouts.
                if (payload != _published || now >= _resendAt)
                {
                    _published = payload;
                    _resendAt = now + Resend;
                    Send(lobby, payload);
                }
            }

            if (now >= _nextPoll)
            {
                _nextPoll = now + 0.25f;
                Poll(lobby, me, now);

                // Expired ids are collected first and removed afterwards, because removing from
                // Views while enumerating it would throw.
                List<ulong> stale = null;
                foreach (var kv in Views)
                {
                    if (now - kv.Value.At > Timeout)
                    {
                        if (stale == null) stale = new List<ulong>();
                        stale.Add(kv.Key);
                    }
                }
                if (stale != null)
                {
                    foreach (ulong s in stale)
                    {
                        Destroy(Views[s]);
                        Views.Remove(s);
                    }
                    Rebuild();
                }
            }
        }

        // Menu and disconnect paths - nothing we client-spawned may survive.
        public static void Reset()
        {
            // Zeroing the timers makes the next Update build and poll at once. Setting _pollLobby
            // to 0 makes Poll treat the next lobby as new.
            Clear();
            Partial.Clear();
            _published = null;
            _nextBuild = _resendAt = _nextPoll = 0f;
            _pollLobby = 0;
            _nextChat = 0;
        }

        // ----- network primitives -----

        private static void Send(ulong lobby, string payload)
        {
            try
            {
                // Every send gets a fresh sequence number, so its parts form a new Partial key on
                // receivers.
                _seq++;
                // Math.Max keeps an empty layout at one message with an empty part. Receivers then
                // replace that sender's view with nothing.
                int total = Math.Max(1, (payload.Length + Chunk - 1) / Chunk);
                for (int i = 0; i < total; i++)
                {
                    string part = payload.Length == 0
                        ? ""
                        : payload.Substring(i * Chunk, Math.Min(Chunk, payload.Length - i * Chunk));
                    // Header is Tag, Key, then Session and seq joined with no separator (for
                    // example "a1b2c3" + "12"), part index and total, each followed by '|'.
                    string msg = Tag + Key + "|" + Session
                               + _seq.ToString(CultureInfo.InvariantCulture) + "|"
                               + i.ToString(CultureInfo.InvariantCulture) + "|"
                               + total.ToString(CultureInfo.InvariantCulture) + "|"
                               + part;
                    // A NUL terminator is appended and counted in the length; Poll strips trailing
                    // zeros again.
                    byte[] bytes = Encoding.UTF8.GetBytes(msg + "\0");
                    var id = new Il2CppSteamworks.CSteamID { m_SteamID = lobby };
                    Il2CppSteamworks.SteamMatchmaking.SendLobbyChatMsg(
                        id, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(bytes), bytes.Length);
                }
            }
            catch { }
        }

        private static void Poll(ulong lobby, ulong me, float t)
        {
            // Chat entry indices belong to one lobby, so a new lobby restarts reading at entry 0
            // and drops half-collected parts.
            if (lobby != _pollLobby)
            {
                _pollLobby = lobby;
                _nextChat = 0;
                Partial.Clear();
            }

            try
            {
                if (_buf == null)
                    _buf = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(8192);

                var sid = new Il2CppSteamworks.CSteamID { m_SteamID = lobby };
                // Reads at most 80 entries per poll (every 0.25 s); any backlog carries over
                // through _nextChat.
                for (int guard = 0; guard < 80; guard++)
                {
                    Il2CppSteamworks.CSteamID from;
                    var eType = default(Il2CppSteamworks.EChatEntryType);
                    int size = Il2CppSteamworks.SteamMatchmaking.GetLobbyChatEntry(sid, _nextChat, out from, _buf, 8192, out eType);
                    // A size of 0 or less means there is no entry at _nextChat yet, so the index
                    // is not advanced.
                    if (size <= 0) break;
                    _nextChat++;

                    // Anything shorter than Tag plus Key plus two separators cannot hold a full
                    // header.
                    if (size < Tag.Length + Key.Length + 2) continue;
                    // Compares the first four raw bytes with Tag's characters before any string is
                    // built, so unrelated chat is skipped cheaply.
                    if (_buf[0] != 'w' || _buf[1] != 'k' || _buf[2] != 'm' || _buf[3] != '|') continue;

                    ulong who = from.m_SteamID;
                    if (who == me) continue;

                    // Copies into a managed array so Encoding can decode it; only the first size
                    // bytes belong to this entry.
                    var arr = new byte[size];
                    for (int i = 0; i < size; i++) arr[i] = _buf[i];

                    int end = size;
                    while (end > 0 && arr[end - 1] == 0) end--;
                    string msg = Encoding.UTF8.GetString(arr, 0, end);
                    Take(who, msg, t);
                }
            }
            catch { }
        }

        // wkm|key|session+seq|part|total|content.
        // Sender steam id + session+seq as the key means each new send is
        // collected separately, so an old preview's parts never pile in under
        // a new layout.
        private static void Take(ulong from, string msg, float t)
        {
            // Splitting into at most 6 fields keeps any further '|' inside the content field.
            string[] p = msg.Split(new[] { '|' }, 6);
            if (p.Length < 6 || p[1] != Key) return;

            int idx, total;
            if (!int.TryParse(p[3], out idx) || !int.TryParse(p[4], out total)) return;
            // Rejects part counts outside 1..51 and indices outside 0..total-1 before any array is
            // allocated.
            if (total <= 0 || total > MaxPayload / Chunk + 1 || idx < 0 || idx >= total) return;

            string key = from.ToString(CultureInfo.InvariantCulture) + "/" + p[2];
            string[] buf;
            // A mismatched total under the same key restarts the collection with a fresh array.
            if (!Partial.TryGetValue(key, out buf) || buf.Length != total)
            {
                buf = new string[total];
                Partial[key] = buf;
            }
            buf[idx] = p[5];
            // Returns until every slot is filled; the order in which parts arrive does not matter.
            foreach (string x in buf) if (x == null) return;

            Partial.Remove(key);
            string payload = string.Concat(buf);

            Shown cur;
            if (Views.TryGetValue(from, out cur))
            {
                // An unchanged layout only renews the timeout, so periodic resends don't respawn
                // objects.
                if (cur.Payload == payload) { cur.At = t; return; }
                Destroy(cur);
            }

            cur = new Shown { Payload = payload, At = t };
            Views[from] = cur;
            Spawn(cur, payload);
            Rebuild();

            // Parts of older previews of their own build are useless now.
            List<string> stale = null;
            string prefix = from.ToString(CultureInfo.InvariantCulture) + "/";
            foreach (string k in Partial.Keys)
                if (k.StartsWith(prefix, StringComparison.Ordinal))
                {
                    if (stale == null) stale = new List<string>();
                    stale.Add(k);
                }
            if (stale != null) foreach (string k in stale) Partial.Remove(k);
        }

        // ----- encode / decode -----

        // id;x,y,z;qx,qy,qz,qw;closed;channel~ - world position and rotation
        // of each placed piece.
        private static string Build()
        {
            // Pieces are joined with '~' and fields with ';', for example
            // "id;1.5,0,-2.25;0,0.7071,0,0.7071;1;3".
            var sb = new StringBuilder();
            foreach (Placement.Placed q in Placement.All)
            {
                try
                {
                    // Pieces lacking an object, spec or template are skipped, and the try means
                    // one failing piece doesn't abort the whole layout.
                    if (q == null || q.Go == null || q.Spec == null || q.Spec.Template == null) continue;
                    Transform tr = q.Go.transform;
                    Vector3 v = tr.position;
                    Quaternion r = tr.rotation;
                    if (sb.Length > 0) sb.Append('~');
                    sb.Append(q.Spec.Id).Append(';');
                    // Positions are rounded to 3 decimals and rotation components to 4, which
                    // keeps each piece's text short.
                    Num(sb, v.x, 3); sb.Append(','); Num(sb, v.y, 3); sb.Append(','); Num(sb, v.z, 3); sb.Append(';');
                    Num(sb, r.x, 4); sb.Append(','); Num(sb, r.y, 4); sb.Append(',');
                    Num(sb, r.z, 4); sb.Append(','); Num(sb, r.w, 4); sb.Append(';');
                    sb.Append(q.Closed ? '1' : '0').Append(';');
                    sb.Append(q.Channel.ToString(CultureInfo.InvariantCulture));
                }
                catch { }
            }
            return sb.ToString();
        }

        private static void Spawn(Shown shown, string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            foreach (string line in payload.Split('~'))
            {
                try
                {
                    string[] f = line.Split(';');
                    // Id, position and rotation are required. Closed and channel are optional,
                    // defaulting to false and 0.
                    if (f.Length < 3) continue;
                    ItemSpec spec = Catalog.Get(f[0]);
                    // Ids missing from this client's Catalog are skipped.
                    if (spec == null || spec.Template == null) continue;

                    var go = UnityEngine.Object.Instantiate(spec.Template);
                    // The "HB_Mirror_" prefix is what lets IsMirror recognise these objects and
                    // their children.
                    go.name = "HB_Mirror_" + spec.Id;
                    // Detached to the scene root, so the world pose set next is the final pose.
                    go.transform.SetParent(null, false);
                    go.transform.SetPositionAndRotation(Vec(f[1]), Rot(f[2]));
                    go.SetActive(true);

                    int ch; var placed = new Placement.Placed
                    {
                        Go = go, Spec = spec,
                        Closed = f.Length > 3 && f[3] == "1",
                        Channel = f.Length > 4 && int.TryParse(f[4], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out ch) ? ch : 0,
                        Mirror = true,
                    };
                    shown.Pieces.Add(placed);
                }
                catch { }
            }
        }

        // True if the object or any of its parents has "Mirror_" in its name.
        internal static bool IsMirror(GameObject go)
        {
            var t = go != null ? go.transform : null;
            while (t != null)
            {
                // Substring test, so any ancestor whose name contains the text marks the object. A
                // null object returns false.
                if ((t.name ?? "").Contains("Mirror_")) return true;
                t = t.parent;
            }
            return false;
        }

        // Exercises the whole apply path with a payload of a chosen length,
        // under a fake sender id, without needing a second Steam account.
        // "mine" -> the local layout as built.
        // Returns how many copies came out.
        internal static string DevTake(string payload)
        {
            const ulong FakeId = 76561190000000002UL;
            Shown cur;
            // The old fake view is removed first; otherwise an identical payload would only
            // refresh its time and not respawn.
            if (Views.TryGetValue(FakeId, out cur)) { Destroy(cur); Views.Remove(FakeId); }

            if (payload == "mine") payload = Build();
            int total = Math.Max(1, (payload.Length + Chunk - 1) / Chunk);
            for (int i = 0; i < total; i++)
            {
                string part = payload.Length == 0 ? ""
                    : payload.Substring(i * Chunk, Math.Min(Chunk, payload.Length - i * Chunk));
                // The time is pushed 100000 s ahead, so now - At stays negative and the Update
                // timeout leaves this view alone.
                Take(FakeId, Tag + Key + "|dev1|" + i + "|" + total + "|" + part, Time.unscaledTime + 100000f);
            }
            return "copies " + (Views.TryGetValue(FakeId, out cur) ? cur.Pieces.Count : 0)
                 + " from " + payload.Length + " chars";
        }

        private static void Num(StringBuilder sb, float v, int dp = 2)
        {
            // Invariant culture keeps '.' as the decimal mark, so ',' and ';' stay unambiguous
            // separators and P can parse the text back.
            sb.Append(Math.Round(v, dp).ToString(CultureInfo.InvariantCulture));
        }

        private static Vector3 Vec(string s)
        {
            string[] a = s.Split(',');
            return new Vector3(P(a, 0), P(a, 1), P(a, 2));
        }

        private static Quaternion Rot(string s)
        {
            string[] a = s.Split(',');
            // Rounded components no longer form an exact unit quaternion, so they are renormalised
            // here. For (0, 0.7071, 0, 0.7071) the length is about 0.99998.
            var q = new Quaternion(P(a, 0), P(a, 1), P(a, 2), P(a, 3));
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // Written as !(m > ...) so that NaN, as well as near-zero length, falls back to
            // identity.
            if (!(m > 0.0001f)) return Quaternion.identity;
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        private static float P(string[] a, int i)
        {
            float v;
            // A missing or unparsable component becomes 0 and never throws.
            return i < a.Length && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        // ----- bookkeeping -----

        private static void Destroy(Shown s)
        {
            // Each destroy has its own try so one failure doesn't leave the remaining objects
            // alive. Callers still remove the entry from Views.
            foreach (Placement.Placed q in s.Pieces)
            {
                try { if (q.Go != null) UnityEngine.Object.Destroy(q.Go); }
                catch { }
            }
            s.Pieces.Clear();
        }

        private static void Clear()
        {
            bool had = Views.Count > 0;
            foreach (var kv in Views) Destroy(kv.Value);
            Views.Clear();
            AllMirrors.Clear();
            // Version is bumped only when copies actually existed, so an idle Clear signals no
            // change.
            if (had) Placement.Version++;
        }

        private static readonly List<Placement.Placed> AllMirrors = new List<Placement.Placed>();

        private static void Rebuild()
        {
            // Rebuilt from scratch after every change to Views. All returns this same list
            // instance, so callers see it change in place.
            AllMirrors.Clear();
            foreach (Shown s in Views.Values) AllMirrors.AddRange(s.Pieces);
            Placement.Version++;
        }

        public static List<Placement.Placed> All { get { return AllMirrors; } }

        // Shows the local build as though someone else had sent it,
        // offset so it isn't on top of your own. For eyeballing the render
        // without a second player.
        public static string DevFake(float dx, float dz)
        {
            string p = Build();
            if (p.Length == 0) return "nothing built";
            var parts = p.Split('~');
            var sb = new System.Text.StringBuilder();
            foreach (string line in parts)
            {
                string[] f = line.Split(';');
                // Only the x and z offset is applied; height is kept. The shifted position is
                // written unrounded.
                Vector3 v = Vec(f[1]) + new Vector3(dx, 0f, dz);
                f[1] = v.x.ToString(CultureInfo.InvariantCulture) + "," + v.y.ToString(CultureInfo.InvariantCulture) + "," + v.z.ToString(CultureInfo.InvariantCulture);
                if (sb.Length > 0) sb.Append('~');
                sb.Append(string.Join(";", f));
            }
            Shown prev;
            // Uses 1 as the fake sender id; At stays at its default of 0.
            if (Views.TryGetValue(1, out prev)) Destroy(prev);
            var shown = new Shown { Payload = sb.ToString() };
            Views[1] = shown;
            Spawn(shown, shown.Payload);
            Rebuild();
            return "fake copies " + shown.Pieces.Count;
        }
    }
}
