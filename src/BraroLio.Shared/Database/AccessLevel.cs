/*
 * Access levels spaced by 100, so Owner > Write > Read when compared numerically.
 */
namespace BraroLio.Shared.Database;

public enum AccessLevel
{
    Read = 100,
    Write = 200,
    Owner = 300
}
