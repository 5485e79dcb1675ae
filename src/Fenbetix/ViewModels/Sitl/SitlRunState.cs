/*
 * Four run states; an unset value reads as Stopped, which is zero.
 */
namespace Fenbetix.ViewModels.Sitl;

public enum SitlRunState
{
    Stopped,
    Starting,
    Running,
    Failed
}
