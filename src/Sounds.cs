/*
 * Builds the wall sounds from Synth samples on first use, caches them in static fields, and plays
 * them through 3D audio sources. PlayGrind spawns a short-lived object per grind with a random
 * variant, random pitch, stone reverb and a low-pass filter set from the listener's distance and
 * line of sight. AddSource also serves walls for their looping breath.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace BreathingWalls
{
    /// <summary>
    /// Wall sounds are synthesised in-game from noise so neither asset files nor native audio codecs are needed.
    /// </summary>
    static class Sounds
    {
        const int GrindVariants = 4;

        /// <summary>
        /// Null until the first grind. All variants are then built at once and reused for the rest
        /// of the session.
        /// </summary>
        static AudioClip[] grinds = null;
        static AudioClip breath = null;

        /// <summary>
        /// The breathing loop, built on first use and shared by every wall in the level.
        /// </summary>
        internal static AudioClip Breath
        {
            get
            {
                if (breath == null)
                {
                    breath = MakeClip("BreathingWalls Breath", Synth.BreathSamples(2741));
                }

                return breath;
            }
        }

        internal static void PlayGrind(Vector3 position)
        {
            if (grinds == null)
            {
                grinds = new AudioClip[GrindVariants];

                for (int i = 0; i < GrindVariants; i++)
                {
                    // Seeds 6151, 12302, 18453 and 24604 give each variant its own noise, so the
                    // four clips differ.
                    grinds[i] = MakeClip("BreathingWalls Grind " + i, Synth.GrindSamples(6151 * (i + 1)));
                }
            }

            // The integer overload excludes the maximum, so this picks an index from 0 to 3.
            AudioClip clip = grinds[Random.Range(0, grinds.Length)];
            GameObject go = new GameObject("BreathingWalls Grind");
            go.transform.position = position;

            AudioSource source = AddSource(go, 4f, 45f, Plugin.Volume.Value);
            source.pitch = Random.Range(0.85f, 1.1f);

            AudioReverbFilter reverb = go.AddComponent<AudioReverbFilter>();
            reverb.reverbPreset = AudioReverbPreset.StoneCorridor;
            // The muffling is set once, from where the listener stands at spawn time, and is not
            // updated while the clip plays.
            Muffle(go.AddComponent<AudioLowPassFilter>(), position);

            source.PlayOneShot(clip);
            // Lower pitch stretches playback. A 3.4 s clip at pitch 0.85 lasts 4 s, plus 4 s left
            // for the reverb tail, so the object goes after 8 s.
            UnityEngine.Object.Destroy(go, clip.length / source.pitch + 4f);
        }

        /// <summary>
        /// A spatial source routed through the local player's mixer group when there is one.
        /// </summary>
        internal static AudioSource AddSource(GameObject go, float minDistance, float maxDistance, float volume)
        {
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            source.dopplerLevel = 0f;
            source.spread = 60f;
            source.volume = Mathf.Clamp01(volume);

            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

            if (local != null && local.movementAudio != null)
            {
                // Borrows the mixer group of the player's movement audio so wall sounds follow the
                // same mix. Without a local player, the source keeps its default output.
                source.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
            }

            return source;
        }

        static AudioClip MakeClip(string name, float[] samples)
        {
            // The clip is mono, so the length in frames equals the sample count. It is not
            // streamed, which lets SetData fill it in one call.
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, Synth.SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Wall sound grows duller with distance and duller still behind geometry.
        /// </summary>
        static void Muffle(AudioLowPassFilter lowPass, Vector3 position)
        {
            Vector3 listener = ListenerPosition();
            bool blocked = Physics.Linecast(listener, position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

            // Up to 5 m the cutoff is 7000 Hz and from 45 m it is 2000 Hz. At 25 m it is 4500 Hz,
            // or 2250 Hz when geometry blocks the line.
            float cutoff = Mathf.Lerp(7000f, 2000f, Mathf.InverseLerp(5f, 45f, Vector3.Distance(listener, position)));
            lowPass.cutoffFrequency = blocked ? cutoff * 0.5f : cutoff;
        }

        static Vector3 ListenerPosition()
        {
            StartOfRound round = StartOfRound.Instance;

            if (round != null && round.audioListener != null)
            {
                return round.audioListener.transform.position;
            }

            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            // With neither a listener nor a player, the filter is measured from the world origin.
            return player != null ? player.gameplayCamera.transform.position : Vector3.zero;
        }
    }
}
