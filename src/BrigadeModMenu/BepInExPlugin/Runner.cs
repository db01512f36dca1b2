/*
 * Injected MonoBehaviour whose IntPtr constructor lets Il2CppInterop wrap it and whose Update
 * drives the mod every frame.
 */
using UnityEngine;

namespace BrigadeModMenu.BepInExPlugin
{
    public class Runner : MonoBehaviour
    {
        public Runner(System.IntPtr ptr) : base(ptr) { }
        private void Update() => MelonLoader.MelonCompat.Update();
    }
}
