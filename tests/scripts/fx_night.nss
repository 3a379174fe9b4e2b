// Midnight.
void main()
{
    SetTime(0, 0, 0, 0);
}
