/*
 * Ranks ping quality from Good (0) through Normal to Bad (2).
 */
namespace VelvaRix.App.Models;

public enum PingState
{
    Good = 0,
    Normal = 1,
    Bad = 2
}
