// The notice board: using it opens its notice in a window for the player.
void main()
{
    object oPC = GetLastUsedBy();
    json jWindow = JsonParse("{\"title\":\"Notice\",\"root\":{\"type\":\"col\",\"children\":[{\"type\":\"label\",\"value\":{\"bind\":\"text\"}},{\"type\":\"button\",\"id\":\"ok\",\"label\":\"OK\"}]}}");
    int nToken = NuiCreate(oPC, jWindow, "board", "sc_boardev");
    NuiSetBind(oPC, nToken, "text", JsonString("Rats in the cellar."));
}
