// Stand-in for UnityEngine.Microphone (assembly UnityEngine.AudioModule). No device is rebuilt: the
// game's side sets the device list.
namespace UnityEngine
{
    public static class Microphone
    {
        public static string[] devices { get; set; } = new string[0];
    }
}
