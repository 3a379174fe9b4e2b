// For this player, the grass texture is drawn with the snowy one.
void main()
{
    SetTextureOverride("tin01_grass", "tin01_snow", OBJECT_SELF);
}
