/*
 * Two enums: the kinds of weather, with None first, and the three times of day.
 */
namespace WeatherGB
{
    public enum WeatherType
    {
        None,
        Rain,
        Snow,
        Ash
    }

    public enum TimeOfDay
    {
        Day,
        Evening,
        Night
    }
}
