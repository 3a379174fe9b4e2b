// The cow grows to twice its size over two seconds (transform 10, scale; lerp 1, linear).
void main()
{
    SetObjectVisualTransform(GetObjectByTag("FX_COW"), 10, 2.0, 1, 2.0);
}
