// Stand-in for Vortice.Win32: the client only names VirtualKey in an alias.
namespace Vortice.Win32;

public enum VirtualKey
{
}
