// The sky clears on the player's area (weather: 0 clear, 1 rain, 2 snow) and the fog lifts.
void main()
{
    SetWeather(GetArea(OBJECT_SELF), 0);
    SetFogAmount(0, 0, GetArea(OBJECT_SELF));
}
