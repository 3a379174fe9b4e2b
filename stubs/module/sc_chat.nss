// The stand-in module's chat event: a Dungeon Master who says "!shutdown" asks the server to stop.
void main()
{
    object oSpeaker = GetPCChatSpeaker();
    if (GetIsDM(oSpeaker) && GetPCChatMessage() == "!shutdown")
    {
        SendMessageToPC(oSpeaker, "The server is shutting down.");
        NWNXCall("Administration", "ShutdownServer");
    }
}
