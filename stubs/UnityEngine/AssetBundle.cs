// Stand-in for UnityEngine.AssetBundle (reads this project's placeholder JSON format), not the real library.
//
// Placeholder format (UTF-8 JSON):
//   { "shaders": { "<name>": { "_Prop": "Texture"|"Color"|"Float"|... } }, "templates": { "<name>": <node> },
//     "assets": [ <asset>, ... ] }
//   asset:  { "type": "Texture2D"|"Sprite"|"Material"|"Mesh"|"AnimationClip"|"GameObject", "name": "...", "path"?: "..." }
//           "names": [..] declares one such asset per name.
//   Texture2D: "w","h" (default 1x1), "fill": [r,g,b,a] bytes (default transparent), "pixels": [r,g,b,a, ...].
//   Sprite: "texture" (a Texture2D asset; default: its own 1x1 transparent texture).
//   Material: "shader" (declared in "shaders", else Shader.Find, else made from the material's textures),
//         "textures": { "_Prop": "texture name" }.
//   Mesh: "vertices" [x,y,z,...] or "bones", "vertexCount" (zeros), "triangles" [..] or [[..],[..]] per submesh,
//         "indexCount" (indices i % vertexCount), "bindposes" [[16 floats row-major]..] or "bones",
//         "boneWeights" [[i,w,i,w..]..] or "bones" (vertex v -> bone v % n), "fromBones": true (all three "bones").
//         "bones" values are computed from the SkinnedMeshRenderer that first uses the mesh.
//   AnimationClip: "curves": [{ "path": "", "type": "Animator", "property": "RootT.y", "keys": [[t, v], ..] }]
//         (curves bound to Animator are muscle/root curves: humanMotion; no curves: empty).
//   GameObject (= node): "name", "active", "pos", "rot" (euler degrees or xyzw), "scale", "children", "components",
//         "use": template name (the template is copied, "${var}" replaced from "vars" (+ "${name}"), the node's own
//         keys override, its children/components are appended), "add": { "boneName": [nodes] } (extra children).
//   component: { "type": "SkinnedMeshRenderer", "mesh": name|{inline mesh}, "bones": ["path", "path/**"],
//         "rootBone": "path", "materials": [..] } | MeshFilter "mesh" | MeshRenderer "materials" |
//         Animator "controller" (+ "clips") | any type name with "fields": { "a.b.c": value } ("@name" = asset reference).
//         Paths are relative to the prefab root; "p/**" = p and all its descendants, depth first.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private sealed class Entry
        {
            public Object Asset;
            public string Path;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        private Dictionary<string, JsonObject> _templates = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        private readonly Dictionary<Mesh, JsonObject> _pendingBoneMeshes = new Dictionary<Mesh, JsonObject>();
        private bool _unloaded;

        private AssetBundle() { }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            // This stub copies the whole stream and parses it at once, so the caller may close the
            // stream afterwards; Unity reads from the stream on demand and needs it kept open
            // while the bundle is loaded.
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return LoadFromMemory(ms.ToArray());
            }
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) throw new ArgumentNullException(nameof(binary));
            JsonObject root;
            try
            {
                root = JsonNode.Parse(Encoding.UTF8.GetString(binary)) as JsonObject;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("AssetBundle: not a placeholder bundle: " + e.Message);
                return null;
            }
            if (root == null || !(root["assets"] is JsonArray)) return null;
            var bundle = new AssetBundle();
            bundle.name = Str(root["name"]) ?? "bundle";
            bundle.Read(root);
            return bundle;
        }

        public Object[] LoadAllAssets()
        {
            CheckLoaded();
            return _entries.Select(e => e.Asset).Where(a => a != null).ToArray();
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            CheckLoaded();
            return _entries.Select(e => e.Asset).OfType<T>().Where(a => a != null).ToArray();
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            CheckLoaded();
            // A null or empty name gives null in this stub, unlike Unity, which throws for both.
            if (string.IsNullOrEmpty(name)) return null;
            foreach (Entry e in _entries)
            {
                if (e.Asset is T t && t != null &&
                    (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(e.Path, name, StringComparison.OrdinalIgnoreCase)))
                    return t;
            }
            return null;
        }

        public string[] GetAllAssetNames()
        {
            CheckLoaded();
            // A "path" given in the data is returned exactly as written and only default paths are
            // lower-cased, whereas Unity lists every asset path in lower case.
            return _entries.Select(e => e.Path).Where(p => p != null).Distinct().ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (_unloaded) return;
            _unloaded = true;
            if (unloadAllLoadedObjects)
            {
                foreach (Entry e in _entries)
                    if (e.Asset != null) DestroyImmediate(e.Asset);
            }
            _entries.Clear();
            DestroyImmediate(this);
        }

        private void CheckLoaded()
        {
            if (_unloaded) throw new InvalidOperationException("The AssetBundle '" + name + "' has been unloaded.");
        }

        // ── Reading ──────────────────────────────────────────────────────────

        private void Read(JsonObject root)
        {
            if (root["shaders"] is JsonObject shaders)
                foreach (var kv in shaders)
                {
                    var props = ((JsonObject)kv.Value).Select(p => (p.Key, Enum.Parse<ShaderPropertyType>(Str(p.Value)))).ToArray();
                    Add(new Shader(kv.Key, props), null, ("assets/shaders/" + kv.Key + ".shader").ToLowerInvariant());
                }
            if (root["templates"] is JsonObject templates)
                foreach (var kv in templates)
                    if (kv.Value is JsonObject t) _templates[kv.Key] = t;

            var assets = new List<JsonObject>();
            foreach (JsonNode n in (JsonArray)root["assets"])
                Expand(n as JsonObject, assets);

            // Plain assets first (in declaration order), then the prefabs that reference them.
            foreach (JsonObject a in assets)
                if (Str(a["type"]) != "GameObject") Add(CreateAsset(a), a);
            foreach (JsonObject a in assets)
                if (Str(a["type"]) == "GameObject") Add(BuildPrefab(a), a);
        }

        private static void Expand(JsonObject a, List<JsonObject> into)
        {
            if (a == null) return;
            if (a["names"] is JsonArray names)
            {
                foreach (JsonNode n in names)
                {
                    var copy = (JsonObject)a.DeepClone();
                    copy.Remove("names");
                    copy["name"] = Str(n);
                    into.Add(copy);
                }
                return;
            }
            into.Add(a);
        }

        private void Add(Object asset, JsonObject spec, string path = null)
        {
            if (asset == null) return;
            _entries.Add(new Entry { Asset = asset, Path = path ?? Str(spec?["path"]) ?? DefaultPath(asset) });
        }

        private static string DefaultPath(Object asset)
        {
            string ext = asset is GameObject ? ".prefab" : asset is Texture2D || asset is Sprite ? ".png"
                : asset is Material ? ".mat" : asset is AnimationClip ? ".anim" : ".asset";
            return ("assets/" + asset.name + ext).ToLowerInvariant();
        }

        private Object CreateAsset(JsonObject a)
        {
            string type = Str(a["type"]);
            string assetName = Str(a["name"]) ?? "";
            switch (type)
            {
                case "Texture2D": return CreateTexture(a, assetName);
                case "Sprite":
                {
                    Texture2D tex = Str(a["texture"]) is string texName ? Find<Texture2D>(texName) : CreateTexture(new JsonObject(), assetName);
                    if (tex == null) throw new InvalidDataException("Sprite '" + assetName + "': no texture '" + Str(a["texture"]) + "'.");
                    Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    s.name = assetName;
                    return s;
                }
                case "Material": return CreateMaterial(a, assetName);
                case "Mesh": return CreateMesh(a, assetName);
                case "AnimationClip":
                {
                    var clip = new AnimationClip { name = assetName };
                    foreach (JsonNode cn in a["curves"] as JsonArray ?? new JsonArray())
                    {
                        var c = (JsonObject)cn;
                        Type bound = ResolveType(Str(c["type"]) ?? "Transform")
                            ?? throw new InvalidDataException("Clip '" + assetName + "': unknown type '" + Str(c["type"]) + "'.");
                        var keys = ((JsonArray)c["keys"]).Select(k => new Keyframe(Float(k[0]), Float(k[1]))).ToArray();
                        clip.SetCurve(Str(c["path"]) ?? "", bound, Str(c["property"]), new AnimationCurve(keys));
                    }
                    return clip;
                }
                default: throw new InvalidDataException("Unknown asset type '" + type + "' for '" + assetName + "'.");
            }
        }

        private static Texture2D CreateTexture(JsonObject a, string texName)
        {
            int w = Int(a["w"], 1), h = Int(a["h"], 1);
            var tex = new Texture2D(w, h);
            tex.name = texName;
            var px = new Color32[w * h];
            if (a["pixels"] is JsonArray raw)
            {
                for (int i = 0; i < px.Length && i * 4 + 3 < raw.Count; i++)
                    px[i] = new Color32(Byte(raw[i * 4]), Byte(raw[i * 4 + 1]), Byte(raw[i * 4 + 2]), Byte(raw[i * 4 + 3]));
            }
            else
            {
                var f = a["fill"] as JsonArray;
                var c = f != null && f.Count == 4 ? new Color32(Byte(f[0]), Byte(f[1]), Byte(f[2]), Byte(f[3])) : new Color32(0, 0, 0, 0);
                for (int i = 0; i < px.Length; i++) px[i] = c;
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        private Material CreateMaterial(JsonObject a, string matName)
        {
            string shaderName = Str(a["shader"]) ?? "Standard";
            var texs = a["textures"] as JsonObject;
            Shader shader = Find<Shader>(shaderName) ?? Shader.Find(shaderName) ?? new Shader(shaderName,
                (texs ?? new JsonObject()).Select(p => (p.Key, ShaderPropertyType.Texture)).ToArray());
            var mat = new Material(shader) { name = matName };
            if (texs != null)
                foreach (var kv in texs)
                {
                    Texture2D tex = Find<Texture2D>(Str(kv.Value));
                    if (tex == null) throw new InvalidDataException("Material '" + matName + "': no texture '" + Str(kv.Value) + "'.");
                    mat.SetTexture(kv.Key, tex);
                }
            return mat;
        }

        private Mesh CreateMesh(JsonObject a, string meshName)
        {
            var mesh = new Mesh { name = meshName };
            bool fromBones = Bool(a["fromBones"], false);
            bool needsBones = fromBones || Str(a["vertices"]) == "bones" || Str(a["bindposes"]) == "bones" || Str(a["boneWeights"]) == "bones";
            int vertexCount = Int(a["vertexCount"], 0);
            if (a["vertices"] is JsonArray v)
            {
                var verts = new Vector3[v.Count / 3];
                for (int i = 0; i < verts.Length; i++)
                    verts[i] = new Vector3(Float(v[i * 3]), Float(v[i * 3 + 1]), Float(v[i * 3 + 2]));
                mesh.vertices = verts;
            }
            else if (!fromBones && Str(a["vertices"]) != "bones")
            {
                mesh.vertices = new Vector3[vertexCount];
            }
            if (a["bindposes"] is JsonArray bp)
            {
                var poses = new Matrix4x4[bp.Count];
                for (int i = 0; i < poses.Length; i++) poses[i] = Matrix((JsonArray)bp[i]);
                mesh.bindposes = poses;
            }
            if (a["boneWeights"] is JsonArray bw)
            {
                var weights = new BoneWeight[bw.Count];
                for (int i = 0; i < weights.Length; i++) weights[i] = Weight((JsonArray)bw[i]);
                mesh.boneWeights = weights;
            }
            if (needsBones) _pendingBoneMeshes[mesh] = a;   // finished by the first SkinnedMeshRenderer that uses it
            else SetTriangles(mesh, a);
            return mesh;
        }

        private static void SetTriangles(Mesh mesh, JsonObject a)
        {
            int n = mesh.vertexCount;
            if (a["triangles"] is JsonArray tris)
            {
                bool perSubmesh = tris.Count > 0 && tris[0] is JsonArray;
                var subs = perSubmesh ? tris.Select(t => ((JsonArray)t).Select(i => Int(i, 0)).ToArray()).ToList()
                    : new List<int[]> { tris.Select(i => Int(i, 0)).ToArray() };
                mesh.subMeshCount = subs.Count;
                for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s);
            }
            else if (Int(a["indexCount"], 0) > 0 && n > 0)
            {
                int count = Int(a["indexCount"], 0);
                var idx = new int[count];
                for (int i = 0; i < count; i++) idx[i] = i % n;
                mesh.subMeshCount = 1;
                mesh.SetTriangles(idx, 0);
            }
            mesh.RecalculateBounds();
        }

        // Fills the "bones" parts of a mesh from the renderer's bones in their prefab rest pose.
        private void FinishBoneMesh(Mesh mesh, SkinnedMeshRenderer smr)
        {
            if (!_pendingBoneMeshes.TryGetValue(mesh, out JsonObject a)) return;
            _pendingBoneMeshes.Remove(mesh);
            bool all = Bool(a["fromBones"], false);
            Transform[] bones = smr.bones;
            Matrix4x4 toRenderer = smr.transform.worldToLocalMatrix;
            if (all || Str(a["vertices"]) == "bones")
                mesh.vertices = bones.Select(b => toRenderer.MultiplyPoint3x4(b.position)).ToArray();
            if (all || Str(a["bindposes"]) == "bones")
                mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * smr.transform.localToWorldMatrix).ToArray();
            if ((all || Str(a["boneWeights"]) == "bones") && bones.Length > 0)
            {
                var weights = new BoneWeight[mesh.vertexCount];
                for (int i = 0; i < weights.Length; i++)
                    weights[i] = new BoneWeight { boneIndex0 = i % bones.Length, weight0 = 1f };
                mesh.boneWeights = weights;
            }
            SetTriangles(mesh, a);
        }

        // ── Prefabs ──────────────────────────────────────────────────────────

        private GameObject BuildPrefab(JsonObject spec)
        {
            JsonObject node = ExpandNode(spec, 0);
            var root = new GameObject(Str(node["name"]) ?? "GameObject");
            root.SetActive(false);      // no messages while assembling
            var wiring = new List<(GameObject go, JsonObject comp)>();
            Apply(root, node, wiring);
            foreach (JsonNode child in node["children"] as JsonArray ?? new JsonArray())
                BuildNode((JsonObject)child, root.transform, wiring);
            foreach (var (go, comp) in wiring)
                AddComponent(go, comp, root.transform);
            root.MarkAsset();
            root.SetActive(Bool(node["active"], true));
            return root;
        }

        private void BuildNode(JsonObject node, Transform parent, List<(GameObject, JsonObject)> wiring)
        {
            var go = new GameObject(Str(node["name"]) ?? "GameObject");
            go.transform.SetParent(parent, false);
            Apply(go, node, wiring);
            foreach (JsonNode child in node["children"] as JsonArray ?? new JsonArray())
                BuildNode((JsonObject)child, go.transform, wiring);
        }

        private static void Apply(GameObject go, JsonObject node, List<(GameObject, JsonObject)> wiring)
        {
            Transform t = go.transform;
            if (node["pos"] is JsonArray p) t.localPosition = Vec(p);
            if (node["rot"] is JsonArray r)
                t.localRotation = r.Count == 4 ? new Quaternion(Float(r[0]), Float(r[1]), Float(r[2]), Float(r[3])) : Quaternion.Euler(Vec(r));
            if (node["scale"] is JsonArray s) t.localScale = Vec(s);
            if (go.transform.parent != null && !Bool(node["active"], true)) go.SetActive(false);
            // Components are added once the whole hierarchy exists (bones and paths resolve).
            foreach (JsonNode c in node["components"] as JsonArray ?? new JsonArray())
                wiring.Add((go, (JsonObject)c));
        }

        // Resolves "use" (templates with ${var} substitution), appended children/components and "add".
        private JsonObject ExpandNode(JsonObject node, int depth)
        {
            if (depth > 32) throw new InvalidDataException("Template nesting too deep.");
            JsonObject result;
            string use = Str(node["use"]);
            if (use != null)
            {
                if (!_templates.TryGetValue(use, out JsonObject template))
                    throw new InvalidDataException("Unknown template '" + use + "'.");
                var vars = new Dictionary<string, string>(StringComparer.Ordinal);
                if (node["vars"] is JsonObject vo) foreach (var kv in vo) vars[kv.Key] = Str(kv.Value);
                if (Str(node["name"]) is string n && !vars.ContainsKey("name")) vars["name"] = n;
                result = ExpandNode((JsonObject)Substitute(template.DeepClone(), vars), depth + 1);
                foreach (var kv in node)
                {
                    switch (kv.Key)
                    {
                        case "use": case "vars": case "add": case "type": case "path": break;
                        case "children":
                        case "components":
                            var list = result[kv.Key] as JsonArray;
                            if (list == null) result[kv.Key] = list = new JsonArray();
                            foreach (JsonNode item in (JsonArray)kv.Value)
                                list.Add(kv.Key == "children" ? ExpandNode((JsonObject)item, depth + 1) : item.DeepClone());
                            break;
                        default: result[kv.Key] = kv.Value?.DeepClone(); break;
                    }
                }
            }
            else
            {
                result = (JsonObject)node.DeepClone();
                if (result["children"] is JsonArray kids)
                {
                    var expanded = new JsonArray();
                    foreach (JsonNode k in kids) expanded.Add(ExpandNode((JsonObject)k, depth + 1));
                    result["children"] = expanded;
                }
            }
            if (node["add"] is JsonObject add)
            {
                foreach (var kv in add)
                {
                    JsonObject target = FindNode(result, kv.Key)
                        ?? throw new InvalidDataException("'add': no node named '" + kv.Key + "' in '" + Str(result["name"]) + "'.");
                    var list = target["children"] as JsonArray;
                    if (list == null) target["children"] = list = new JsonArray();
                    foreach (JsonNode item in (JsonArray)kv.Value) list.Add(ExpandNode((JsonObject)item, depth + 1));
                }
                result.Remove("add");
            }
            result.Remove("use");
            result.Remove("vars");
            return result;
        }

        private static JsonObject FindNode(JsonObject node, string nodeName)
        {
            if (Str(node["name"]) == nodeName) return node;
            foreach (JsonNode k in node["children"] as JsonArray ?? new JsonArray())
                if (FindNode((JsonObject)k, nodeName) is JsonObject hit) return hit;
            return null;
        }

        // Replaces ${var} in every string of a (detached) template copy, in place.
        private static JsonNode Substitute(JsonNode n, Dictionary<string, string> vars)
        {
            if (n is JsonValue v && v.TryGetValue(out string s) && s.Contains("${"))
            {
                foreach (var kv in vars) s = s.Replace("${" + kv.Key + "}", kv.Value);
                return JsonValue.Create(s);
            }
            if (n is JsonObject o)
                foreach (string key in o.Select(kv => kv.Key).ToList())
                {
                    JsonNode child = o[key];
                    JsonNode replaced = child == null ? null : Substitute(child, vars);
                    if (replaced != child) o[key] = replaced;
                }
            if (n is JsonArray arr)
                for (int i = 0; i < arr.Count; i++)
                {
                    JsonNode child = arr[i];
                    JsonNode replaced = child == null ? null : Substitute(child, vars);
                    if (replaced != child) arr[i] = replaced;
                }
            return n;
        }

        // ── Components ───────────────────────────────────────────────────────

        private void AddComponent(GameObject go, JsonObject c, Transform root)
        {
            string typeName = Str(c["type"]) ?? throw new InvalidDataException("Component without a type on '" + go.name + "'.");
            Type type = ResolveType(typeName) ?? throw new InvalidDataException("Unknown component type '" + typeName + "' on '" + go.name + "'.");
            Component comp = go.AddComponent(type);
            switch (comp)
            {
                case SkinnedMeshRenderer smr:
                    if (c["bones"] is JsonArray bones)
                        smr.bones = bones.SelectMany(b => Paths(root, Str(b), go.name)).ToArray();
                    if (Str(c["rootBone"]) is string rb) smr.rootBone = Path(root, rb, go.name);
                    if (c["materials"] is JsonArray sm) smr.sharedMaterials = Materials(sm);
                    if (c["mesh"] != null)
                    {
                        Mesh mesh = MeshRef(c["mesh"], root);
                        smr.sharedMesh = mesh;
                        FinishBoneMesh(mesh, smr);
                    }
                    break;
                case MeshFilter mf:
                    if (c["mesh"] != null) mf.sharedMesh = MeshRef(c["mesh"], root);
                    break;
                case MeshRenderer mr:
                    if (c["materials"] is JsonArray mm) mr.sharedMaterials = Materials(mm);
                    break;
                case Animator anim:
                    if (Str(c["controller"]) is string ctrl)
                    {
                        var clips = (c["clips"] as JsonArray ?? new JsonArray()).Select(n => Find<AnimationClip>(Str(n))
                            ?? throw new InvalidDataException("No clip '" + Str(n) + "'.")).ToArray();
                        var rac = new RuntimeAnimatorController(clips) { name = ctrl };
                        anim.runtimeAnimatorController = rac;
                    }
                    break;
            }
            if (c["fields"] is JsonObject fields)
                foreach (var kv in fields)
                    SetPath(comp, kv.Key.Split('.'), 0, kv.Value);
        }

        private Mesh MeshRef(JsonNode n, Transform root)
        {
            if (n is JsonObject inline)
            {
                // An inline mesh is a sub-asset of the prefab that declares it.
                Mesh m = CreateMesh(inline, Str(inline["name"]) ?? "Mesh");
                Add(m, inline, Str(inline["path"]) ?? ("assets/" + root.name + ".prefab").ToLowerInvariant());
                return m;
            }
            return Find<Mesh>(Str(n)) ?? throw new InvalidDataException("No mesh '" + Str(n) + "'.");
        }

        private Material[] Materials(JsonArray names) =>
            names.Select(m => Find<Material>(Str(m)) ?? throw new InvalidDataException("No material '" + Str(m) + "'.")).ToArray();

        private static Transform Path(Transform root, string path, string user)
        {
            Transform t = root;
            if (!string.IsNullOrEmpty(path))
                foreach (string part in path.Split('/'))
                {
                    Transform next = null;
                    for (int i = 0; i < t.childCount && next == null; i++)
                        if (t.GetChild(i).name == part) next = t.GetChild(i);
                    t = next ?? throw new InvalidDataException("'" + user + "': no transform at '" + path + "' under '" + root.name + "'.");
                }
            return t;
        }

        private static IEnumerable<Transform> Paths(Transform root, string path, string user)
        {
            if (path.EndsWith("/**", StringComparison.Ordinal) || path == "**")
            {
                Transform top = Path(root, path.Length > 2 ? path.Substring(0, path.Length - 3) : "", user);
                var all = new List<Transform>();
                void Walk(Transform x) { all.Add(x); for (int i = 0; i < x.childCount; i++) Walk(x.GetChild(i)); }
                Walk(top);
                return all;
            }
            return new[] { Path(root, path, user) };
        }

        // ── Reflection-set fields ("a.b.c": value) ───────────────────────────

        private void SetPath(object target, string[] parts, int index, JsonNode value)
        {
            Type type = target.GetType();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = null;
            PropertyInfo prop = null;
            for (Type t = type; t != null && field == null; t = t.BaseType)
                field = t.GetField(parts[index], flags | BindingFlags.DeclaredOnly);
            if (field == null) prop = type.GetProperty(parts[index], flags);
            if (field == null && (prop == null || !prop.CanWrite))
                throw new InvalidDataException("No field '" + parts[index] + "' on " + type.FullName + ".");
            Type memberType = field != null ? field.FieldType : prop.PropertyType;
            object newValue;
            if (index == parts.Length - 1)
            {
                newValue = Convert(value, memberType);
            }
            else
            {
                newValue = field != null ? field.GetValue(target) : prop.GetValue(target);
                if (newValue == null) newValue = Activator.CreateInstance(memberType, true);
                SetPath(newValue, parts, index + 1, value);   // boxed structs are written back below
            }
            if (field != null) field.SetValue(target, newValue);
            else prop.SetValue(target, newValue);
        }

        private object Convert(JsonNode v, Type t)
        {
            if (v == null) return null;
            if (t == typeof(string)) return Str(v);
            if (t == typeof(bool)) return Bool(v, false);
            if (t.IsEnum)
                return v is JsonValue ev && ev.TryGetValue(out string en) ? Enum.Parse(t, en) : Enum.ToObject(t, Int(v, 0));
            if (t.IsPrimitive || t == typeof(decimal)) return System.Convert.ChangeType(v.GetValue<double>(), t);
            if (t == typeof(Vector3)) return Vec((JsonArray)v);
            if (typeof(Object).IsAssignableFrom(t))
            {
                string s = Str(v);
                if (s == null || !s.StartsWith("@", StringComparison.Ordinal))
                    throw new InvalidDataException("Asset reference '" + s + "' must start with '@'.");
                return _entries.Select(e => e.Asset).FirstOrDefault(a => a != null && t.IsInstanceOfType(a) && a.name == s.Substring(1))
                    ?? throw new InvalidDataException("No " + t.Name + " asset '" + s.Substring(1) + "'.");
            }
            if (t.IsArray && v is JsonArray arr)
            {
                Array result = Array.CreateInstance(t.GetElementType(), arr.Count);
                for (int i = 0; i < arr.Count; i++) result.SetValue(Convert(arr[i], t.GetElementType()), i);
                return result;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && v is JsonArray list)
            {
                var result = (IList)Activator.CreateInstance(t);
                foreach (JsonNode item in list) result.Add(Convert(item, t.GetGenericArguments()[0]));
                return result;
            }
            throw new InvalidDataException("Cannot set a value of type " + t.FullName + " from the placeholder format.");
        }

        private static Type ResolveType(string typeName)
        {
            Type t = typeof(AssetBundle).Assembly.GetType("UnityEngine." + typeName) ?? typeof(AssetBundle).Assembly.GetType(typeName);
            if (t != null) return t;
            if (typeName.Contains(",")) return Type.GetType(typeName);
            t = Search(typeName);
            if (t != null) return t;
            // The assembly may not be loaded yet: load what the loaded assemblies reference, then search again.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies().ToList())
                foreach (AssemblyName refName in asm.GetReferencedAssemblies())
                {
                    try { Assembly.Load(refName); } catch { }
                }
            return Search(typeName);
        }

        private static Type Search(string typeName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(typeName, false);
                if (t != null) return t;
            }
            return null;
        }

        // ── Small helpers ────────────────────────────────────────────────────

        private T Find<T>(string assetName) where T : Object =>
            assetName == null ? null : _entries.Select(e => e.Asset).OfType<T>().FirstOrDefault(a => a.name == assetName);

        private static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue(out string s) ? s : null;
        private static bool Bool(JsonNode n, bool def) => n is JsonValue v && v.TryGetValue(out bool b) ? b : def;
        private static int Int(JsonNode n, int def) => n is JsonValue v ? (int)v.GetValue<double>() : def;
        private static float Float(JsonNode n) => (float)n.GetValue<double>();
        private static byte Byte(JsonNode n) => (byte)Mathf.Clamp(Int(n, 0), 0, 255);
        private static Vector3 Vec(JsonArray a) => new Vector3(Float(a[0]), Float(a[1]), Float(a[2]));

        private static Matrix4x4 Matrix(JsonArray a)
        {
            var m = new Matrix4x4();
            m.m00 = Float(a[0]); m.m01 = Float(a[1]); m.m02 = Float(a[2]); m.m03 = Float(a[3]);
            m.m10 = Float(a[4]); m.m11 = Float(a[5]); m.m12 = Float(a[6]); m.m13 = Float(a[7]);
            m.m20 = Float(a[8]); m.m21 = Float(a[9]); m.m22 = Float(a[10]); m.m23 = Float(a[11]);
            m.m30 = Float(a[12]); m.m31 = Float(a[13]); m.m32 = Float(a[14]); m.m33 = Float(a[15]);
            return m;
        }

        private static BoneWeight Weight(JsonArray a)
        {
            var w = new BoneWeight();
            if (a.Count > 1) { w.boneIndex0 = Int(a[0], 0); w.weight0 = Float(a[1]); }
            if (a.Count > 3) { w.boneIndex1 = Int(a[2], 0); w.weight1 = Float(a[3]); }
            if (a.Count > 5) { w.boneIndex2 = Int(a[4], 0); w.weight2 = Float(a[5]); }
            if (a.Count > 7) { w.boneIndex3 = Int(a[6], 0); w.weight3 = Float(a[7]); }
            return w;
        }
    }
}
