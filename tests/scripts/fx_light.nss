// The tile the player stands on lights its light sources (tile light colour rows 20 and 28).
void main()
{
    vector vHere = GetPosition(OBJECT_SELF);
    SetTileSourceLightColor(Location(GetArea(OBJECT_SELF), Vector(vHere.x / 10.0, vHere.y / 10.0, 0.0), 0.0), 20, 28);
    RecomputeStaticLighting(GetArea(OBJECT_SELF));
}
