// Stand-in for the app's core assemblies: debug switches. The stand-in writes no debug output, so
// turning it all off leaves nothing to do.
namespace XChat.Core;

public static class DebugConfig
{
    public static void DisableAll() { }
}
