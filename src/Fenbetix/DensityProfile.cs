/*
 * Two choices, Compact and Comfortable; Compact is zero, so it is the default.
 */
namespace Fenbetix;

public enum DensityProfile
{
    Compact,
    Comfortable
}
