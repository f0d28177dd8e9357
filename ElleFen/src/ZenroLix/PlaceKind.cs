/*
 * Declares a placement kind with two values, Ground and Wall.
 */
namespace ZenroLix
{
    internal enum PlaceKind { Ground, Wall }
}
