// Stand-in for the game's Util and Language (Risk of Rain 2 and its sound engine are not available
// here): sounds played are recorded by name for the host to show; tokens resolve to their text.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class Util
    {
        // Each sound event played, in order.
        internal static readonly List<string> playedSounds = new List<string>();

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            playedSounds.Add(soundString);
            return (uint)playedSounds.Count;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => QuaternionSafeLookRotation(forward, Vector3.up);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards)
            => forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;

        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster)
            => percentChance > 0f && Random.Range(0f, 100f) < percentChance;
    }

    public class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string text) ? text : token;
    }
}
