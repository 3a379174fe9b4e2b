// The death panel's Respawn button: the player rises where they fell, with 1 hit point.
void main()
{
    ApplyEffectToObject(DURATION_TYPE_INSTANT, EffectResurrection(), GetLastRespawnButtonPresser());
}
