/*
 * Parses a compiled binary MDL buffer into ModelData: a tree of parts that can carry meshes,
 * lights, emitters and references, plus named animations whose node trees become per-node keyframe
 * tracks. Read creates a reader, and ReadModel walks the root node with ReadNode. ReadNode reads
 * each node's controllers through Controllers, branches on the node's type bits to ReadMesh or
 * ReadEmitter, and recurses into children; ReadModel then loads each animation through
 * ReadAnimation and ReadAnimNode. Node data is addressed past a 12-byte header, while bulk vertex
 * arrays are addressed from a raw-data offset taken from that header. One work budget per reader,
 * charged by child, animation, controller, vertex, face and index-list counts, bounds the total
 * cost. Separate survey entry points walk the same trees and report raw emitter fields and
 * controller rows.
 */
using System.Buffers.Binary;
using System.Numerics;
using WelleDex.Content;

namespace WelleDex.Aurora.Models;

/// <summary>
/// Compiled-model MDL reader.
/// </summary>
public sealed class MdlBinaryReader
{
    /// <summary>
    /// The whole input buffer; every read indexes into it, and a read that runs past its end throws
    /// rather than returning partial data.
    /// </summary>
    private readonly byte[] _b;
    /// <summary>
    /// Absolute start of the raw data section: 12 plus the header uint at byte 4, so a stored value
    /// of 1000 puts raw arrays at byte 1012. Vertex, UV, normal, skin and index-list offsets are
    /// relative to it.
    /// </summary>
    private readonly int _raw;

    /// <summary>Node visits and table entries still claimable: the budget is a quarter of the file
    /// size, so traversal cost stays linear in the file however often its tables repeat entries.</summary>
    private long _work;

    /// <summary>Node-header offsets already read; a node reached twice is read once.</summary>
    private readonly HashSet<int> _nodes = new();

