// The guard's "Show me your wares.": opens the square's store for the player in the conversation.
void main()
{
    OpenStore(GetObjectByTag("shop"), GetPCSpeaker());
}
