// The cellar's enter event: a player who comes down has seen the cellar, which ends the guard's quest and
// earns its experience, once.
void main()
{
    object oPC = GetEnteringObject();
    if (!GetIsPC(oPC) || GetLocalInt(oPC, "NW_JOURNAL_ENTRYq_cellar") >= 2) return;
    AddJournalQuestEntry("q_cellar", 2, oPC);
    GiveXPToCreature(oPC, GetJournalQuestExperience("q_cellar"));
}
