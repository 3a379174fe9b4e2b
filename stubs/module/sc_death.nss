// The module's player death event: offers the dead player the death panel with its Respawn button.
void main()
{
    PopUpDeathGUIPanel(GetLastPlayerDied());
}