    /// <summary>
    /// Does no validation of its own; a buffer shorter than 8 bytes already fails at the header
    /// read here. The budget is set once per instance, so every tree walked by one reader draws on
    /// the same units.
    /// </summary>
    private MdlBinaryReader(byte[] b)
    {
        _b = b;
        _raw = 12 + (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4));
        _work = b.Length / 4;
    }

    /// <summary>
    /// Requires more than the 12 header bytes and a first uint of zero; for example, a 13-byte
    /// buffer starting with four zero bytes qualifies.
    /// </summary>
    public static bool IsBinary(byte[] buf) =>
        buf.Length > 12 && BinaryPrimitives.ReadUInt32LittleEndian(buf) == 0;

    /// <summary>
    /// Out-of-range spans, bad indices, overflow and missing keys are rethrown as
    /// InvalidDataException with an "MDL: " prefix. The budget's own InvalidDataException passes
    /// through unwrapped, so callers see one exception type for these failures.
    /// </summary>
    public static ModelData Read(byte[] buf)
    {
        try { return new MdlBinaryReader(buf).ReadModel(); }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException
            or OverflowException or KeyNotFoundException)
        { throw new InvalidDataException("MDL: " + e.Message, e); }
    }

    /// <summary>
    /// Subtracts units from _work and throws once it drops below zero. Zero or negative counts cost
    /// nothing; a uint count above int.MaxValue turns negative after the casts the callers make. A
    /// 4000-byte file allows 1000 units across all children, animations, controllers, vertices,
    /// faces and index triangles, in whatever order they are read.
    /// </summary>
    private void Spend(long units)
    {
        if (units > 0 && (_work -= units) < 0) throw new InvalidDataException("MDL: node, controller or face tables overlap");
    }

    /// <summary>
    /// Node type bits tested by ReadNode and ReadAnimNode; None marks an absent raw-array offset.
    /// Controller ids only make sense together with these bits. Id 88 is the light radius on light
    /// nodes but the birth rate on emitters, 140 is the light multiplier or gravity, and 128 or 132
    /// is mesh alpha or emitter fps and frame end.
    /// </summary>
    private const uint NodeLight = 0x0002, NodeEmitter = 0x0004, NodeReference = 0x0010, NodeMesh = 0x0020, NodeSkin = 0x0040, NodeDangly = 0x0100, NodeAabb = 0x0200,
        None = 0xFFFFFFFF;

    /// <summary>Controller type ids.</summary>
    private const int CtrlPosition = 8, CtrlOrientation = 20, CtrlScale = 36, CtrlLightColor = 76,
        CtrlLightRadius = 88, CtrlLightMultiplier = 140, CtrlMeshAlpha = 128, CtrlMeshAlphaAlt = 132,
        CtrlMeshSelfIllumination = 100, CtrlEmBirthrate = 88;

    /// <summary>Particle-system controller ids shared by node and animation controller arrays.</summary>
    internal static readonly Dictionary<int, EmitterParam> EmitterParams = new()
    {
        [CtrlLightRadius] = EmitterParam.BirthRate, [80] = EmitterParam.AlphaEnd, [84] = EmitterParam.AlphaStart,
        [92] = EmitterParam.BounceCo, [96] = EmitterParam.ColorEnd, [108] = EmitterParam.ColorStart,
        [120] = EmitterParam.CombineTime, [124] = EmitterParam.Drag, [128] = EmitterParam.Fps,
        [132] = EmitterParam.FrameEnd, [136] = EmitterParam.FrameStart, [140] = EmitterParam.Grav,
        [144] = EmitterParam.LifeExp, [148] = EmitterParam.Mass, [152] = EmitterParam.P2PBezier2,
        [156] = EmitterParam.P2PBezier3, [160] = EmitterParam.ParticleRot,
        [164] = EmitterParam.RandVel, [168] = EmitterParam.SizeStart,
        [172] = EmitterParam.SizeEnd, [176] = EmitterParam.SizeStartY, [180] = EmitterParam.SizeEndY,
        [184] = EmitterParam.Spread, [188] = EmitterParam.Threshold, [192] = EmitterParam.Velocity,
        [196] = EmitterParam.XSize, [200] = EmitterParam.YSize,
        [204] = EmitterParam.BlurLength, [208] = EmitterParam.LightningDelay, [212] = EmitterParam.LightningRadius,
        [216] = EmitterParam.LightningScale, [220] = EmitterParam.LightningSubDiv, [224] = EmitterParam.Detonate,
        [228] = EmitterParam.LightningZigZag,
        [464] = EmitterParam.AlphaMid, [468] = EmitterParam.ColorMid,
        [480] = EmitterParam.PercentStart,
        [481] = EmitterParam.PercentMid, [482] = EmitterParam.PercentEnd, [484] = EmitterParam.SizeMid,
        [488] = EmitterParam.SizeMidY,
    };

    /// <summary>
    /// Bit-to-name table for the emitter flags uint. SurveyNode writes one "1"/"0" field per entry,
    /// and ReadEmitter tests the same low eleven bits directly.
    /// </summary>
    internal static readonly (uint Bit, string Name)[] EmitterFlagNames =
    {
        (0x0001, "p2p"), (0x0002, "p2p_sel"), (0x0004, "affectedByWind"), (0x0008, "m_isTinted"),
        (0x0010, "bounce"), (0x0020, "random"), (0x0040, "inherit"), (0x0080, "inheritvel"),
        (0x0100, "inherit_local"), (0x0200, "splat"), (0x0400, "inherit_part"),
        (0x0800, "flag800"), (0x1000, "flag1000"), (0x2000, "flag2000"), (0x4000, "flag4000"), (0x8000, "flag8000"),
    };

    /// <summary>
    /// Display names used by ControllerName when surveying; ids missing from this table are shown
    /// as "ctrl" plus the number.
    /// </summary>
    internal static readonly Dictionary<int, string> EmitterControllerNames = new()
    {
        [CtrlPosition] = "position", [CtrlOrientation] = "orientation", [CtrlScale] = "scale",
        [80] = "alphaEnd", [84] = "alphaStart", [88] = "birthrate", [92] = "bounce_co", [96] = "colorEnd",
        [108] = "colorStart", [120] = "combinetime", [124] = "drag", [128] = "fps", [132] = "frameEnd",
        [136] = "frameStart", [140] = "grav", [144] = "lifeExp", [148] = "mass", [152] = "p2p_bezier2",
        [156] = "p2p_bezier3", [160] = "particleRot", [164] = "randvel", [168] = "sizeStart",
        [172] = "sizeEnd", [176] = "sizeStart_y", [180] = "sizeEnd_y", [184] = "spread", [188] = "threshold",
        [192] = "velocity", [196] = "xsize", [200] = "ysize", [204] = "blurlength",
        [208] = "lightningDelay", [212] = "lightningRadius", [216] = "lightningScale", [220] = "lightningSubDiv", [224] = "detonate",
        [464] = "alphaMid", [468] = "colorMid", [480] = "percentStart", [481] = "percentMid",
        [482] = "percentEnd", [484] = "sizeMid", [488] = "sizeMid_y",
    };

    /// <summary>
    /// U, F and S read node and header data and add the 12-byte header, so a stored offset of 0
    /// means the first byte after it. RawF and InRaw read the raw section from _raw instead. InRaw
    /// takes a long, so a uint offset stays non-negative and the sum cannot wrap; a span ending
    /// exactly at the buffer end is accepted.
    /// </summary>
    private uint U(int o) => BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(12 + o));
    private float F(int o) => BinaryPrimitives.ReadSingleLittleEndian(_b.AsSpan(12 + o));
    private string S(int o, int size) => Bin.FixedString(_b, 12 + o, size);
    private float RawF(int o) => BinaryPrimitives.ReadSingleLittleEndian(_b.AsSpan(_raw + o));
    private bool InRaw(long o, int size) => o >= 0 && !(_raw + o + size > _b.Length);

    /// <summary>
    /// Reads the header fields first, then the geometry tree from the root offset at +72, then the
    /// animation table. The classification indexes byte 126 of the buffer directly. Only the values
    /// 1, 2, 4 and 8 are recognised; any other value, combinations included, gives Other.
    /// </summary>
    private ModelData ReadModel()
    {
        // Node and array offsets are relative to the data after the 12-byte header.
        var model = new ModelData
        {
            Name = S(8, 64),
            AnimationScale = F(164), // MDLBinaryModel::animScale (0xA4)
            Supermodel = S(168, 64),
            Classification = _b[126] switch { 0x01 => ModelClassification.Effect, 0x02 => ModelClassification.Tile, 0x04 => ModelClassification.Character, 0x08 => ModelClassification.Door, _ => ModelClassification.Other },
        };
        // A supermodel named "null" in any letter case means none and becomes empty, the same rule
        // applied to texture, chunk and reference names.
        if (model.Supermodel.Equals("null", StringComparison.OrdinalIgnoreCase)) model.Supermodel = "";
        // Non-positive or NaN scales fall back to 1, so a stored -2 or 0 gives 1, while 0.5 is
        // kept.
        if (model.AnimationScale <= 0 || float.IsNaN(model.AnimationScale)) model.AnimationScale = 1;
        // When the root offset is valid, the root part is added first with parent -1, so it is
        // Parts[0].
        ReadNode((int)U(72), -1, model, 0);

        // Animation table: a uint array of animation offsets at header +120, with its count at
        // +124.
        int aOff = (int)U(120), aCount = (int)U(124);
        // Charged up front, so a count larger than the remaining budget fails before any animation
        // is read.
        Spend(aCount);
        for (int i = 0; i < aCount; i++)
        {
            var a = ReadAnimation((int)U(aOff + i * 4));
            // Keyed by name; a later animation with the same name replaces an earlier one.
            model.Animations[a.Name] = a;
        }
        return model;
    }

    /// <summary>
    /// Adds one ModelPart per reachable node in pre-order, then recurses into its children; Parent
    /// is the parent's index in Parts, so a parent always precedes its children.
    /// </summary>
    private void ReadNode(int o, int parent, ModelData m, int depth)
    {
        // Stops on a depth over 128, a zero or negative offset, a header that would not fit 112
        // bytes, or an offset already read anywhere in this model. The shared _nodes set makes
        // shared or cyclic child arrays yield each node once.
        if (depth > 128 || o <= 0 || 12 + o + 112 > _b.Length || !_nodes.Add(o)) return;
        var pt = new ModelPart { Name = S(o + 32, 32), Parent = parent };
        // The type bits choose at most one payload, in the order mesh, light, emitter, reference,
        // so a node with several bits set gets only the first match.
        uint typeMask = U(o + 108);

        var keys = Controllers(o);
        // Position and orientation come from the first row of their controllers; an orientation
        // needs four columns and is normalised by Q.
        if (keys.TryGetValue(CtrlPosition, out var p)) pt.Position = V3(p.Values, 0);
        if (keys.TryGetValue(CtrlOrientation, out var q) && q.Width >= 4)
            pt.Rotation = Q(q.Values, 0);

        if ((typeMask & NodeMesh) != 0)
        {
            // The skin and AABB bits are passed on so ReadMesh reads bone tables for skins and
            // skips index-list replacement for walkmeshes.
            pt.Mesh = ReadMesh(o, (typeMask & NodeSkin) != 0, (typeMask & NodeAabb) != 0);
            pt.Mesh.IsWalkmesh = (typeMask & NodeAabb) != 0;
            pt.Mesh.IsDangly = (typeMask & NodeDangly) != 0;
            // Read only for mesh nodes; other node types do not set TileFadeMode here.
            pt.TileFadeMode = (int)U(o + 488);
            // Id 128 wins over 132 when both exist. Values[0] always exists because Controllers
            // keeps only controllers with at least one row and one column.
            if ((keys.TryGetValue(CtrlMeshAlpha, out var al) || keys.TryGetValue(CtrlMeshAlphaAlt, out al))) pt.Mesh.Alpha = al.Values[0];
            if (keys.TryGetValue(CtrlMeshSelfIllumination, out var si) && si.Width >= 3)
                pt.Mesh.SelfIllumination = V3(si.Values, 0);
        }
        else if ((typeMask & NodeLight) != 0)
        {
            // Light settings sit at +176 to +192; any nonzero uint counts as true.
            pt.Light = new LightData
            {
                Priority = (int)U(o + 176), IsDynamic = U(o + 184) != 0, AffectsDynamic = U(o + 188) != 0,
                Shadow = U(o + 192) != 0,
            };
            if (keys.TryGetValue(CtrlLightColor, out var lc) && lc.Width >= 3) pt.Light.Color = V3(lc.Values, 0);
            // Radius and multiplier take only the first value of the first row.
            if (keys.TryGetValue(CtrlLightRadius, out var lr)) pt.Light.Radius = lr.Values[0];
            if (keys.TryGetValue(CtrlLightMultiplier, out var lm)) pt.Light.Multiplier = lm.Values[0];
        }
        else if ((typeMask & NodeEmitter) != 0) { pt.Emitter = ReadEmitter(o, keys); }
        else if ((typeMask & NodeReference) != 0 && 12 + o + 180 <= _b.Length)
        {
            // The branch condition checks that the header reaches 180 bytes; without them the part
            // gets no reference payload.
            string rm = S(o + 112, 64);
            pt.Reference = new ModelReference
            {
                Model = rm.Equals("null", StringComparison.OrdinalIgnoreCase) ? "" : rm,
                Reattachable = U(o + 176) != 0,
            };
        }

        // The index is taken before the part is added and before the children are read, so it is
        // this part's own position and becomes their Parent.
        int index = m.Parts.Count;
        m.Parts.Add(pt);

        // Node: 0x48 child array, 0x4C child count.
        int childOff = (int)U(o + 72), childCount = (int)U(o + 76);
        // Children are offsets in a uint array at +72, with the count at +76; the count is charged
        // before the loop.
        Spend(childCount);
        for (int i = 0; i < childCount; i++)
            ReadNode((int)U(childOff + i * 4), index, m, depth + 1);
    }

    /// <summary>Controllers: a (type, rows, time index, data index, columns) header plus
    /// row*(columns or 3*columns floats) frame data.</summary>
    private Dictionary<int, Keys> Controllers(int o)
    {
        var result = new Dictionary<int, Keys>();
        // Controller records start at +84 with their count at +88; the shared float array starts
        // at +96 with its count at +100. Indices in the records count floats, so float i sits at
        // frameOff + 4i.
        int ctrlOff = (int)U(o + 84), rowCount = (int)U(o + 88);
        int frameOff = (int)U(o + 96), frameCount = (int)U(o + 100);
        // If the float array does not fit in the buffer, frameCount becomes 0 and the bounds
        // checks below compare against zero.
        if (frameCount < 0 || 12L + frameOff + frameCount * 4L > _b.Length) frameCount = 0;
        // Every record is charged, including ones that are later skipped.
        Spend(rowCount);
        for (int c = 0; c < rowCount; c++)
        {
            int cp = 12 + ctrlOff + c * 12;
            // Records are 12 bytes each; a table that runs off the buffer is cut short instead of
            // failing.
            if (cp + 12 > _b.Length) break;
            int type = (int)BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(cp));
            int rows = BinaryPrimitives.ReadInt16LittleEndian(_b.AsSpan(cp + 4));
            int ti = BinaryPrimitives.ReadInt16LittleEndian(_b.AsSpan(cp + 6));
            int di = BinaryPrimitives.ReadInt16LittleEndian(_b.AsSpan(cp + 8));
            // The low four bits give the columns kept per row. Bit 0x10 makes each stored row
            // three times that wide, and only its first columns are read.
            int b = _b[cp + 10];
            if (rows <= 0) continue;
            int count = b & 0x0F;
            int stride = (b & 0x10) != 0 ? count * 3 : count;
            // Example: count 4 with bit 0x10 gives stride 12. With 2 rows and data index 5, the
            // last float read is 5 + 12 + 3 = 20, so frameCount must be at least 21.
            if (count == 0 || ti + rows > frameCount || di + (rows - 1) * stride + count > frameCount) continue;
            // Values are stored row-major with Width floats per row and one time per row.
            var k = new Keys { Times = new float[rows], Values = new float[rows * count], Width = count };
            for (int r = 0; r < rows; r++)
            {
                k.Times[r] = F(frameOff + (ti + r) * 4);
                for (int i = 0; i < count; i++)
                    k.Values[r * count + i] = F(frameOff + (di + r * stride + i) * 4);
            }
            // A repeated type id replaces the earlier controller.
            result[type] = k;
        }
        return result;
    }

    /// <summary>
    /// Treats v as rows of three floats; row 1 reads indices 3 to 5.
    /// </summary>
    private static Vector3 V3(float[] v, int row) => new(v[row * 3], v[row * 3 + 1], v[row * 3 + 2]);
    /// <summary>
    /// Treats v as rows of four floats. A quaternion with squared length at most 1e-8 becomes
    /// identity instead of being normalised: (0,0,0,0) gives identity, while (0,0,0,2) gives
    /// (0,0,0,1).
    /// </summary>
    private static Quaternion Q(float[] v, int row)
    {
        var q = new Quaternion(v[row * 4], v[row * 4 + 1], v[row * 4 + 2], v[row * 4 + 3]);
        return q.LengthSquared() > 1e-8f ? Quaternion.Normalize(q) : Quaternion.Identity;
    }

    /// <summary>
    /// Material and texture come from the node header, the vertex, UV, normal and skin arrays from
    /// the raw section, and the faces from node data.
    /// </summary>
    private MeshData ReadMesh(int o, bool skin, bool walkmesh)
    {
        var m = new MeshData
        {
            Diffuse = new Vector3(F(o + 172), F(o + 176), F(o + 180)),
            Ambient = new Vector3(F(o + 184), F(o + 188), F(o + 192)),
            Specular = new Vector3(F(o + 196), F(o + 200), F(o + 204)), // renderMeshSpecular
            Shadow = U(o + 212) != 0,
            Beaming = U(o + 216) != 0,
            Render = U(o + 220) != 0,
            TransparencyHint = (int)U(o + 224),
            Texture = S(o + 232, 64),
        };
        if (m.Texture.Equals("null", StringComparison.OrdinalIgnoreCase)) m.Texture = "";
        // The vertex count is a uint16 at +560, so at most 65535 vertices, and products such as
        // vertexCount * 16 cannot overflow.
        int vertexCount = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(12 + o + 560));
        uint vertexOff = U(o + 556), uvOff = U(o + 564), normalOff = U(o + 580);
        // Without a usable vertex array the mesh keeps only its sellarenl fields and gets no faces.
        if (vertexOff == None || vertexCount == 0 || !InRaw(vertexOff, vertexCount * 12)) return m;
        // Vertices are charged only after their array is known to fit.
        Spend(vertexCount);

        m.Vertices = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; i++)
            m.Vertices[i] = new Vector3(RawF((int)vertexOff + i * 12), RawF((int)vertexOff + i * 12 + 4), RawF((int)vertexOff + i * 12 + 8));
        // UVs and normals are optional and are dropped whole when their offset is None or the
        // array does not lie fully inside the buffer.
        if (uvOff != None && InRaw(uvOff, vertexCount * 8))
        {
            // V is stored flipped, so a stored 0.25 becomes 0.75.
            m.Uvs = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
                m.Uvs[i] = new Vector2(RawF((int)uvOff + i * 8), 1 - RawF((int)uvOff + i * 8 + 4)); // BW V-flip
        }
        if (normalOff != None && InRaw(normalOff, vertexCount * 12))
        {
            m.Normals = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
                m.Normals[i] = new Vector3(RawF((int)normalOff + i * 12), RawF((int)normalOff + i * 12 + 4), RawF((int)normalOff + i * 12 + 8));
        }

        // Faces: 32-byte records, surface id at +16 and vertex indices at +26.
        int faceOff = (int)U(o + 120), faceCount = (int)U(o + 124);
        // Faces are charged before they are read. A negative count is not charged, and the List
        // capacity below then throws, which Read reports as InvalidDataException.
        Spend(faceCount);
        var indices = new List<int>(faceCount * 3);
        var surfaces = new List<int>(faceCount);
        for (int i = 0; i < faceCount; i++)
        {
            int fp = 12 + faceOff + i * 32;
            // The face table is cut short at the end of the buffer instead of failing.
            if (fp + 32 > _b.Length) break;
            int i0 = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(fp + 26));
            int i1 = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(fp + 28));
            int i2 = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(fp + 30));
            // A face with any out-of-range index is dropped together with its surface id, keeping
            // three Indices per FaceSurfaces entry. If index lists replace Indices below,
            // FaceSurfaces stays as built from the face records.
            if (i0 >= vertexCount || i1 >= vertexCount || i2 >= vertexCount) continue;
            indices.Add(i0); indices.Add(i2); indices.Add(i1); // engine winding is reversed from Y-up loaders
            surfaces.Add((int)BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(fp + 16)));
        }
        m.Indices = indices.ToArray();
        m.FaceSurfaces = surfaces.ToArray();

        // Outside walkmeshes, the raw index lists replace the face indices when they hold more.
        if (!walkmesh && IndexLists(o, vertexCount) is { } lists && lists.Count > indices.Count) m.Indices = lists.ToArray();

        // Skin data needs both raw offsets present and fully in range: 16 bytes of weights (four
        // floats) and 8 bytes of bones (four int16) per vertex. Otherwise BoneParts and
        // BoneWeights stay unset.
        if (skin) // MDLBinaryNodeHeader weight/bone tables
        {
            uint weightsOffset = U(o + 636), bonesOffset = U(o + 640);
            if (weightsOffset != None && bonesOffset != None
                && InRaw(weightsOffset, vertexCount * 16) && InRaw(bonesOffset, vertexCount * 8))
            {
                // The 17-slot array on the skin header maps per-vertex bone indices to parts.
                var map = new int[17];
                // The map entries are int16 values at node header +688.
                for (int i = 0; i < 17; i++) map[i] = BinaryPrimitives.ReadInt16LittleEndian(_b.AsSpan(12 + o + 688 + i * 2));
                m.BoneParts = new int[vertexCount * 4];
                m.BoneWeights = new float[vertexCount * 4];
                for (int v = 0; v < vertexCount; v++)
                    for (int k = 0; k < 4; k++)
                    {
                        int raw = BinaryPrimitives.ReadInt16LittleEndian(_b.AsSpan(_raw + (int)bonesOffset + v * 8 + k * 2));
                        float w = RawF((int)weightsOffset + v * 16 + k * 4);
                        // Example: raw 2 with map[2] = 5 gives part 5 with its weight. A raw -1, a
                        // raw of 17 or more, or a negative map entry gives part -1 with weight 0.
                        int part = raw >= 0 && raw < 17 ? map[raw] : -1;
                        m.BoneParts[v * 4 + k] = part;
                        m.BoneWeights[v * 4 + k] = part >= 0 ? w : 0;
                    }
            }
        }
        return m;
    }

    /// <summary>The raw triangle index arrays, or null when any of them is malformed or out of
    /// range.</summary>
    private List<int>? IndexLists(int o, int vertexCount)
    {
        // The table at +516 holds each list's index count and the table at +528 each list's
        // raw-section offset; +520 and +532 hold the lengths of these tables.
        uint arrayOff = U(o + 516), arrayCount = U(o + 520), countOff = U(o + 528), countCount = U(o + 532);
        // Requires 1 to 64 lists, an offset table at least as long as the count table, and both
        // tables inside the buffer; otherwise there are no lists.
        if (arrayCount == 0 || arrayCount > 64 || countCount < arrayCount || arrayOff == None || countOff == None
            || 12L + arrayOff + arrayCount * 4 > _b.Length || 12L + countOff + arrayCount * 4 > _b.Length) return null;
        var indices = new List<int>();
        for (int a = 0; a < arrayCount; a++)
        {
            uint n = U((int)arrayOff + a * 4);
            uint at = U((int)countOff + a * 4);
            // Empty lists are skipped without rejecting the others.
            if (n == 0) continue;
            // One bad list rejects all of them: its count must be a multiple of 3 and at most
            // 196608, its offset must be present, and its uint16 data must lie fully in range.
            if (n % 3 != 0 || n > 196608 || at == None || !InRaw(at, (int)n * 2)) return null;
            // Charged per triangle.
            Spend(n / 3);
            for (int k = 0; k < n; k += 3)
            {
                int i0 = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(_raw + (int)at + k * 2));
                int i1 = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(_raw + (int)at + k * 2 + 2));
                int i2 = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(_raw + (int)at + k * 2 + 4));
                // An index past the vertex array also rejects everything, so a partial list never
                // replaces the face indices.
                if (i0 >= vertexCount || i1 >= vertexCount || i2 >= vertexCount) return null;
                // Uses the same reversed winding as the face records.
                indices.Add(i0); indices.Add(i2); indices.Add(i1);
            }
        }
        // If every list is empty the result is null, and the caller keeps the face indices.
        return indices.Count > 0 ? indices : null;
    }

    // emitter header offsets
    private EmitterData ReadEmitter(int o, Dictionary<int, Keys> keys)
    {
        // The emitter header runs from +112 to the flags at +324, whose bits are decoded into the
        // boolean properties below.
        uint flags = U(o + 324);
        string chunk = S(o + 296, 16);
        // Grid sizes are clamped to 1..64 as uints, so 0 gives 1, while 100 and 0xFFFFFFFF give
        // 64. The alpha, velocity, spread and mass defaults hold only until a controller sets
        // them.
        var e = new EmitterData
        {
            DeadSpace = F(o + 112), BlastRadius = F(o + 116), BlastLength = F(o + 120),
            GridX = (int)Math.Max(1, Math.Min(64, U(o + 124))), GridY = (int)Math.Max(1, Math.Min(64, U(o + 128))),
            SpawnType = (int)U(o + 132), Update = S(o + 136, 32), Render = S(o + 168, 32),
            Blend = S(o + 200, 32), Texture = S(o + 232, 64),
            Chunk = chunk.Equals("null", StringComparison.OrdinalIgnoreCase) ? "" : chunk,
            TwoSided = U(o + 312) != 0, Loop = U(o + 316) != 0,
            RenderOrder = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(12 + o + 320)),
            P2P = (flags & 0x0001) != 0, P2PBezier = (flags & 0x0002) != 0,
            AffectedByWind = (flags & 0x0004) != 0, Tinted = (flags & 0x0008) != 0, Bounce = (flags & 0x0010) != 0,
            Random = (flags & 0x0020) != 0, Inherit = (flags & 0x0040) != 0, InheritVel = (flags & 0x0080) != 0,
            InheritLocal = (flags & 0x0100) != 0, Splat = (flags & 0x0200) != 0, InheritPart = (flags & 0x0400) != 0,
            AlphaStart = 1, AlphaEnd = 1, RandomVelocity = 0, Spread = 0, Mass = 0,
        };
        // Spawn types other than 0 and 1 become 0; a uint above int.MaxValue casts to a negative
        // number and is reset too.
        if (e.SpawnType is < 0 or > 1) e.SpawnType = 0;

        // Emitter controllers set their first row's values; colours take three.
        foreach (var (type, k) in keys)
        {
            // Only ids in EmitterParams apply; position, orientation and other ids on the node are
            // ignored here.
            if (!EmitterParams.TryGetValue(type, out var param)) continue;
            // Colour parameters need three columns and set their three components from the first
            // row.
            if (EmitterData.IsColor(param))
            {
                if (k.Width < 3) continue;
                for (int i = 0; i < 3; i++) e.Set(param, k.Values[i], i);
            }
            else e.Set(param, k.Values[0], 0);
        }
        return e;
    }

    /// <summary>
    /// Takes the first column of every row: with Width 3 and two rows it returns Values[0] and
    /// Values[3].
    /// </summary>
    private static float[] Column(Keys k)
    {
        var a = new float[k.Times.Length];
        for (int r = 0; r < a.Length; r++) a[r] = k.Values[r * k.Width];
        return a;
    }

    /// <summary>Animation: a named event list and a node tree - same node format, drivers only.</summary>
    private ModelAnimation ReadAnimation(int o)
    {
        // Name at +8, length at +112, transition at +116, root node name at +120.
        var a = new ModelAnimation { Name = S(o + 8, 64), Length = F(o + 112), Transition = F(o + 116), Root = S(o + 120, 64) };
        // Events are 36-byte records, a time float followed by a 32-byte name. At most 256 are
        // read, and they are not charged to the budget.
        int evOff = (int)U(o + 184), evCount = (int)U(o + 188);
        for (int i = 0; i < evCount && i < 256; i++)
            a.Events.Add((F(evOff + i * 36), S(evOff + i * 36 + 4, 32)));
        // Each animation gets its own visited set, separate from _nodes, so it may revisit offsets
        // already read as geometry; only repeats within one animation are skipped.
        ReadAnimNode((int)U(o + 72), a, 0, new HashSet<int>());
        return a;
    }

    private void ReadAnimNode(int o, ModelAnimation anim, int depth, HashSet<int> seen)
    {
        // Uses the same guards as ReadNode, checked against this animation's own set.
        if (depth > 128 || o <= 0 || 12 + o + 112 > _b.Length || !seen.Add(o)) return;
        var keys = Controllers(o);
        uint typeMask = U(o + 108);
        // Each candidate controller is accepted only on the node type that owns it; light colour
        // also needs three columns.
        Keys? birth = (typeMask & NodeEmitter) != 0 && keys.TryGetValue(CtrlEmBirthrate, out var bk) ? bk : null;
        Keys? mult = (typeMask & NodeLight) != 0 && keys.TryGetValue(CtrlLightMultiplier, out var mk) ? mk : null;
        Keys? col = (typeMask & NodeLight) != 0 && keys.TryGetValue(CtrlLightColor, out var ck) && ck.Width >= 3 ? ck : null;
        Keys? rad = (typeMask & NodeLight) != 0 && keys.TryGetValue(CtrlLightRadius, out var rk) ? rk : null;
        bool em = (typeMask & NodeEmitter) != 0;
        // As in ReadNode, id 128 is preferred over 132.
        Keys? al = (typeMask & NodeMesh) != 0 && (keys.TryGetValue(CtrlMeshAlpha, out var al2) || keys.TryGetValue(CtrlMeshAlphaAlt, out al2)) ? al2 : null;
        // A track is made only if at least one driver this reader uses is present; the node's
        // children are read either way. If position is present, pk holds it; otherwise the later
        // checks run and pk stays null.
        if ((keys.TryGetValue(CtrlPosition, out var pk) || keys.ContainsKey(CtrlOrientation) || birth != null || mult != null
            || col != null || rad != null || al != null || keys.ContainsKey(CtrlScale)
            || (em && keys.Keys.Any(EmitterParams.ContainsKey))))
        {
            var t = new AnimationTrack();
            if (keys.TryGetValue(CtrlScale, out var sk)) { t.ScaleTimes = sk.Times; t.Scales = Column(sk); }
            // Emitter nodes copy every recognised emitter controller whole, with all rows and
            // columns; colour controllers are copied only when they have three columns.
            if (em) foreach (var (type, kv) in keys) if (EmitterParams.TryGetValue(type, out var param) && (!EmitterData.IsColor(param) || kv.Width >= 3))
                t.EmitterKeys[param] = new KeyTrack { Times = kv.Times, Values = kv.Values, Width = kv.Width };
            if (al != null) { t.AlphaTimes = al.Times; t.Alphas = Column(al); }
            if (col != null)
            {
                t.LightColorTimes = col.Times;
                t.LightColors = new Vector3[col.Times.Length];
                for (int r = 0; r < col.Times.Length; r++) t.LightColors[r] = V3(col.Values, r);
            }
            if (birth != null) { t.BirthRateTimes = birth.Times; t.BirthRates = Column(birth); }
            if (mult != null) { t.LightTimes = mult.Times; t.LightMultipliers = Column(mult); }
            if (rad != null) { t.LightRadiusTimes = rad.Times; t.LightRadii = Column(rad); }
            // A position controller narrower than three columns still creates the track but adds
            // no positions.
            if (pk != null && pk.Width >= 3)
            {
                t.PositionTimes = pk.Times;
                t.Positions = new Vector3[pk.Times.Length];
                for (int r = 0; r < pk.Times.Length; r++) t.Positions[r] = V3(pk.Values, r);
            }
            // Each orientation row is normalised separately by Q.
            if (keys.TryGetValue(CtrlOrientation, out var qk) && qk.Width >= 4)
            {
                t.RotationTimes = qk.Times;
                t.Rotations = new Quaternion[qk.Times.Length];
                for (int r = 0; r < qk.Times.Length; r++) t.Rotations[r] = Q(qk.Values, r);
            }
            // Tracks are keyed by node name, so when two nodes in one animation share a name, only
            // the later track is kept.
            anim.Tracks[S(o + 32, 32)] = t;
        }

        int childOff = (int)U(o + 72), childCount = (int)U(o + 76);
        Spend(childCount);
        for (int i = 0; i < childCount; i++) ReadAnimNode((int)U(childOff + i * 4), anim, depth + 1, seen);
    }

    /// <summary>Raw emitter header survey for compatibility and completeness tests.</summary>
    public static List<RawEmitter> SurveyEmitters(byte[] buf)
    {
        // Not wrapped like Read: bad offsets throw the underlying exceptions, and Controllers
        // still charges the budget.
        var r = new MdlBinaryReader(buf);
        // Keyed by node name, ignoring case. The geometry tree is surveyed first because
        // SurveyAnimNode records only names already present.
        var into = new Dictionary<string, RawEmitter>(StringComparer.OrdinalIgnoreCase);
        r.SurveyNode((int)r.U(72), into, 0);
        int aOff = (int)r.U(120), aCount = (int)r.U(124);
        // At most 512 animations; each animation's root offset is at its header +72 and its name
        // at +8.
        for (int i = 0; i < aCount && i < 512; i++)
        {
            int anim = (int)r.U(aOff + i * 4);
            r.SurveyAnimNode((int)r.U(anim + 72), r.S(anim + 8, 64), into, 0);
        }
        return into.Values.ToList();
    }

    private void SurveyNode(int o, Dictionary<string, RawEmitter> into, int depth)
    {
        // Same guards as ReadNode but with no visited set; the depth limit and the 4096-child cap
        // bound the walk.
        if (depth > 128 || o <= 0 || 12 + o + 112 > _b.Length) return;
        uint typeMask = U(o + 108);
        // Requires the emitter bit and a header reaching +328 so the flags can be read.
        if ((typeMask & 4) != 0 && 12 + o + 328 <= _b.Length)
        {
            var e = new RawEmitter { Node = S(o + 32, 32) };
            // Values are stored as read, without the clamping, "null" handling or spawn-type reset
            // that ReadEmitter applies; floats keep at most three decimals.
            e.Fields["deadspace"] = F(o + 112).ToString("0.###");
            e.Fields["blastRadius"] = F(o + 116).ToString("0.###");
            e.Fields["blastLength"] = F(o + 120).ToString("0.###");
            e.Fields["xgrid"] = U(o + 124).ToString();
            e.Fields["ygrid"] = U(o + 128).ToString();
            e.Fields["spawntype"] = U(o + 132).ToString();
            e.Fields["update"] = S(o + 136, 32);
            e.Fields["render"] = S(o + 168, 32);
            e.Fields["blend"] = S(o + 200, 32);
            e.Fields["texture"] = S(o + 232, 64);
            e.Fields["chunkName"] = S(o + 296, 16);
            e.Fields["twosidedtex"] = U(o + 312).ToString();
            e.Fields["loop"] = U(o + 316).ToString();
            e.Fields["renderorder"] = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(12 + o + 320)).ToString();
            // The two bytes between render order and flags are recorded as they are.
            e.Fields["byte142"] = _b[12 + o + 322].ToString();
            e.Fields["byte143"] = _b[12 + o + 323].ToString();
            uint flags = U(o + 324);
            // Flags appear both as hex, so 0x41 gives "0x41", and as one field per named bit.
            e.Fields["flags"] = "0x" + flags.ToString("X");
            foreach (var (bit, name) in MdlBinaryReader.EmitterFlagNames)
                e.Fields[name] = (flags & bit) != 0 ? "1" : "0";
            // For each controller, only its row count and first row are recorded.
            foreach (var (type, k) in Controllers(o))
                e.Controllers[ControllerName(type)] = (k.Times.Length, k.Values.Take(k.Width).ToArray());
            // The first emitter found with a given name wins.
            into.TryAdd(e.Node, e);
        }
        int childOff = (int)U(o + 72), childCount = (int)U(o + 76);
        for (int i = 0; i < childCount && i < 4096; i++)
            SurveyNode((int)U(childOff + i * 4), into, depth + 1);
    }

    /// <summary>Animation evaluators only: rows, times and values by controller, each keyed by
    /// the emitter it drives.</summary>
    private void SurveyAnimNode(int o, string anim, Dictionary<string, RawEmitter> into, int depth)
    {
        if (depth > 128 || o <= 0 || 12 + o + 112 > _b.Length) return;
        // Only nodes whose name matches a surveyed emitter contribute. Each controller adds one
        // entry with all its times and its values split into rows of Width.
        if (into.TryGetValue(S(o + 32, 32), out var e))
            foreach (var (type, k) in Controllers(o))
                e.Animated.Add((anim, ControllerName(type), k.Times.Length, k.Times,
                    Enumerable.Range(0, k.Times.Length).Select(r =>
                        k.Values.Skip(r * k.Width).Take(k.Width).ToArray()).ToArray()));
        int childOff = (int)U(o + 72), childCount = (int)U(o + 76);
        for (int i = 0; i < childCount && i < 4096; i++)
            SurveyAnimNode((int)U(childOff + i * 4), anim, into, depth + 1);
    }

    /// <summary>Controller ids present on animation evaluators, with rows (all models).</summary>
    public static List<(string Anim, string Ctrl, int Rows)> SurveyAnimatedControllers(byte[] buf)
    {
        // Walks only the animation trees, not the geometry, for at most 512 animations.
        var r = new MdlBinaryReader(buf);
        var found = new List<(string, string, int)>();
        int aOff = (int)r.U(120), aCount = (int)r.U(124);
        for (int i = 0; i < aCount && i < 512; i++)
        {
            int anim = (int)r.U(aOff + i * 4);
            r.AnimControllers((int)r.U(anim + 72), found, 0);
        }
        return found;
    }

    private void AnimControllers(int o, List<(string, string, int)> into, int depth)
    {
        if (depth > 128 || o <= 0 || 12 + o + 112 > _b.Length) return;
        uint typeMask = U(o + 108);
        // The first tuple item holds the node kind, chosen in the order emitter, light, mesh,
        // otherwise dummy.
        string kind = (typeMask & 4) != 0 ? "emitter" : (typeMask & 2) != 0 ? "light" : (typeMask & 0x20) != 0 ? "mesh" : "dummy";
        foreach (var (type, k) in Controllers(o))
            into.Add((kind, kind == "mesh" ? MeshControllerName(type) : kind == "emitter" ? ControllerName(type) : "ctrl" + type, k.Times.Length));
        int childOff = (int)U(o + 72), childCount = (int)U(o + 76);
        for (int i = 0; i < childCount && i < 4096; i++)
            AnimControllers((int)U(childOff + i * 4), into, depth + 1);
    }

    /// <summary>
    /// Mesh ids reuse numbers that the emitter table names differently, so meshes get their own
    /// names; 128 and 132 both map to alpha, as in ReadNode.
    /// </summary>
    private static string MeshControllerName(int type) => type switch
    {
        8 => "position",
        20 => "orientation",
        36 => "scale",
        100 => "selfillumcolor",
        128 or 132 => "alpha",
        _ => "ctrl" + type,
    };

    /// <summary>
    /// Unknown ids fall back to "ctrl" plus the number, so 999 gives "ctrl999".
    /// </summary>
    private static string ControllerName(int type) =>
        MdlBinaryReader.EmitterControllerNames.TryGetValue(type, out var name) ? name : "ctrl" + type;

    /// <summary>
    /// One parsed controller: Times holds one entry per row, and Values holds rows * Width floats
    /// in row-major order.
    /// </summary>
    private sealed class Keys
    {
        public int Width;
        public float[] Times = Array.Empty<float>();
        public float[] Values = Array.Empty<float>();
    }
}
