/*
 * Record holding a profile's id, name, country, description, automatic flag and JSON config.
 */
using System.Text.Json.Nodes;

namespace CymeTo.Core;

public sealed record Profile(string Id, string Name, string Country,
    string Description, bool Automatic, JsonObject Config);
