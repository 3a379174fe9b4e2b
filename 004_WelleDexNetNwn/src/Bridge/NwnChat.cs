using static WelleDex.Net.Nwn.Messages.ChatMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// Chat from the server, passed on to the client as its chat messages.
/// </summary>
internal static class NwnChat
{
    /// <summary>
    /// Chat from the server, already decoded. Returns whether the message was chat; if so it
    /// has been sent to the client, with the speaker's name where the server gives one.
    /// </summary>
    public static bool ToClient(NwnMessage message, INwnBridgeData data, Action<byte[]> emit)
    {
        // Talk and whisper carry only the speaker id; the Said cases also carry a name. Silent
        // shout and the DM kinds all go out on the Server channel. Plain strrefs are looked up
        // with gender 0.
        ChatMessage? chat = message switch
        {
            ChatTalk talk => new ChatMessage
            { Channel = ChatChannel.Talk, Speaker = talk.SpeakerId, Text = talk.Message },

            ChatWhisper whisper => new ChatMessage
            { Channel = ChatChannel.Whisper, Speaker = whisper.SpeakerId, Text = whisper.Message },

            ChatShout shout => Said(ChatChannel.Shout, shout.Speaker),
            ChatTell tell => Said(ChatChannel.Tell, tell.Speaker),
            ChatParty party => Said(ChatChannel.Party, party.Speaker),
            ChatSilentShout silent => Said(ChatChannel.Server, silent.Speaker),
            ChatDMTalk dm => Said(ChatChannel.Server, dm.Speaker),
            ChatDMWhisper dmW => Said(ChatChannel.Server, dmW.Speaker),
            ChatDMSilentShout dmS => Said(ChatChannel.Server, dmS.Speaker),

            ChatServerTell tell => new ChatMessage
            { Channel = ChatChannel.Server, Text = tell.Message },

            ChatTalkRef talk => new ChatMessage
            { Channel = ChatChannel.Talk, Speaker = talk.SpeakerId, Text = Text(talk.Strref) },

            ChatShoutRef shout => new ChatMessage
            { Channel = ChatChannel.Shout, Speaker = shout.SpeakerId, Text = Text(shout.Strref) },

            ChatWhisperRef whisper => new ChatMessage
            { Channel = ChatChannel.Whisper, Speaker = whisper.SpeakerId, Text = Text(whisper.Strref) },

            ChatServerTellRef tell => new ChatMessage
            { Channel = ChatChannel.Server, Speaker = tell.SpeakerId, Text = Text(tell.Strref) },

            // The words are a string or a string reference.
            ChatTokenTalk tt => new ChatMessage
            { Channel = ChatChannel.Talk, Speaker = tt.SpeakerId, Text = Loc(tt.Message) },

            ChatTokenTalkNoBubble tn => new ChatMessage
            { Channel = ChatChannel.Talk, Speaker = tn.SpeakerId, Text = Loc(tn.Message) },

            _ => null,
        };

        // Any other message emits nothing and returns false.
        if (chat is not null)
            emit(chat.Write());

        return chat is not null;

        // A strref is the game's, so the client's translation of it is what a character hears.
        string Text(uint strRef) => data.Text(strRef, 0);

        // A chat message's words: a literal string, or a reference into the client's string
        // table, in the given gender.
        string Loc(NwnLocString s)
            => s.IsStrRef ? data.Text(s.StrRef, s.Gender) : s.Text;

        // With OriginalName, first and last names are joined with one space and trimmed, so a
        // missing part leaves no stray space: first "Tam" with no last name gives "Tam"; neither
        // gives "". Otherwise the display name, or "" when there is none.
        ChatMessage Said(ChatChannel channel, Speaker s) => new()
        {
            Channel = channel,
            Speaker = s.SpeakerId,
            SpeakerName = s.OriginalName
                ? ((s.FirstName is { } first ? Loc(first) : "") + " " + (s.LastName is { } last ? Loc(last) : "")).Trim()
                : s.DisplayName ?? "",
            Text = s.Message,
        };
    }
}
