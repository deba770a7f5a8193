/*
 * Converts between item prefab names and their stable-hash ids for VisEquipment data; 0 and the
 * empty string both mean no item.
 */
using System.Reflection;
using UnityEngine;

namespace BeastTribesFixesMod
{
    internal static class VisItem
    {
        public static int Hash(string prefabName)
        {
            return string.IsNullOrEmpty(prefabName) ? 0 : prefabName.GetStableHashCode();
        }

        public static int ReadHash(FieldInfo field, VisEquipment vis)
        {
            if (field == null || vis == null) return 0;

            object raw;
            try { raw = field.GetValue(vis); }
            catch { return 0; }

            // The field may hold either a hash or a prefab name, and both come back as a hash; any
            // other value, or a failed read, gives 0.
            switch (raw)
            {
                case int h:    return h;
                case string s: return Hash(s);
                default:       return 0;
            }
        }

        public static string Name(int hash)
        {
            if (hash == 0) return "";
            ObjectDB db = ObjectDB.instance;
            if (db == null) return "";
            GameObject prefab = null;
            try { prefab = db.GetItemPrefab(hash); }
            catch {  }
            return prefab != null ? prefab.name : "";
        }
    }
}
