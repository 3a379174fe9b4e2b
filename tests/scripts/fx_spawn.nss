// The effects tour's set: a grid of lasting visual effects around the player, and a cow (tag FX_COW) beside
// them for the visual transform, beam, highlight and animation shots.
void main()
{
    object oArea = GetArea(OBJECT_SELF);
    vector vHere = GetPosition(OBJECT_SELF);
    int x; int y;
    for (x = -1; x <= 1; x++)
        for (y = -1; y <= 1; y++)
            if (x != 0 || y != 0)
                ApplyEffectAtLocation(2, EffectVisualEffect(1 + (x + 1) * 3 + (y + 1)),
                    Location(oArea, vHere + Vector(x * 4.0, y * 4.0, 0.0), 0.0));
    object oCow = CreateObject(1, "nw_cow", Location(oArea, vHere + Vector(3.0, 0.0, 0.0), 180.0), 0, "FX_COW");
    SetName(oCow, "Cow_FX_COW");
}
