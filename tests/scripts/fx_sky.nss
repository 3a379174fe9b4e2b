// The area's sky box becomes sky box 1.
void main()
{
    SetSkyBox(1, GetArea(OBJECT_SELF));
}
