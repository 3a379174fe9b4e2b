/*
 * Builds a GuiLayout from a GUI file by reading it as GFF, mapping each struct's Obj_ fields onto
 * a GuiNode and recursing into Obj_ChildList. Missing fields take the Gff accessors' fallbacks,
 * and a buffer too short for a GFF header yields a single node with defaults.
 */
using System.Numerics;
using WelleDex.Content;

namespace WelleDex.Aurora.Formats;

/// <summary>Converts a GUI file's GFF into the renderer's object tree, following
/// <c>Obj_ChildList</c> from the root struct down to a fixed depth.</summary>
public static class GuiReader
{
    public static GuiLayout Read(byte[] data, string name = "")
    {
        var root = Gff.Read(data);
        return new GuiLayout { Name = name, Root = Node(root, 0) };
    }

    /// <summary>
    /// Children are read only while depth is below 32, so nodes at depth 32 get no children added.
    /// </summary>
    private static GuiNode Node(GffStruct s, int depth)
    {
        // HasPosition and HasLabel record whether Obj_X and Obj_Label_X exist, because the vectors
        // are filled with zeros when those fields are absent.
        var node = new GuiNode
        {
            Tag = s.GetString("Obj_Tag"), Kind = (GuiKind)s.GetInt("Obj_Type"), ResRef = s.GetString("Obj_ResRef"),
            Parent = s.GetString("Obj_Parent"), ParentHook = s.GetString("Obj_Parent_Hook"),
            Layer = (int)s.GetInt("Obj_Layer"), Locked = s.GetInt("Obj_Locked") != 0,
            HasPosition = s.Has("Obj_X"), Position = new Vector3(s.GetFloat("Obj_X"), s.GetFloat("Obj_Y"), s.GetFloat("Obj_Z")),
            HasLabel = s.Has("Obj_Label_X"),
            LabelPosition = new Vector3(s.GetFloat("Obj_Label_X"), s.GetFloat("Obj_Label_Y"), s.GetFloat("Obj_Label_Z")),
            LabelSize = new Vector2(s.GetFloat("Obj_Label_Width"), s.GetFloat("Obj_Label_Height")),
        };
        // Checked and Length are set only when present, leaving GuiNode's own defaults otherwise.
        if (s.Has("Obj_Checked")) node.Checked = s.GetInt("Obj_Checked") != 0;
        if (s.Has("Obj_Length")) node.Length = (int)s.GetInt("Obj_Length");
        var cap = s.GetStruct("Obj_Caption");
        if (cap is not null)
        {
            // A missing Obj_StrRef becomes uint.MaxValue, and each colour channel defaults to 1.
            node.Caption = new GuiCaption
            {
                StrRef = (uint)cap.GetInt("Obj_StrRef", uint.MaxValue), Text = cap.GetString("AurString_Text"),
                Font = cap.GetString("AurString_Font"),
                Color = new Vector4(cap.GetFloat("AurString_ColorR", 1), cap.GetFloat("AurString_ColorG", 1),
                                    cap.GetFloat("AurString_ColorB", 1), cap.GetFloat("AurString_ColorA", 1)),
                AlignH = cap.GetFloat("AurString_AlignH"), AlignV = cap.GetFloat("AurString_AlignV"),
            };
        }
        if (depth < 32)
            foreach (var child in s.GetList("Obj_ChildList")) node.Children.Add(Node(child, depth + 1));
        return node;
    }
}
