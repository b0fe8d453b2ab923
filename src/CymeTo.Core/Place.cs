/*
 * Place is a named location with coordinates and a precision kind; GeoPoint stores longitude
 * first.
 */
namespace CymeTo.Core;
public sealed record Place(string Country, string Name, string[] Aliases, double Latitude, double Longitude, string Kind);
public readonly record struct GeoPoint(double Longitude, double Latitude);
