// Thick grey fog, day and night (fog type 0), on the player's area.
void main()
{
    object oArea = GetArea(OBJECT_SELF);
    SetFogColor(0, 0x808080, oArea, 0.0);
    SetFogAmount(0, 80, oArea);
}
