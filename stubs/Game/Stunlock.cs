// Stand-in for the game studio's core types: prefab and asset GUIDs, and the localization table
// (filled by whoever plays the game's part).
using System;
using System.Collections.Generic;

namespace Stunlock.Core
{
    public struct PrefabGUID : IEquatable<PrefabGUID>
    {
        public int GuidHash;

        public PrefabGUID(int guidHash) => GuidHash = guidHash;

        public bool Equals(PrefabGUID other) => GuidHash == other.GuidHash;
        public override bool Equals(object obj) => obj is PrefabGUID other && Equals(other);
        public override int GetHashCode() => GuidHash;
    }

    public struct AssetGuid : IEquatable<AssetGuid>
    {
        private Guid _guid;

        public static AssetGuid FromString(string text) => new() { _guid = Guid.Parse(text) };

        public bool Equals(AssetGuid other) => _guid == other._guid;
        public override bool Equals(object obj) => obj is AssetGuid other && Equals(other);
        public override int GetHashCode() => _guid.GetHashCode();
    }
}

namespace Stunlock.Localization
{
    public static class Localization
    {
        public static Dictionary<Stunlock.Core.AssetGuid, string> LocalizedStrings { get; } = new();
    }
}
