/*
 * Four link kinds; Tcp is zero and the default, and Udp is three.
 */
namespace Fenbetix.ViewModels;

public enum ConnectionMode
{
    Tcp,
    Serial,
    Simulator,
    Udp
}
