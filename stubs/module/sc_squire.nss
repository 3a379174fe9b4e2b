// The squire's conversation event: talked to, he joins the player as a henchman; as a henchman he answers
// his master's commands.
void main()
{
    int nCommand = GetListenPatternNumber();
    object oMaster = GetMaster();
    if (nCommand == -1 && !GetIsObjectValid(oMaster))
    {
        AddHenchman(GetLastSpeaker());
        SetAssociateListenPatterns();
        SpeakString("At your service.");
    }
    else if (nCommand == ASSOCIATE_COMMAND_FOLLOWMASTER) SpeakString("Lead on.");
    else if (nCommand == ASSOCIATE_COMMAND_LEAVEPARTY)
    {
        RemoveHenchman(oMaster);
        SpeakString("Farewell.");
    }
}
