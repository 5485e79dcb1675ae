/*
 * Five cards valued zero to four; an unset value reads as Preflight.
 */
namespace Fenbetix.ViewModels;

public enum OverviewCard
{
    Preflight,
    Link,
    Battery,
    Gps,
    System
}
