// The cow's visual transforms are cleared.
void main()
{
    ClearObjectVisualTransform(GetObjectByTag("FX_COW"));
}
