/*
 * Immutable country record holding a code, English and Russian names, a Europe flag and
 * three-level GeoPoint polygon arrays.
 */
namespace CymeTo.Core;

public sealed record Country(
    string Code,
    string English,
    string Russian,
    bool Europe,
    GeoPoint[][][] Polygons);
