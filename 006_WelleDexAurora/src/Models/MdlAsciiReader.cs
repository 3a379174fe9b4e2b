/*
 * Turns the text of an ASCII MDL model into ModelData, and separately gathers a raw survey of
 * emitter nodes. Both entry points split the text into lines and walk them with one shared cursor,
 * _i, which the reading methods advance, so they must be called in the order the text is read.
 * Read first collects geometry nodes as RawNode rows and animations as tracks. Resolve then sorts
 * the nodes parents-first, builds ModelPart entries and attaches meshes, lights, emitters and
 * references by node type. SurveyEmitters reuses the node and key-row readers but keeps values as
 * text or number arrays instead of building parts.
 */
using System.Globalization;
using System.Numerics;
using WelleDex.Content;

namespace WelleDex.Aurora.Models;

/// <summary>
/// Reads ASCII (text) MDL models into ModelData, and surveys emitter nodes together with the keyed
/// controllers that animations set on them.
/// </summary>
public sealed class MdlAsciiReader
{
    private readonly string[] _lines;
    /// <summary>
    /// Index of the next unread line; NextTokens, ReadNode, SkipNumericLines and KeyRows advance
    /// it, and the block loops stop once it reaches _lines.Length.
    /// </summary>
    private int _i;

    /// <summary>
    /// Removing every carriage return lets CRLF and LF text split into the same lines on '\n'.
    /// </summary>
    private MdlAsciiReader(string text) => _lines = text.Replace("\r", "").Split('\n');

