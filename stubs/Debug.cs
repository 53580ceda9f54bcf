// Stand-in for Unity's Debug class: the engine runs inside a Unity game that is not part of this
// repository, so Debug.Log writes its message as one line to standard output.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            System.Console.WriteLine(message);
        }
    }
}
