// Dense, tall grass on the area's grass surface (surface material 3), lit white.
void main()
{
    SetAreaGrassOverride(GetArea(OBJECT_SELF), 3, "tin01_grass", 5.0, 1.0, Vector(1.0, 1.0, 1.0), Vector(1.0, 1.0, 1.0));
}
