/*
 * Stores a player's hair, helmet and beard offsets as nine float fields on that player's network
 * ZDO and reads them back, so the offsets travel with the object's synced data. Push writes all
 * three vectors at once, while ReadHair, ReadHelm and ReadBeard each rebuild one vector. Every
 * method does nothing, or returns zero, when the player has no network view or ZDO.
 */
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// Per-player hair, helmet and beard offsets in ZDO.
    /// </summary>
    internal static class OffsetSync
    {
        /// <summary>
        /// Each axis has its own int key, hashed once when the type initializes, so the writer and
        /// the readers always look up identical keys.
        /// </summary>
        private static readonly int _keyHairX  = Hash("BTFixes_HairX");
        private static readonly int _keyHairY  = Hash("BTFixes_HairY");
        private static readonly int _keyHairZ  = Hash("BTFixes_HairZ");
        private static readonly int _keyHelmX  = Hash("BTFixes_HelmX");
        private static readonly int _keyHelmY  = Hash("BTFixes_HelmY");
        private static readonly int _keyHelmZ  = Hash("BTFixes_HelmZ");
        private static readonly int _keyBeardX = Hash("BTFixes_BeardX");
        private static readonly int _keyBeardY = Hash("BTFixes_BeardY");
        private static readonly int _keyBeardZ = Hash("BTFixes_BeardZ");

        /// <summary>
        /// Runs two multiply-by-33-and-XOR accumulators seeded with 5381, one over even-index
        /// characters and one over odd-index characters, stopping at the string's end or at a '\0';
        /// unchecked int arithmetic wraps on overflow.
        /// </summary>
        private static int Hash(string str)
        {
            int even = 5381; int odd = even;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                even = ((even << 5) + even) ^ str[i];
                // With an odd length such as "abc", the loop folds 'c' into the even accumulator
                // and breaks, so it never reads past the end.
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                odd  = ((odd << 5) + odd) ^ str[i + 1];
            }
            return even + (odd * 1566083941);
        }

        internal static void Push(Humanoid player, Vector3 hairOffset, Vector3 helmOffset,
                                  Vector3 beardOffset)
        {
            ZDO zdo = player.m_nview?.GetZDO();
            if (zdo == null) return;
            zdo.Set(_keyHairX, hairOffset.x);  zdo.Set(_keyHairY, hairOffset.y);  zdo.Set(_keyHairZ, hairOffset.z);
            zdo.Set(_keyHelmX, helmOffset.x);  zdo.Set(_keyHelmY, helmOffset.y);  zdo.Set(_keyHelmZ, helmOffset.z);
            zdo.Set(_keyBeardX, beardOffset.x); zdo.Set(_keyBeardY, beardOffset.y); zdo.Set(_keyBeardZ, beardOffset.z);
        }

        internal static Vector3 ReadHair(Humanoid player)
        {
            ZDO zdo = player.m_nview?.GetZDO();
            // A missing ZDO gives the same zero vector as unset keys, which default to 0f.
            if (zdo == null) return Vector3.zero;
            return new Vector3(
                zdo.GetFloat(_keyHairX, 0f),
                zdo.GetFloat(_keyHairY, 0f),
                zdo.GetFloat(_keyHairZ, 0f));
        }

        internal static Vector3 ReadHelm(Humanoid player)
        {
            ZDO zdo = player.m_nview?.GetZDO();
            if (zdo == null) return Vector3.zero;
            return new Vector3(
                zdo.GetFloat(_keyHelmX, 0f),
                zdo.GetFloat(_keyHelmY, 0f),
                zdo.GetFloat(_keyHelmZ, 0f));
        }

        // An unset beard offset falls back to the hair offset.
        internal static Vector3 ReadBeard(Humanoid player)
        {
            ZDO zdo = player.m_nview?.GetZDO();
            if (zdo == null) return Vector3.zero;
            // Each missing beard axis falls back to its own hair axis, so setting only the beard Y
            // key yields (hair.x, beardY, hair.z).
            Vector3 hair = ReadHair(player);
            return new Vector3(
                zdo.GetFloat(_keyBeardX, hair.x),
                zdo.GetFloat(_keyBeardY, hair.y),
                zdo.GetFloat(_keyBeardZ, hair.z));
        }
    }
}
