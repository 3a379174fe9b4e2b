// The cow plays its death animation where it would pause.
void main()
{
    ReplaceObjectAnimation(GetObjectByTag("FX_COW"), "cpause1", "cdead");
}
