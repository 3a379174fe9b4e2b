// Ends fx_texture's override for this player.
void main()
{
    SetTextureOverride("tin01_grass", "", OBJECT_SELF);
}
