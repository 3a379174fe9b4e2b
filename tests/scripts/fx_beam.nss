// A beam from the player to the cow for three seconds (duration 1, temporary; beam visual 307).
void main()
{
    ApplyEffectToObject(1, EffectBeam(307, OBJECT_SELF, 0), GetObjectByTag("FX_COW"), 3.0);
}
