// The guard's "Is there work?" is offered only to a player who hasn't taken the cellar quest yet.
int StartingConditional()
{
    return GetLocalInt(GetPCSpeaker(), "NW_JOURNAL_ENTRYq_cellar") == 0;
}
