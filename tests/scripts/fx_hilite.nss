// The cow is highlighted in red.
void main()
{
    SetObjectHiliteColor(GetObjectByTag("FX_COW"), 0xFF0000);
}
