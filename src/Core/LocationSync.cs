/*
 * Reads every location instance the game's ZoneSystem holds, through reflection, as pairs of
 * prefab name and position. These pairs are stored per world in a pipe-separated text file by
 * SaveExport and LoadExport, and packed into or unpacked from a compressed ZPackage by Build and
 * Parse. On load, the file header and the version at the start of the package are checked, so a
 * file for another world or a package of another version is rejected rather than misread. The two
 * RPC name constants are public for code that exchanges these packages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace LocationFinder.Core
{
    public static class LocationSync
    {
        public const string RpcRequest  = "TelmeRa_LF_RequestLocations";
        public const string RpcResponse = "TelmeRa_LF_Locations";

        /// <summary>
        /// Build writes FormatVersion first and Parse returns null for any other value; FileMagic
        /// is the first header field of every export file.
        /// </summary>
        private const int    FormatVersion = 1;
        private const string FileMagic     = "LF1";

        // strict→loose: the known field name first, then any dictionary of LocationInstance values
        private static FieldInfo FindLocationDictField()
        {
            const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo fi = typeof(ZoneSystem).GetField("m_locationInstances", BF);
            if (fi != null) return fi;
            // Fallback when the field has another name: the first instance field of a generic type
            // with two arguments whose second argument's type name contains LocationInstance.
            foreach (FieldInfo f in typeof(ZoneSystem).GetFields(BF))
            {
                Type t = f.FieldType;
                if (!t.IsGenericType) continue;
                Type[] ga = t.GetGenericArguments();
                if (ga.Length == 2 && ga[1].Name.Contains("LocationInstance"))
                    return f;
            }
            // A null here makes ReadFromZoneSystem return an empty list.
            return null;
        }

        /// <summary>(prefab, position) of every location instance the zone system holds.</summary>
        public static List<(string prefab, Vector3 pos)> ReadFromZoneSystem()
        {
            var result = new List<(string, Vector3)>();
            // Every failure path returns the empty list, never null, so callers only need to check
            // Count.
            if (ZoneSystem.instance == null) return result;

            FieldInfo dictField = FindLocationDictField();
            if (dictField == null) return result;

            var dict = dictField.GetValue(ZoneSystem.instance) as System.Collections.IDictionary;
            if (dict == null || dict.Count == 0) return result;

            FieldInfo locField = null, posField = null, prefabField = null;

            foreach (var value in dict.Values)
            {
                if (value == null) continue;
                // The member lookups run once, on the first non-null value, and are reused for all
                // later values, so every value is treated as the same type. GetField without
                // binding flags finds public fields only.
                if (locField == null)
                {
                    Type instType = value.GetType();
                    locField = instType.GetField("m_location");
                    posField = instType.GetField("m_position");
                    if (locField == null || posField == null) return result;
                }
                object loc = locField.GetValue(value);
                if (loc == null) continue;
                if (prefabField == null)
                    prefabField = loc.GetType().GetField("m_prefabName");
                // This is reached with prefabField null only on the first non-null location,
                // before anything was added, so it returns an empty list.
                if (prefabField == null) return result;
                string prefab = prefabField.GetValue(loc) as string;
                if (string.IsNullOrEmpty(prefab)) continue;
                // The cast unboxes the Vector3 that reflection returns as an object.
                result.Add((prefab, (Vector3)posField.GetValue(value)));
            }
            return result;
        }

        // One .txt per worldUid.
        public static string ExportPath(string dir, long worldUid)
        {
            // For example, worldUid 42 gives a file name ending in "world-42.txt".
            return Path.Combine(dir, "TelmeRa.LocationFinder.world-" + worldUid + ".txt");
        }

        // returns false (and writes nothing) if the existing file has the same worldUid and count
        public static bool SaveExport(string path, long worldUid, string worldName,
            List<(string prefab, Vector3 pos)> locations)
        {
            // Nothing is written for a null or empty list, so an existing export is never replaced
            // by an empty one.
            if (locations == null || locations.Count == 0) return false;

            if (File.Exists(path))
            {
                try
                {
                    using (var peek = new StreamReader(path))
                    {
                        string[] h = (peek.ReadLine() ?? "").Split('|');
                        // The header is "LF1|uid|name|count". Only uid and count are compared, so
                        // a changed list of the same length is not rewritten. Example: an existing
                        // header "LF1|42|Home|3120" with 3120 locations returns false.
                        if (h.Length >= 4 && h[0] == FileMagic
                            && h[1] == worldUid.ToString(CultureInfo.InvariantCulture)
                            && h[3] == locations.Count.ToString(CultureInfo.InvariantCulture))
                            return false;
                    }
                }
                catch { /* unreadable/partial — just overwrite */ }
            }

            // Capacity assumes about 40 characters per record plus room for the header.
            var sb = new StringBuilder(locations.Count * 40 + 128);
            // World names have '|' and newline replaced, so the header stays one line of four
            // fields.
            sb.Append(FileMagic).Append('|')
              .Append(worldUid.ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append((worldName ?? "").Replace('|', '_').Replace('\n', ' ')).Append('|')
              .Append(locations.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // "R" formatting with the invariant culture lets LoadExport parse back the same floats
            // whatever the locale's decimal separator.
            foreach (var l in locations)
                sb.Append(l.prefab).Append('|')
                  .Append(l.pos.x.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(l.pos.y.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(l.pos.z.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            File.WriteAllText(path, sb.ToString());
            return true;
        }

        /// <summary>non-null only if the magic and worldUid both match</summary>
        public static List<(string prefab, Vector3 pos)> LoadExport(string path, long worldUid,
            out string worldName)
        {
            worldName = null;
            if (!File.Exists(path)) return null;
            using (var sr = new StreamReader(path))
            {
                string[] h = (sr.ReadLine() ?? "").Split('|');
                // A wrong magic or another world's uid returns null. IO errors are not caught and
                // reach the caller.
                if (h.Length < 4 || h[0] != FileMagic) return null;
                if (h[1] != worldUid.ToString(CultureInfo.InvariantCulture)) return null;
                worldName = h[2];
                // The header count only pre-sizes the list, falling back to 1024 when it is
                // missing or not positive; the records actually read decide the result.
                int.TryParse(h[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count);
                var result = new List<(string prefab, Vector3 pos)>(count > 0 ? count : 1024);

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    string[] p = line.Split('|');
                    // Lines without exactly four fields are skipped, including any whose prefab
                    // name contains '|'.
                    if (p.Length != 4) continue;
                    // The non-short-circuit '|' runs all three parses; any failure skips the line.
                    if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) |
                        !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) |
                        !float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                        continue;
                    result.Add((p[0], new Vector3(x, y, z)));
                }
                return result;
            }
        }

        /// <summary>
        /// Builds the outer package: one compressed blob that contains a versioned,
        /// dictionary-coded stream of the locations.
        /// </summary>
        public static ZPackage Build(List<(string prefab, Vector3 pos)> locations)
        {
            // Dictionary-code the prefab names: a name table plus a small index per record.
            var names = new List<string>();
            // Indices follow first appearance: prefabs A, B, A give the name table [A, B] and
            // indices 0, 1, 0.
            var nameIndex = new Dictionary<string, int>();
            foreach (var l in locations)
            {
                if (!nameIndex.ContainsKey(l.prefab))
                {
                    nameIndex[l.prefab] = names.Count;
                    names.Add(l.prefab);
                }
            }

            var inner = new ZPackage();          // uncompressed payload lives inside the outer blob
            // Parse reads in exactly this order: version, name count, names, record count, then
            // per record an int index and three floats.
            inner.Write(FormatVersion);
            inner.Write(names.Count);
            foreach (string n in names) inner.Write(n);

            inner.Write(locations.Count);
            foreach (var l in locations)
            {
                inner.Write(nameIndex[l.prefab]);
                inner.Write(l.pos.x);
                inner.Write(l.pos.y);
                inner.Write(l.pos.z);
            }

            var outer = new ZPackage();
            // The whole inner package becomes one compressed blob inside the outer package.
            outer.WriteCompressed(inner);
            return outer;
        }

        public static List<(string prefab, Vector3 pos)> Parse(ZPackage outer)
        {
            ZPackage inner = outer.ReadCompressedPackage();

            int version = inner.ReadInt();
            if (version != FormatVersion) return null;

            // every name takes at least its one-byte length prefix
            int nameCount = inner.ReadInt();
            // The name count is bounded by the bytes left before the array is allocated, so a
            // corrupt count cannot request a huge array.
            if (nameCount < 0 || nameCount > inner.Size() - inner.GetPos()) return null;
            var names = new string[nameCount];
            for (int i = 0; i < nameCount; i++) names[i] = inner.ReadString();

            // every record is an int index plus three floats (16 bytes)
            int total = inner.ReadInt();
            // Example: 1600 bytes left allow at most 100 records; a larger claimed total returns
            // null.
            if (total < 0 || total > (inner.Size() - inner.GetPos()) / 16) return null;
            var result = new List<(string, Vector3)>(total);
            for (int i = 0; i < total; i++)
            {
                int nameIdx = inner.ReadInt();
                float x = inner.ReadSingle(), y = inner.ReadSingle(), z = inner.ReadSingle();
                // The index is checked only after all four values are read, so a bad record is
                // dropped without shifting the records after it.
                if (nameIdx < 0 || nameIdx >= nameCount) continue;
                result.Add((names[nameIdx], new Vector3(x, y, z)));
            }
            // The result can be shorter than the claimed total when some indices were out of
            // range.
            return result;
        }
    }
}
