/*
 * Static class that ZenleFen imports with "using static"; none of its members are called yet.
 */
namespace VelvaRix.App;

public static class OpenConfig
{
}
