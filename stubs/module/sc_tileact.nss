// The module's tile action: the player kneels on the ground the action was chosen on.
void main()
{
    SendMessageToPC(GetLastPlayerToDoTileAction(), "You kneel on the dirt.");
}
