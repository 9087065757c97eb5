// Stand-in for BepInEx (loader): UnityInput, the key state read through the engine's Input.
using UnityEngine;

namespace BepInEx
{
    public static class UnityInput
    {
        public static LegacyInputSystem Current { get; } = new LegacyInputSystem();
    }

    public class LegacyInputSystem
    {
        public bool GetKey(KeyCode key) => Input.GetKey(key);
        public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

        // Host entry: holds or releases a key, as UnityEngine.Input.SetKey does.
        public void SetKey(KeyCode key, bool down) => Input.SetKey(key, down);
    }
}
