/*
 * Lists screen orientations; Unknown, as the zero value, is the default.
 */
namespace PelsaVik.Client.Common.Input
{
    public enum ScreenOrientation
    {
        Unknown,
        Portrait,
        Landscape
    }
}
