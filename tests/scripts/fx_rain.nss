// Rain falls on the player's area (weather: 0 clear, 1 rain, 2 snow).
void main()
{
    SetWeather(GetArea(OBJECT_SELF), 1);
}
