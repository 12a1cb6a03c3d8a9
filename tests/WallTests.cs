/*
 * Drives walls through Net.BroadcastWall on a landed host and inspects the Unity objects they
 * create. It checks the collider size, navmesh carving, the slab's rise and breathing scale, its
 * sound and material, and the camera shake when a wall is lowered. Run advances the lobby by a
 * span of seconds and can call back on each frame, so the timing assertions rely on the stagger
 * plus the rise fitting into 4.2 seconds. The sound test places grinds at fixed distances and
 * behind a collider, then reads the low-pass cutoffs and the length and peak of the generated
 * clips.
 */
using System.Linq;
using System.Reflection;
using BreathingWalls;
using Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Tests
{
    public class WallTests : HostTest
    {
        [Fact]
        public void Wall_BlocksAtOnce_RisesAfterItsStagger_BreathesAndGoesWhenLowered()
        {
            Lobby lobby = Land();
            Maze maze = Maze.Current;
            Net.BroadcastWall(maze, 3, true);
            // The collider exists at once with carving on, while the slab still sits a full wall
            // height (3.2) below. So the doorway is blocked before the slab is seen.
            BoxCollider box = (BoxCollider)maze.WallCollider(3);
            Assert.Equal((2.3f, 3.2f, 0.4f), (box.size.x, box.size.y, box.size.z));
            Assert.True(box.GetComponent<NavMeshObstacle>().carving);
            MeshRenderer slab = box.GetComponentsInChildren<MeshRenderer>().Single();
            Assert.Equal(-3.2f, slab.transform.localPosition.y, 3);

            // Up within its stagger and rise; then it swells and sounds its breath.
            Run(lobby, 4.2f);
            Assert.Equal(0f, slab.transform.localPosition.y);
            AudioSource breath = box.GetComponent<AudioSource>();
            Assert.True(breath.isPlaying && breath.loop && breath.clip == Sounds.Breath);
            float thinnest = float.MaxValue;
            float thickest = 0f;
            // Within five seconds the breathing must take the slab's depth scale under 0.41 on
            // some frame and over 0.5 on another.
            Run(lobby, 5f, () =>
            {
                thinnest = Mathf.Min(thinnest, slab.transform.localScale.z);
                thickest = Mathf.Max(thickest, slab.transform.localScale.z);
            });
            Assert.True(thinnest < 0.41f && thickest > 0.5f);

            // Alice was 22 m away while it rose; she is 10 m away when it is lowered.
            Assert.Equal(0, Count("Camera shake"));
            lobby.Players[0].transform.position = new Vector3(20f, 0f, 0f);
            Net.BroadcastWall(maze, 3, false);
            // Lowering stops the breath loop at once.
            Assert.False(breath.isPlaying);
            // One far away is lowered before its stagger ran out and it began to rise.
            Net.BroadcastWall(maze, 6, true);
            Collider unrisen = maze.WallCollider(6);
            Net.BroadcastWall(maze, 6, false);
            Run(lobby, 4.2f);
            Assert.Equal(1, Count("[HUD] Camera shake: Small"));
            // Unity's == counts a destroyed object as null, so both walls have been removed by
            // now.
            Assert.True(box == null && unrisen == null);
        }

        [Fact]
        public void Wall_IsFacedWithItsTilesLargestWallMaterial_ElseTheFallback()
        {
            Land();
            Maze maze = Maze.Current;
            // Doorway 2's first side stands in room 1, which gets a smaller wall of another
            // material; doorway 5's stands in room 3, whose wall is hidden.
            MeshRenderer trim = new GameObject("Wall trim").AddComponent<MeshRenderer>();
            trim.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Trim" };
            trim.transform.SetParent(Object.FindObjectsOfType<Transform>().First(room => room.name == "Room 1"), false);
            Object.FindObjectsOfType<MeshRenderer>().First(wall => wall.name == "Wall" && wall.transform.parent.name == "Room 3").enabled = false;
            // Doorway 2 is faced with Concrete, room 1's largest wall material, even though the
            // trim was added there. Doorway 5 has no visible wall, so it gets an HDRP/Lit fallback
            // whose base red is 0.24.
            Net.BroadcastWall(maze, 2, true);
            Net.BroadcastWall(maze, 5, true);
            Assert.Equal("Concrete", Faced(maze, 2).name);
            Assert.Equal("HDRP/Lit", Faced(maze, 5).shader.name);
            Assert.Equal(0.24f, Faced(maze, 5).GetColor("_BaseColor").r);
        }

        /// <summary>
        /// Returns the material of the one renderer under the wall's collider.
        /// </summary>
        static Material Faced(Maze maze, int c) => maze.WallCollider(c).GetComponentsInChildren<MeshRenderer>().Single().sharedMaterial;

        [Fact]
        public void Sounds_AreFourGrindsAndOneBreath_MuffledByDistanceAndGeometry_AtAClampedVolume()
        {
            Land();
            // The volume is set to 3, yet every grind source below plays at 1, so the value is
            // clamped.
            Plugin.Volume.Value = 3f;
            // Alice's eyes, the listener, are at (0, 1.6, 0); a stone block stands across the way
            // to the third point.
            GameObject block = new GameObject("Block") { layer = LayerMask.NameToLayer("Room") };
            block.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 1f);
            block.transform.position = new Vector3(-10f, 1.6f, 0f);
            Sounds.PlayGrind(new Vector3(0f, 1.6f, 3f));
            Sounds.PlayGrind(new Vector3(25f, 1.6f, 0f));
            Sounds.PlayGrind(new Vector3(-25f, 1.6f, 0f));
            Sounds.PlayGrind(new Vector3(0f, 1.6f, 60f));
            float[] cutoffs = Object.FindObjectsOfType<AudioLowPassFilter>().Select(filter => filter.cutoffFrequency).ToArray();
            // The grinds are 3 m, 25 m, 25 m behind the block, and 60 m away. The two at 25 m give
            // 4500 and 2250, so the block alone halves the cutoff.
            Assert.Equal(new[] { 7000f, 4500f, 2250f, 2000f }, cutoffs);
            Assert.All(Object.FindObjectsOfType<AudioSource>().Where(source => source.name == "BreathingWalls Grind"), source =>
                Assert.True(source.volume == 1f && source.OneShots.Count == 1 && source.GetComponent<AudioReverbFilter>() != null));

            // The private grind clips are read by reflection. There must be four, each 3.4 s long
            // and peaking at 0.9.
            AudioClip[] grinds = (AudioClip[])typeof(Sounds).GetField("grinds", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.Equal(4, grinds.Length);
            Assert.All(grinds, clip => Assert.True(System.Math.Abs(clip.length - 3.4f) < 0.001f && Peak(clip) == 0.9f));
            Assert.True(Sounds.Breath.length == 5f && Peak(Sounds.Breath) == 0.8f);
        }

        static float Peak(AudioClip clip)
        {
            // Copies the clip's samples from offset 0 and returns the largest absolute value.
            // LINQ's Max throws if the clip has no samples.
            float[] samples = new float[clip.samples];
            clip.GetData(samples, 0);
            return samples.Max(System.Math.Abs);
        }
    }
}