    public static ModelData Read(byte[] buf)
    {
        // Only argument, index, overflow and missing-key exceptions raised while parsing are
        // rewrapped as InvalidDataException with an "MDL: " prefix; any other exception passes
        // through unchanged. For example, a "length" row with no value throws
        // IndexOutOfRangeException in ReadAnimation and surfaces here as InvalidDataException.
        try { return new MdlAsciiReader(Bin.Text.GetString(buf)).ReadModel(); }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException or KeyNotFoundException)
        { throw new InvalidDataException("MDL: " + ex.Message, ex); }
    }

    /// <summary>
    /// Parses with the invariant culture, so "0.5" reads the same under any locale; text that is
    /// not a float gives 0 rather than an error.
    /// </summary>
    static float P(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;
    /// <summary>
    /// Tries an integer first and otherwise truncates the float reading, so "2.0" and "2.9" both
    /// give 2 and "abc" gives 0.
    /// </summary>
    static int PI(string s) => int.TryParse(s, CultureInfo.InvariantCulture, out var i) ? i : (int)P(s);

    /// <summary>
    /// Returns the whitespace tokens of the next line that has any after cutting everything from
    /// the first '#'; blank and comment-only lines are consumed silently. An empty array means the
    /// input ran out, and every caller treats it as the end of its block.
    /// </summary>
    string[] NextTokens()
    {
        while (_i < _lines.Length)
        {
            var line = _lines[_i++];
            var comment = line.IndexOf('#');
            if (comment >= 0) line = line[..comment];
            var t = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length != 0) return t;
        }
        return [];
    }

    /// <summary>
    /// Dispatches top-level rows by their lowercased first token and drops rows it does not know.
    /// Nodes are only collected here, because a parent may be named before it appears; parts are
    /// built in Resolve once every node is known.
    /// </summary>
    ModelData ReadModel()
    {
        var m = new ModelData();
        var raw = new List<RawNode>();
        while (_i < _lines.Length)
        {
            var t = NextTokens();
            if (t.Length == 0) break;
            switch (t[0].ToLowerInvariant())
            {
                case "newmodel": m.Name = t.Length > 1 ? t[1] : ""; break;
                case "setsupermodel":
                    // The supermodel name is the third token; "null" in any case is stored as an
                    // empty string.
                    m.Supermodel = t.Length > 2 ? t[2] : "";
                    if (m.Supermodel.Equals("null", StringComparison.OrdinalIgnoreCase)) m.Supermodel = "";
                    break;
                case "setanimationscale": m.AnimationScale = t.Length > 1 ? P(t[1]) : 1f; break;
                case "classification":
                    m.Classification = (t.Length > 1 ? t[1].ToLowerInvariant() : "") switch
                    {
                        "effect" => ModelClassification.Effect,
                        "tile" => ModelClassification.Tile,
                        "character" => ModelClassification.Character,
                        "door" => ModelClassification.Door,
                        "item" => ModelClassification.Item,
                        "gui" => ModelClassification.Gui,
                        _ => ModelClassification.Other,
                    };
                    break;
                case "node": raw.Add(ReadNode(t)); break;
                case "newanim":
                    var anim = ReadAnimation(t);
                    // An animation whose name was already seen replaces the earlier one.
                    m.Animations[anim.Name] = anim;
                    break;
                // Leaves the loop at once, so any rows after donemodel are never read.
                case "donemodel": goto done;
            }
        }
        // A missing, zero or negative animation scale becomes 1; P yields 0 for unparseable text,
        // so such text also ends as 1.
        done:
        if (m.AnimationScale <= 0f) m.AnimationScale = 1f;
        Resolve(m, raw);
        return m;
    }

    /// <summary>
    /// Holds a node as parsed text until Resolve turns it into a ModelPart. Props keeps each whole
    /// row under its first token, so values start at index 1 and a repeated key keeps only its last
    /// row.
    /// </summary>
    sealed class RawNode
    {
        public string Type = "", Name = "", Parent = "";
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.Identity;
        /// <summary>
        /// Rows of counted lists such as verts and faces, keyed case-insensitively by list name.
        /// </summary>
        public readonly Dictionary<string, List<string[]>> Lists = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string[]> Props = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Consumes rows up to endnode or the end of input and leaves the cursor after them, so the
    /// caller goes on with the next block.
    /// </summary>
    RawNode ReadNode(string[] header)
    {
        var n = new RawNode { Type = header.Length > 1 ? header[1].ToLowerInvariant() : "", Name = header.Length > 2 ? header[2] : "" };
        while (_i < _lines.Length)
        {
            var t = NextTokens();
            if (t.Length == 0) break;
            var key = t[0];
            if (key.Equals("endnode", StringComparison.OrdinalIgnoreCase)) break;
            switch (key.ToLowerInvariant())
            {
                case "parent": n.Parent = t.Length > 1 ? t[1] : ""; break;
                case "position": n.Position = V3(t, 1); break;
                case "orientation": n.Rotation = AxisAngle(t, 1); break;
                // Only the numeric rows after aabb are skipped; the node's own faces and verts
                // lists still reach Resolve, which builds an aabb node's mesh from them.
                case "aabb": SkipNumericLines(); break;
                default:
                    // A row becomes a counted list only when its key is in CountedLists and its
                    // second token is an integer; "faces 12" reads the next 12 non-blank rows. Any
                    // other row, including a list keyword without a count, is stored whole in
                    // Props.
                    if (CountedLists.Contains(key) && t.Length > 1 && int.TryParse(t[1], out var count))
                    {
                        // Capping the initial capacity at the number of unread lines keeps a huge
                        // or negative count from allocating a large buffer. The loop also stops at
                        // the end of input, so a short list yields fewer rows, possibly ending in
                        // an empty row that later readers skip as too short.
                        var rows = new List<string[]>(Math.Clamp(count, 0, _lines.Length - _i));
                        for (int k = 0; k < count && _i < _lines.Length; k++) rows.Add(NextTokens());
                        n.Lists[key] = rows;
                    }
                    else n.Props[key] = t;
                    break;
            }
        }
        return n;
    }

    /// <summary>
    /// Leaves the cursor on the first line whose first token is not a float, so ReadNode reads that
    /// line next. Blank lines are passed over, and '#' is not stripped here, so a line starting
    /// with a comment also ends the skip.
    /// </summary>
    void SkipNumericLines()
    {
        // aabbの後には数値のみの行が続く。最初の非数値行で止まる。
        while (_i < _lines.Length)
        {
            var t = _lines[_i].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length != 0 && !float.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return;
            _i++;
        }
    }

    /// <summary>
    /// Builds m.Parts in parents-first order, so every parent index it stores points to an earlier
    /// part, then fills each part's payload by node type.
    /// </summary>
    void Resolve(ModelData m, List<RawNode> raw)
    {
        var byName = new Dictionary<string, RawNode>(StringComparer.OrdinalIgnoreCase);
        // When two nodes share a name, the first one read is the one looked up as a parent.
        foreach (var r in raw) byName.TryAdd(r.Name, r);

        // 親は子より先に並ぶとは限らない。DAGを深さ優先でたどって親から出す。
        var ordered = new List<RawNode>();
        var placed = new HashSet<RawNode>();
        foreach (var r in raw) Visit(r, 0);

        void Visit(RawNode node, int depth)
        {
            // Marking a node before visiting its parent makes a parent cycle end instead of
            // recursing, and the depth bound caps recursion on long chains. In a cycle A→B→A
            // started at A, B is emitted first with no parent index, and A then gets B as parent.
            if (placed.Contains(node) || depth > 256) return;
            placed.Add(node);
            if (byName.TryGetValue(node.Parent, out var parent) && parent != node) Visit(parent, depth + 1);
            ordered.Add(node);
        }

        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in ordered)
        {
            // A parent that is missing, or not yet emitted because of a cycle, gives -1, which
            // marks a root.
            var part = new ModelPart
            {
                Name = r.Name,
                Parent = index.TryGetValue(r.Parent, out var p) ? p : -1,
                Position = r.Position,
                Rotation = r.Rotation,
            };
            // TryAdd keeps the first index for a duplicated name, matching the first-wins rule of
            // byName.
            index.TryAdd(r.Name, m.Parts.Count);
            m.Parts.Add(part);
        }

        // Parts were added in the order of ordered, so m.Parts[i] is the part built for
        // ordered[i].
        for (int i = 0; i < ordered.Count; i++)
        {
            var r = ordered[i];
            var part = m.Parts[i];
            switch (r.Type)
            {
                case "trimesh":
                case "skin":
                case "danglymesh":
                case "animmesh":
                case "aabb":
                    // A mesh-type node without a faces list gets no Mesh. The aabb type is marked
                    // as walkmesh and danglymesh as dangly.
                    if (r.Lists.ContainsKey("faces"))
                    {
                        part.Mesh = BuildMesh(r, index);
                        part.Mesh.IsWalkmesh = r.Type == "aabb";
                        part.Mesh.IsDangly = r.Type == "danglymesh";
                        part.TileFadeMode = Prop(r, "tilefade") is { Length: > 1 } tf ? PI(tf[1]) : 0;
                    }
                    break;
                case "light":
                    // Missing light rows fall back to white color, radius 5, multiplier 1,
                    // priority 0 and all three flags off; a flag is on for any non-zero integer.
                    part.Light = new LightData
                    {
                        Color = Prop(r, "color") is { Length: > 3 } col ? V3(col, 1) : Vector3.One,
                        Radius = Prop(r, "radius") is { Length: > 1 } radRow ? P(radRow[1]) : 5f,
                        Multiplier = Prop(r, "multiplier") is { Length: > 1 } multRow ? P(multRow[1]) : 1f,
                        IsDynamic = Prop(r, "isdynamic") is { Length: > 1 } dyn && PI(dyn[1]) != 0,
                        AffectsDynamic = Prop(r, "affectdynamic") is { Length: > 1 } aff && PI(aff[1]) != 0,
                        Shadow = Prop(r, "shadow") is { Length: > 1 } sh && PI(sh[1]) != 0,
                        Priority = Prop(r, "lightpriority") is { Length: > 1 } pr ? PI(pr[1]) : 0,
                    };
                    break;
                case "emitter":
                    part.Emitter = BuildEmitter(r);
                    break;
                case "reference":
                    // The referenced model is the second token of refmodel; "null" in any case is
                    // stored as empty.
                    var name = Prop(r, "refmodel") is { Length: > 1 } rm ? rm[1] : "";
                    part.Reference = new ModelReference
                    {
                        Model = name.Equals("null", StringComparison.OrdinalIgnoreCase) ? "" : name,
                        Reattachable = Prop(r, "reattachable") is { Length: > 1 } ra && PI(ra[1]) != 0,
                    };
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the whole row for a key, with the key itself at index 0, or null when the node had
    /// no such row.
    /// </summary>
    static string[]? Prop(RawNode n, string key) => n.Props.TryGetValue(key, out var v) ? v : null;

    static EmitterData BuildEmitter(RawNode n)
    {
        // Alpha start, alpha end and velocity are set to 1 before any row is read, so a node
        // without those rows keeps them at 1.
        var e = new EmitterData { AlphaStart = 1f, AlphaEnd = 1f, Velocity = 1f };
        string T(string key, string fallback) => Prop(n, key) is { Length: > 1 } row ? row[1] : fallback;
        // Checks the keys in order and the first one present decides: "true" in any case or any
        // non-zero integer is on, and "false" parses to 0 and is off.
        bool Flag(string[] keys)
        {
            foreach (var k in keys)
                if (Prop(n, k) is { Length: > 1 } row) return row[1].Equals("true", StringComparison.OrdinalIgnoreCase) || PI(row[1]) != 0;
            return false;
        }
        // Reads an integer value, giving 0 for a missing row.
        int Num(string key) => Prop(n, key) is { Length: > 1 } row ? PI(row[1]) : 0;

        e.Texture = T("texture", "");
        if (e.Texture.Equals("null", StringComparison.OrdinalIgnoreCase)) e.Texture = "";
        // 値が無いときのNWNEEの既定: update=Fountain / render=Normal / blend=Normal。
        e.Update = T("update", Num("update_sel") switch { 2 => "Explosion", 3 => "Single", 4 => "Lightning", _ => "Fountain" });
        // A text render row wins, and render_sel is mapped only when it is absent. With no render
        // row, "render_sel 3" gives "Billboard_to_Local_Z", while 1, 0 or an unknown number give
        // "Normal".
        e.Render = T("render", Num("render_sel") switch { 2 => "Linked", 3 => "Billboard_to_Local_Z", 4 => "Billboard_to_World_Z", 5 => "Aligned_to_World_Z", 6 => "Aligned_to_Particle_Dir", 7 => "Motion_Blur", _ => "Normal" });
        e.Blend = T("blend", Num("blend_sel") switch { 2 => "Punch-Through", 3 => "Lighten", _ => "Normal" });
        e.Chunk = T("chunkName", "");
        if (e.Chunk.Equals("null", StringComparison.OrdinalIgnoreCase)) e.Chunk = "";
        // "Trail" gives 1, a number is taken as is with negatives raised to 0, and the next line
        // turns anything above 1 into 0; so "spawntype 2" ends as 0.
        e.SpawnType = Prop(n, "spawntype") is { Length: > 1 } st ? (st[1].Equals("Trail", StringComparison.OrdinalIgnoreCase) ? 1 : Math.Max(0, PI(st[1]))) : 0;
        if (e.SpawnType > 1) e.SpawnType = 0;
        e.RenderOrder = Num("renderorder");
        e.TwoSided = Flag(["twosidedtex"]);
        e.Loop = Flag(["loop"]);
        e.P2P = Flag(["p2p"]);
        // With a p2p_type row, any value but "Gravity" means Bezier; without one, a p2p_sel of 2
        // means not Bezier. The override that follows makes "p2p_type Bezier" with "p2p_sel 0" end
        // false, since only 1 counts as on there; a p2p_sel of 5 keeps the earlier result.
        e.P2PBezier = Prop(n, "p2p_type") is { Length: > 1 } p2pt ? !p2pt[1].Equals("Gravity", StringComparison.OrdinalIgnoreCase) : Num("p2p_sel") != 2;
        // A p2p_sel value in range overrides p2p_type.
        if (Prop(n, "p2p_sel") is { Length: > 1 } p2ps && int.TryParse(p2ps[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var p2pSel) && p2pSel is >= 0 and <= 2) e.P2PBezier = p2pSel == 1;
        e.AffectedByWind = Flag(["affectedByWind"]);
        // Two keys are accepted, and m_isTinted is checked first.
        e.Tinted = Flag(["m_isTinted", "m_istnited"]);
        e.Bounce = Flag(["bounce"]);
        e.Random = Flag(["random"]);
        e.Inherit = Flag(["inherit"]);
        e.InheritVel = Flag(["inheritvel"]);
        e.InheritLocal = Flag(["inherit_local"]);
        e.InheritPart = Flag(["inherit_part"]);
        e.Splat = Flag(["splat"]);
        e.DeadSpace = Prop(n, "deadspace") is { Length: > 1 } ds ? P(ds[1]) : 0f;
        e.BlastRadius = Prop(n, "blastRadius") is { Length: > 1 } br ? P(br[1]) : 0f;
        e.BlastLength = Prop(n, "blastLength") is { Length: > 1 } bl ? P(bl[1]) : 0f;
        // A missing or zero grid count becomes 1 and large values stop at 64, so each axis always
        // has between 1 and 64 cells.
        e.GridX = Math.Clamp(Num("xgrid"), 1, 64);
        e.GridY = Math.Clamp(Num("ygrid"), 1, 64);

        // Static parameter rows go through e.Set by EmitterParam. A color needs three values after
        // the key and is otherwise skipped, keeping its default; every other parameter puts its
        // first value into component 0.
        foreach (var (name, p) in EmitterParamNames)
        {
            if (Prop(n, name) is not { Length: > 1 } row) continue;
            if (EmitterData.IsColor(p))
            {
                if (row.Length > 3)
                    for (int c = 0; c < 3; c++) e.Set(p, P(row[1 + c]), c);
            }
            else e.Set(p, P(row[1]), 0);
        }
        return e;
    }

    /// <summary>
    /// Expands one mesh node into indexed triangles with per-vertex positions, smooth normals, UVs
    /// and optional skin weights. indexOf maps node names to part indices and is used only to
    /// resolve skin bone names.
    /// </summary>
    static MeshData BuildMesh(RawNode n, Dictionary<string, int> indexOf)
    {
        // Render and Shadow stay on when their rows are missing and only an explicit 0 turns them
        // off, while Beaming defaults off. Diffuse and ambient default to white, specular and
        // self-illumination to black.
        var mesh = new MeshData
        {
            Texture = Prop(n, "bitmap") is { Length: > 1 } bmp
                ? (bmp[1].Equals("null", StringComparison.OrdinalIgnoreCase) ? "" : bmp[1])
                : "",
            Render = Prop(n, "render") is not { Length: > 1 } rd || PI(rd[1]) != 0,
            TransparencyHint = Prop(n, "transparencyhint") is { Length: > 1 } th ? PI(th[1]) : 0,
            Diffuse = Prop(n, "diffuse") is { Length: > 3 } dif ? V3(dif, 1) : Vector3.One,
            Ambient = Prop(n, "ambient") is { Length: > 3 } amb ? V3(amb, 1) : Vector3.One,
            Specular = Prop(n, "specular") is { Length: > 3 } spc ? V3(spc, 1) : Vector3.Zero,
            SelfIllumination = Prop(n, "selfillumcolor") is { Length: > 3 } si ? V3(si, 1) : Vector3.Zero,
            Alpha = Prop(n, "alpha") is { Length: > 1 } al ? P(al[1]) : 1f,
            Beaming = Prop(n, "beaming") is { Length: > 1 } bm && PI(bm[1]) != 0,
            Shadow = Prop(n, "shadow") is not { Length: > 1 } sh || PI(sh[1]) != 0,
        };

        var positions = n.Lists.TryGetValue("verts", out var vr)
            ? vr.Select(v => V3(v, 0)).ToArray()
            : [];
        var tverts = n.Lists.TryGetValue("tverts", out var tr)
            ? tr.Select(v => v.Length > 1 ? new Vector2(P(v[0]), 1f - P(v[1])) : Vector2.Zero).ToArray()
            : [];
        // Resolve calls this method only for nodes that have a faces list, so this lookup finds
        // it.
        var faces = n.Lists["faces"];

        // MDL carries no normals; build smooth ones from the faces.
        var normals = new Vector3[positions.Length];
        // Summing unnormalized cross products weights each face by its area, and the sums are
        // normalized only when vertices are emitted. Faces with out-of-range indices add nothing.
        foreach (var f in faces)
        {
            if (f.Length < 3) continue;
            var a = PI(f[0]); var b = PI(f[1]); var c = PI(f[2]);
            if (a >= positions.Length || b >= positions.Length || c >= positions.Length) continue;
            if (a < 0 || b < 0 || c < 0) continue;
            var fn = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
            normals[a] += fn; normals[b] += fn; normals[c] += fn;
        }

        float[][]? weights = null;
        int[][]? bones = null;
        // Weights are used only for skin nodes whose weights list has exactly one row per vertex;
        // otherwise the mesh gets no bone data.
        if (n.Type == "skin" && n.Lists.TryGetValue("weights", out var wl) && wl.Count == positions.Length)
        {
            // Skin weights are node names; resolve to part indices once.
            weights = new float[wl.Count][];
            bones = new int[wl.Count][];
            for (int v = 0; v < wl.Count; v++)
            {
                var ib = new int[] { -1, -1, -1, -1 };
                var wf = new float[4];
                // Each row alternates bone name and weight, up to four pairs. "root 0.7 arm 0.3"
                // gives bones [root, arm, -1, -1] as part indices and weights [0.7, 0.3, 0, 0]; an
                // unknown bone name gives -1 but keeps its weight.
                for (int k = 0; k + 1 < wl[v].Length && k / 2 < 4; k += 2)
                {
                    ib[k / 2] = indexOf.TryGetValue(wl[v][k], out var bi) ? bi : -1;
                    wf[k / 2] = P(wl[v][k + 1]);
                }
                weights[v] = wf; bones[v] = ib;
            }
        }

        // 頂点は(位置インデックス, UVインデックス)の組ごとに一つだけ発行する。
        var pv = new List<Vector3>();
        var pn = new List<Vector3>();
        var puv = new List<Vector2>();
        var pw = new List<float>();
        var pb = new List<int>();
        var pi = new List<int>();
        var pfs = new List<int>();
        // Maps a (position index, UV index) pair to its emitted vertex, so corners that share both
        // indices share a vertex, while a UV seam splits one position into two vertices.
        var emit = new Dictionary<long, int>();
        foreach (var f in faces)
        {
            if (f.Length < 3) continue;
            var ia = PI(f[0]); var ib = PI(f[1]); var ic = PI(f[2]);
            // A face with any position index outside the verts list is dropped whole, adding no
            // indices and no FaceSurfaces entry.
            if (ia < 0 || ib < 0 || ic < 0 || ia >= positions.Length || ib >= positions.Length || ic >= positions.Length) continue;

            // Tokens 4 to 6 are the UV indices of the three corners and token 7 goes to
            // FaceSurfaces; token 3 is not read, and a missing token counts as 0.
            var ix = f.Length > 4 ? PI(f[4]) : 0;
            var iy = f.Length > 5 ? PI(f[5]) : 0;
            var iz = f.Length > 6 ? PI(f[6]) : 0;
            pfs.Add(f.Length > 7 ? PI(f[7]) : 0);
            // Emitting the corners as a, c, b turns a face "0 1 2" over fresh vertices into
            // indices 0, 2, 1.
            foreach (var (v, t) in new[] { (ia, ix), (ic, iz), (ib, iy) }) // CW面の巻き順を反転させる
            {
                // The position index fills the upper 32 bits and the UV index the lower 32 bits as
                // unsigned, so distinct pairs give distinct keys, a negative UV index included.
                var key = ((long)v << 32) | (uint)t;
                if (!emit.TryGetValue(key, out var vi))
                {
                    vi = pv.Count; emit[key] = vi;
                    pv.Add(positions[v]);
                    // A vertex whose summed face normals cancel to zero gets +Z.
                    pn.Add(normals[v].LengthSquared() > 0 ? Vector3.Normalize(normals[v]) : Vector3.UnitZ);
                    // A UV index outside tverts gives (0, 0).
                    puv.Add(t >= 0 && t < tverts.Length ? tverts[t] : Vector2.Zero);
                    // Bone data is appended four entries per emitted vertex, so BoneParts and
                    // BoneWeights stay four times the vertex count.
                    if (weights != null) { pw.AddRange(weights[v]); pb.AddRange(bones![v]); }
                }
                pi.Add(vi);
            }
        }
        mesh.Vertices = pv.ToArray();
        mesh.Normals = pn.ToArray();
        mesh.Uvs = puv.ToArray();
        mesh.Indices = pi.ToArray();
        mesh.FaceSurfaces = pfs.ToArray();
        if (weights != null)
        {
            mesh.BoneParts = pb.ToArray();
            mesh.BoneWeights = pw.ToArray();
        }
        return mesh;
    }

    /// <summary>
    /// Reads rows up to doneanim; reaching the end of input first returns the animation read so
    /// far. Events are kept as (time, name) pairs in file order.
    /// </summary>
    ModelAnimation ReadAnimation(string[] header)
    {
        var anim = new ModelAnimation { Name = header.Length > 1 ? header[1] : "" };
        while (_i < _lines.Length)
        {
            var t = NextTokens();
            if (t.Length == 0) break;
            switch (t[0].ToLowerInvariant())
            {
                case "doneanim": return anim;
                case "length": anim.Length = P(t[1]); break;
                case "transtime": anim.Transition = P(t[1]); break;
                case "animroot": anim.Root = t.Length > 1 ? t[1] : ""; break;
                case "event": anim.Events.Add((P(t[1]), t.Length > 2 ? t[2] : "")); break;
                case "node":
                    // ReadAnimNode consumes the node body even when it returns null or the header
                    // has no name, keeping the cursor past endnode. A later node with the same
                    // name replaces the earlier track.
                    if (ReadAnimNode(t.Length > 1 ? t[1].ToLowerInvariant() : "") is { } track && t.Length > 2)
                        anim.Tracks[t[2]] = track;
                    break;
            }
        }
        return anim;
    }

    /// <summary>
    /// Builds one node's track from static rows and key lists and returns null when nothing usable
    /// was found, so empty nodes leave no entry. type is the lowercased node type and decides which
    /// properties are read.
    /// </summary>
    AnimationTrack? ReadAnimNode(string type)
    {
        var pTimes = new List<float>(); var pos = new List<Vector3>();
        var rTimes = new List<float>(); var rot = new List<Quaternion>();
        var t = new AnimationTrack();
        bool any = false;

        while (_i < _lines.Length)
        {
            var row = NextTokens();
            if (row.Length == 0) break;
            var key = row[0].ToLowerInvariant();
            if (key == "endnode") break;

            // A static scale row and a scalekey list write the same arrays, so whichever comes
            // later in the node is kept.
            if (key == "scale" && row.Length > 1)
            {
                // A static scale row in an animation node.
                t.ScaleTimes = [0f];
                t.Scales = [P(row[1])];
                any = true;
                continue;
            }

            // Static light properties in an animation node act as single-key tracks.
            if (type == "light" && key is "radius" or "multiplier" or "color" && row.Length > 1)
            {
                // A color row counts only with three values. As with scale, a static light row and
                // a key list for the same property overwrite each other in file order.
                if (key == "color" && row.Length > 3)
                {
                    t.LightColorTimes = [0f];
                    t.LightColors = [V3(row, 1)];
                    any = true;
                }
                else if (key == "radius")
                {
                    t.LightRadiusTimes = [0f];
                    t.LightRadii = [P(row[1])];
                    any = true;
                }
                else if (key == "multiplier")
                {
                    t.LightTimes = [0f];
                    t.LightMultipliers = [P(row[1])];
                    any = true;
                }
                continue;
            }

            // Key rows start with the time in r[0]:
            //   position:      time x y z
            //   orientation:   time x y z angle              (axis + angle)
            //   scalar keys:   time value
            //   color keys:    time r g b
            if (key is "positionkey" or "orientationkey")
            {
                // Rows too short for their key type are skipped, so times and values stay paired
                // one to one.
                foreach (var r in KeyRows(row))
                {
                    if (key == "positionkey" && r.Length >= 4)
                    {
                        pTimes.Add(P(r[0])); pos.Add(V3(r, 1));
                    }
                    else if (key == "orientationkey" && r.Length >= 5)
                    {
                        rTimes.Add(P(r[0]));
                        rot.Add(AxisAngle(r, 1)); // stored as (axis, angle)
                    }
                }
            }
            else if (key.EndsWith("key"))
            {
                // Other keyed properties: scale, emitter parameters, light properties and alpha.
                var rows = KeyRows(row);
                // Drops the "key" suffix, so "birthratekey" looks up "birthrate" in
                // EmitterParamNames, which ignores case.
                var name = key[..^3];
                if (name == "scale")
                {
                    var pts = rows.Where(r => r.Length > 1).ToList();
                    t.ScaleTimes = pts.Select(r => P(r[0])).ToArray();
                    t.Scales = pts.Select(r => P(r[1])).ToArray();
                    any |= pts.Count > 0;
                }
                else if (type == "emitter" && EmitterParamNames.TryGetValue(name, out var param))
                {
                    var color = EmitterData.IsColor(param);
                    // Colors take three values per row and other parameters one, stored flat; two
                    // colorStart keys give six values with Width 3.
                    var width = color ? 3 : 1;
                    var pts = rows.Where(r => r.Length > width).ToList();
                    if (pts.Count == 0) continue; // a zero-row key is "no keys", not a track of nothing
                    t.EmitterKeys[param] = new KeyTrack
                    {
                        Times = pts.Select(r => P(r[0])).ToArray(),
                        Values = pts.SelectMany(r => r.Skip(1).Take(width).Select(P)).ToArray(),
                        Width = width,
                    };
                    any = true;
                }
                else if (type == "light" && name is "radius" or "multiplier" or "color")
                {
                    var color = name == "color";
                    var width = color ? 3 : 1;
                    // Rows without enough values are dropped before the times are taken, so times
                    // and values have equal length.
                    var pts = rows.Where(r => r.Length > width).ToList();
                    var times = pts.Select(r => P(r[0])).ToArray();
                    if (name == "radius")
                    {
                        t.LightRadiusTimes = times;
                        t.LightRadii = pts.Select(r => P(r[1])).ToArray();
                    }
                    else if (name == "multiplier")
                    {
                        t.LightTimes = times;
                        t.LightMultipliers = pts.Select(r => P(r[1])).ToArray();
                    }
                    else
                    {
                        t.LightColorTimes = times;
                        t.LightColors = pts.Select(r => V3(r, 1)).ToArray();
                    }
                    any |= pts.Count > 0;
                }
                else if (name == "alpha" && type != "emitter" && type != "light")
                {
                    // Alpha keys are read only on nodes that are neither emitters nor lights.
                    var pts = rows.Where(r => r.Length > 1).ToList();
                    t.AlphaTimes = pts.Select(r => P(r[0])).ToArray();
                    t.Alphas = pts.Select(r => P(r[1])).ToArray();
                    any |= pts.Count > 0;
                }
            }
        }
        // Any key list with at least one complete row, or any static row accepted above, makes the
        // track non-empty.
        if (pTimes.Count == 0 && rTimes.Count == 0 && !any) return null;
        t.PositionTimes = pTimes.ToArray(); t.Positions = pos.ToArray();
        t.RotationTimes = rTimes.ToArray(); t.Rotations = rot.ToArray();
        // Mirror the birth-rate keys into their own arrays.
        if (t.EmitterKeys.TryGetValue(EmitterParam.BirthRate, out var br))
        { t.BirthRateTimes = br.Times; t.BirthRates = br.Values; }
        return t;
    }

    /// <summary>
    /// Reads the rows of a key: as many as the header's count when it has one, otherwise rows up to "endlist".
    /// </summary>
    List<string[]> KeyRows(string[] header)
    {
        var rows = new List<string[]>();
        // With a count, exactly that many non-blank rows are taken, even one that reads "endlist";
        // "positionkey 3" reads the next three rows. Without a count, rows run up to endlist,
        // which is consumed, or to the end of input.
        if (header.Length > 1 && int.TryParse(header[1], out var count))
        {
            for (int k = 0; k < count && _i < _lines.Length; k++) rows.Add(NextTokens());
        }
        else
        {
            while (_i < _lines.Length)
            {
                var r = NextTokens();
                if (r.Length == 0 || r[0].Equals("endlist", StringComparison.OrdinalIgnoreCase)) break;
                rows.Add(r);
            }
        }
        return rows;
    }

    /// <summary>
    /// Reads three floats starting at index at; a row too short gives the zero vector rather than
    /// an error.
    /// </summary>
    static Vector3 V3(string[] t, int at) =>
        t.Length < at + 3 ? Vector3.Zero : new(P(t[at]), P(t[at + 1]), P(t[at + 2]));

    /// <summary>
    /// The axis is normalized and passed with the angle to Quaternion.CreateFromAxisAngle, which
    /// takes radians. A zero axis, a zero angle or a short row gives the identity rotation.
    /// </summary>
    static Quaternion AxisAngle(string[] t, int at)
    {
        if (t.Length < at + 4) return Quaternion.Identity;
        var axis = V3(t, at);
        var angle = P(t[at + 3]);
        return axis.LengthSquared() < 1e-12f || MathF.Abs(angle) < 1e-9f
            ? Quaternion.Identity
            : Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), angle);
    }

    /// <summary>
    /// Keys whose second token is a row count; ReadNode reads that many following rows for them
    /// instead of keeping the row in Props.
    /// </summary>
    static readonly HashSet<string> CountedLists = new(StringComparer.OrdinalIgnoreCase)
    {
        "verts", "faces", "tverts", "tverts1", "tverts2", "tverts3",
        "weights", "constraints", "colors", "normals", "tangents",
        "texindices0", "texindices1", "texindices2", "texindices3",
        "multisellarenl", "flarecolorshifts", "flaresizes", "flarepositions", "texturenames",
    };

    /// <summary>
    /// Maps parameter names, ignoring case, to EmitterParam; BuildEmitter uses it for static rows
    /// and ReadAnimNode for key names with the "key" suffix removed.
    /// </summary>
    internal static readonly Dictionary<string, EmitterParam> EmitterParamNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["alphaStart"] = EmitterParam.AlphaStart, ["alphaEnd"] = EmitterParam.AlphaEnd, ["alphaMid"] = EmitterParam.AlphaMid,
        ["birthrate"] = EmitterParam.BirthRate,
        ["bounce_co"] = EmitterParam.BounceCo,
        ["colorStart"] = EmitterParam.ColorStart, ["colorEnd"] = EmitterParam.ColorEnd, ["colorMid"] = EmitterParam.ColorMid,
        ["combinetime"] = EmitterParam.CombineTime,
        ["drag"] = EmitterParam.Drag,
        ["fps"] = EmitterParam.Fps,
        ["frameEnd"] = EmitterParam.FrameEnd, ["frameStart"] = EmitterParam.FrameStart,
        ["grav"] = EmitterParam.Grav,
        ["lifeExp"] = EmitterParam.LifeExp,
        ["mass"] = EmitterParam.Mass,
        ["p2p_bezier2"] = EmitterParam.P2PBezier2, ["p2p_bezier3"] = EmitterParam.P2PBezier3,
        ["particleRot"] = EmitterParam.ParticleRot,
        ["randvel"] = EmitterParam.RandVel,
        ["sizeStart"] = EmitterParam.SizeStart, ["sizeEnd"] = EmitterParam.SizeEnd, ["sizeStart_y"] = EmitterParam.SizeStartY, ["sizeEnd_y"] = EmitterParam.SizeEndY,
        ["sizeMid"] = EmitterParam.SizeMid, ["sizeMid_y"] = EmitterParam.SizeMidY,
        ["spread"] = EmitterParam.Spread,
        ["threshold"] = EmitterParam.Threshold,
        ["velocity"] = EmitterParam.Velocity,
        ["xsize"] = EmitterParam.XSize, ["ysize"] = EmitterParam.YSize,
        ["blurlength"] = EmitterParam.BlurLength,
        ["lightningDelay"] = EmitterParam.LightningDelay, ["lightningRadius"] = EmitterParam.LightningRadius,
        ["lightningScale"] = EmitterParam.LightningScale, ["lightningSubDiv"] = EmitterParam.LightningSubDiv,
        ["lightningzigzag"] = EmitterParam.LightningZigZag,
        ["detonate"] = EmitterParam.Detonate,
        ["percentStart"] = EmitterParam.PercentStart, ["percentMid"] = EmitterParam.PercentMid, ["percentEnd"] = EmitterParam.PercentEnd,
    };

    /// <summary>
    /// Lists the emitter nodes of an ASCII MDL: their text fields, their numeric properties, and the keyed
    /// controllers each animation sets on them.
    /// </summary>
    public static List<RawEmitter> SurveyEmitters(byte[] buf)
    {
        var r = new MdlAsciiReader(Bin.Text.GetString(buf));
        var emitters = new Dictionary<string, RawEmitter>(StringComparer.OrdinalIgnoreCase);
        // Holds the current animation name, set by newanim and cleared by doneanim; an empty name
        // means a node row is geometry, otherwise an animation entry.
        var anim = "";
        while (r._i < r._lines.Length)
        {
            var t = r.NextTokens();
            if (t.Length == 0) break;
            var key = t[0].ToLowerInvariant();
            // Animation node rows are matched only against emitters already found, so an animation
            // must come after the geometry node of the emitter it names. Other animation nodes are
            // passed over row by row by this loop.
            if (key == "newanim") anim = t.Length > 1 ? t[1] : "";
            else if (key == "doneanim") anim = "";
            else if (key == "node" && anim.Length == 0)
            {
                // ReadNode consumes the whole body, so a node that is not an emitter is skipped by
                // reading it.
                var node = r.ReadNode(t);
                if (node.Type != "emitter") continue;
                var e = new RawEmitter { Node = node.Name };
                // Counted lists live in Lists and so never reach the survey.
                foreach (var (name, row) in node.Props)
                {
                    if (name.Equals("parent", StringComparison.OrdinalIgnoreCase)) continue;
                    var vals = row.Skip(1).Select(v => (float?)(float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : null)).ToArray();
                    // A row whose values all parse as floats becomes a controller with 1 as its
                    // first element, so "colorStart 1 0.5 0" holds three floats. A row with no
                    // values or any non-number, such as "texture fire", becomes a space-joined
                    // text field.
                    if (vals.Length != 0 && vals.All(v => v is not null)) e.Controllers[name] = (1, vals.Select(v => v!.Value).ToArray());
                    else e.Fields[name] = string.Join(' ', row.Skip(1));
                }
                // The first emitter with a name wins, and later ones with the same name are
                // dropped.
                emitters.TryAdd(e.Node, e);
            }
            else if (key == "node" && t.Length > 2 && emitters.TryGetValue(t[2], out var owner))
            {
                // Collect the keyed controllers this animation sets on a known emitter.
                while (r._i < r._lines.Length)
                {
                    var row = r.NextTokens();
                    if (row.Length == 0 || row[0].Equals("endnode", StringComparison.OrdinalIgnoreCase)) break;
                    // Rows up to endnode are read, and those whose first token does not end in
                    // "key" are ignored.
                    if (!row[0].EndsWith("key", StringComparison.OrdinalIgnoreCase)) continue;
                    var rows = r.KeyRows(row).ToList();
                    // Each entry records the animation name, the controller name without its "key"
                    // suffix, the row count, each row's time from its first token, and the
                    // remaining tokens as floats, with non-numbers as 0.
                    owner.Animated.Add((anim, row[0][..^3], rows.Count, rows.Select(k => P(k[0])).ToArray(), rows.Select(k => k.Skip(1).Select(P).ToArray()).ToArray()));
                }
            }
        }
        return [.. emitters.Values];
    }
}
