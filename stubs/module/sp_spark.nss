// The spell Spark: a little magical damage to the creature or object it is cast at.
void main()
{
    ApplyEffectToObject(DURATION_TYPE_INSTANT, EffectDamage(1, DAMAGE_TYPE_MAGICAL), GetSpellTargetObject());
}
