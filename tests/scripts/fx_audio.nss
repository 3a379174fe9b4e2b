// The area plays music track 1 and ambient track 1, and the player a sound.
void main()
{
    object oArea = GetArea(OBJECT_SELF);
    MusicBackgroundChangeDay(oArea, 1);
    MusicBackgroundChangeNight(oArea, 1);
    MusicBackgroundPlay(oArea);
    AmbientSoundChangeDay(oArea, 1);
    AmbientSoundChangeNight(oArea, 1);
    AmbientSoundPlay(oArea);
    PlaySound("as_cv_bell1");
}
