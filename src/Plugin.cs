/*
 * Loads the mod under BepInEx. Awake stores the logger, binds the config entries that Breathing
 * reads for its chance, timing and limits, and then applies every Harmony patch in the assembly,
 * and those patches start the host's per-frame tick and the round resets.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BreathingWalls
{
    [BepInPlugin(Guid, PluginName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "taldador.breathingwalls";
        public const string PluginName = "BreathingWalls";
        public const string Version = "1.2.0";

        /// <summary>
        /// Set first in Awake, so Maze, Net and Breathing can log from then on.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> ChancePerMoon;
        internal static ConfigEntry<float> FirstShiftDelay;
        internal static ConfigEntry<float> ShiftIntervalMin;
        internal static ConfigEntry<float> ShiftIntervalMax;
        internal static ConfigEntry<int> WallsPerShift;
        internal static ConfigEntry<float> MaxSealedFraction;
        internal static ConfigEntry<float> HideDistance;
        internal static ConfigEntry<bool> SealRoutesTaken;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> AudibleBreathing;
        internal static ConfigEntry<bool> CameraShake;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "The facility rearranges itself while you're inside: doorways seal shut and sealed ones open "
                + "again. There is always an open, unlocked route from every player inside to an exit. Only the "
                + "host's settings in General and Layout are used; Effects are per player.");
            // HostTick clamps this to 0..1 and compares Random.value against it; at 0.3 the
            // facility is alive when the roll falls below 0.3.
            ChancePerMoon = Config.Bind("General", "ChancePerMoon", 0.3f,
                "Chance (0 to 1) that the facility is alive on any given landing. Rolled once "
                + "when you land; nobody is told.");

            FirstShiftDelay = Config.Bind("Layout", "FirstShiftDelay", 60f,
                "Seconds after landing before the first wall moves.");
            // Interval raises the minimum to at least 5 and never lets the maximum fall below it.
            // With 25 and 60 the wait is a random float from 25 to 60; with a maximum of 10 and a
            // minimum of 20 it is always 20.
            ShiftIntervalMin = Config.Bind("Layout", "MinSecondsBetweenShifts", 25f,
                "Shortest wait between the facility shifting.");
            ShiftIntervalMax = Config.Bind("Layout", "MaxSecondsBetweenShifts", 60f,
                "Longest wait between the facility shifting.");
            // Shift raises this to at least 1. It seals up to this many per shift and opens some
            // too: with 4, it opens 2 to 4 while under the cap and 4 at the cap.
            WallsPerShift = Config.Bind("Layout", "WallsPerShift", 4,
                "How many doorways seal each time the facility shifts, all at once. About as "
                + "many sealed ones open again. Fewer move when there aren't enough out of sight, or when "
                + "sealing more would cut someone off from the exits.");
            // The cap is FloorToInt(UsableCount × fraction): 40 doorways at 0.35 gives 14, while 2
            // doorways gives 0 and shifts then do nothing.
            MaxSealedFraction = Config.Bind("Layout", "MaxSealedFraction", 0.35f,
                "Most of the facility's doorways (0 to 1) that can be sealed at once.");
            // Breathing uses this as the eye distance under which a wall counts as seen, and as
            // the nearest-player distance under which a doorway is not a sealing candidate.
            HideDistance = Config.Bind("Layout", "HideDistance", 10f,
                "A wall only moves when no player inside is this close to it (meters) and nobody inside is "
                + "looking at it.");
            SealRoutesTaken = Config.Bind("Layout", "SealRoutesTaken", true,
                "Prefer sealing doorways the crew walked through recently, so the way you came in is the first "
                + "thing to go.");

            Volume = Config.Bind("Effects", "Volume", 0.9f,
                "Loudness of the grinding when a wall moves, on your machine, 0 to 1.");
            AudibleBreathing = Config.Bind("Effects", "AudibleBreathing", true,
                "Stand close to a sealed doorway and you can hear it breathe.");
            CameraShake = Config.Bind("Effects", "CameraShake", true,
                "Your view shakes a little when a wall moves nearby.");

            // The postfix on the player Update patch is what runs Breathing.HostTick each frame on
            // the host.
            new Harmony(Guid).PatchAll();
            Log.LogInfo(PluginName + " " + Version + " loaded.");
        }
    }
}
