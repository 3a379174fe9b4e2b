/*
 * Turns a dlg GFF struct into plain objects: Load copies the top-level settings, then builds the
 * entry nodes, the reply nodes and the starting links, each in list order. Node builds every node,
 * and Link builds every link, whether it sits under a node or in StartingList. An entry's links
 * are read from its RepliesList field and a reply's links from EntriesList.
 */
using WelleDex.Aurora.Formats;

namespace WelleDex.Game.Conversations
{
    /// <summary>An outgoing link from a node to one of the dialog's entries (when spoken) or replies (when listened to).</summary>
    public sealed class DialogLink
    {
        public int Index;
        public string Active = "";
        public readonly Dictionary<string, string> ConditionParams = new();
        public bool IsChild;
    }

    /// <summary>One entry (NPC line) or reply (PC choice) in a dlg tree, with everything that fires when it does.</summary>
    public sealed class DialogNode
    {
        public int Animation;
        public bool AnimLoop;
        public LocString Text = new();
        public string Speaker = "";
        public string Script = "";
        public readonly Dictionary<string, string> ActionParams = new();
        public string Sound = "";
        public float Delay = -1;
        public string Quest = "";
        public int QuestEntry = -1;
        public readonly List<DialogLink> Links = new();
    }

    /// <summary>A parsed dlg tree.</summary>
    public sealed class Dialog
    {
        public bool PreventZoomIn;
        public int DelayEntry;
        public int DelayReply;
        public string EndScript = "";
        public string AbortScript = "";
        public readonly List<DialogNode> Entries = new();
        public readonly List<DialogNode> Replies = new();
        public readonly List<DialogLink> Starts = new();

        public static Dialog Load(GffStruct g)
        {
            Dialog dlg = new()
            {
                EndScript = g.GetString("EndConversation"),
                AbortScript = g.GetString("EndConverAbort"),
                PreventZoomIn = g.GetInt("PreventZoomIn") != 0,
                DelayEntry = (int)g.GetInt("DelayEntry"),
                DelayReply = (int)g.GetInt("DelayReply")
            };
            // List order is kept, so a node's position in Entries or Replies matches its position
            // in the stored list.
            foreach (GffStruct s in g.GetList("EntryList")) dlg.Entries.Add(Node(s, "RepliesList"));
            foreach (GffStruct s in g.GetList("ReplyList")) dlg.Replies.Add(Node(s, "EntriesList"));
            foreach (GffStruct s in g.GetList("StartingList")) dlg.Starts.Add(Link(s));
            return dlg;
        }

        private static DialogNode Node(GffStruct s, string linkList)
        {
            // QuestEntry falls back to -1 when the struct lacks the field, the same value as the
            // field's default, so an absent field and an unset node read alike.
            DialogNode n = new()
            {
                Text = s.GetLocString("Text"),
                Speaker = s.GetString("Speaker"),
                Script = s.GetString("Script"),
                Animation = (int)s.GetInt("Animation"),
                AnimLoop = s.GetInt("AnimLoop", 1) != 0,
                Sound = s.GetString("Sound"),
                Quest = s.GetString("Quest"),
                QuestEntry = s.Has("QuestEntry") ? (int)s.GetInt("QuestEntry") : -1
            };
            long delay = s.GetInt("Delay");
            // A stored delay equal to uint.MaxValue maps to -1, the same as the field's default.
            // Any other value is kept as it is, so 500 becomes 500.
            n.Delay = delay == uint.MaxValue ? -1 : delay;
            // Repeated keys do not throw, because the indexer overwrites; the last pair with a
            // given key wins. The condition parameters of a link are read the same way.
            foreach (GffStruct p in s.GetList("ActionParams"))
                n.ActionParams[p.GetString("Key")] = p.GetString("Value");
            foreach (GffStruct l in s.GetList(linkList)) n.Links.Add(Link(l));
            return n;
        }

        private static DialogLink Link(GffStruct s)
        {
            DialogLink l = new()
            {
                Index = (int)s.GetInt("Index"),
                Active = s.GetString("Active"),
                IsChild = s.GetInt("IsChild") != 0
            };
            foreach (GffStruct p in s.GetList("ConditionParams"))
                l.ConditionParams[p.GetString("Key")] = p.GetString("Value");
            return l;
        }
    }
}
