// The notice board's window: its OK button closes it.
void main()
{
    object oPC = NuiGetEventPlayer();
    if (NuiGetEventType() == "click" && NuiGetEventElement() == "ok")
    {
        NuiDestroy(oPC, NuiGetEventWindow());
        SendMessageToPC(oPC, "You leave the notice be.");
    }
}
