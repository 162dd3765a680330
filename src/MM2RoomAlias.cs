using System;
using UnityEngine;

namespace Moonmail2
{
    // Readable room aliases. The alias is a pure function of the room code plus the
    // seat, 16 prefixes × 24 roles = 384 aliases, so collisions are expected and
    // aliases are for display only; the seat term keeps the seats of one room from
    // sharing an alias.
    public static class MM2RoomAlias
    {
        static readonly string[] Prefixes =
        {
            "Lunar", "Comet", "Nova", "Solar", "Astro", "Orbit", "Star", "Cosmic",
            "Meteor", "Nebula", "Saturn", "Rocket", "Venus", "Pluto", "Mars", "Ion"
        };
        static readonly string[] Roles =
        {
            "Scout", "Runner", "Pilot", "Courier", "Rover", "Ranger", "Cadet", "Captain",
            "Skipper", "Hopper", "Seeker", "Walker", "Rider", "Porter", "Driver", "Sender",
            "Keeper", "Guide", "Mapper", "Miner", "Guard", "Scribe", "Chief", "Warden"
        };

        public static string For(string roomId) { return ForSeat(roomId, 0); }

        // FNV-1a over the normalized code plus a per-seat offset, so each seat of the
        // same code gets a distinct alias.
        public static string ForSeat(string roomId, int seat)
        {
            string id = MM2OnlineCode.Normalize(roomId);
            // An unusable code or a seat outside 0..3 yields the fixed fallback text.
            if (id == null || seat < 0 || seat > 3) return "Room unavailable";
            uint hash = 2166136261u;
            // 32-bit FNV-1a; the uint multiply wraps modulo 2^32 in the default unchecked context.
            foreach (char c in id) { hash ^= c; hash *= 16777619u; }
            // Seat offsets 0, 97, 194 and 291 are distinct modulo 384, so seats 0..3 of one code
            // never share an alias.
            uint pair = (hash % (uint)(Prefixes.Length * Roles.Length)
                + (uint)seat * 97u) % (uint)(Prefixes.Length * Roles.Length);
            // The remainder picks the prefix and the quotient the role: pair 100 gives prefix 4
            // and role 6.
            return Prefixes[pair % (uint)Prefixes.Length] + " " + Roles[pair / (uint)Prefixes.Length % (uint)Roles.Length];
        }
    }

    // One open room as listed by the server.
    [Serializable]
    public sealed class MM2OpenRoom
    {
        public string code;
        public string display;
        public int players;
        public int capacity;
        public long createdAt;
        public long expiresAt;
    }

    // The server's open-room list reply.
    [Serializable]
    public sealed class MM2OpenRoomList
    {
        public bool ok;
        public int protocol;
        public int refreshAfterMs;
        public int retryAfterMs;
        public long now;
        public string error;
        public MM2OpenRoom[] rooms;
    }
}
