// A trap (trap type 1) placed two metres ahead of the player, hostile (standard faction 1).
void main()
{
    CreateTrapAtLocation(1, Location(GetArea(OBJECT_SELF), GetPosition(OBJECT_SELF) + Vector(2.0, 0.0, 0.0), 0.0), 2.0, "FX_TRAP", 1);
}
