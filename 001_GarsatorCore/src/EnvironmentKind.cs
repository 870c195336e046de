/*
 * Declares four EnvironmentKind values; Production is 0, so it is the default.
 */
namespace Garsator.Core;

public enum EnvironmentKind
{
    Production,
    Sandbox,
    Custom,
    Bundled,
}
