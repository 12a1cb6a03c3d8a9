using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace BreathingWalls
{
    /// <summary>
    /// One wall: a slab faced with the wall material of the tile it stands in, rising from the floor
    /// across a doorway and settling back into it. It has a real collider and a NavMesh obstacle, and
    /// while it stands it swells and sounds its breath.
    /// </summary>
    internal class Wall : MonoBehaviour
    {
        const float Thickness = 0.4f;

        /// <summary>
        /// Time to raise and to lower it. It takes its time about it.
        /// </summary>
        const float MoveSeconds = 2.6f;

        /// <summary>
        /// How close the local player has to be for the wall to shake the camera.
        /// </summary>
        const float ShakeDistance = 14f;

        /// <summary>
        /// Longest random delay before a wall starts raising or lowering, so walls do not move together.
        /// </summary>
        const float StaggerSeconds = 1.5f;

        /// <summary>
        /// Shared by every wall that finds no wall material in its tile.
        /// </summary>
        static Material fallbackMaterial = null;

        Transform slab = null;
        BoxCollider box = null;
        AudioSource breath = null;

        Vector3 size;
        float progress = 0f;
        float breathOffset = 0f;
        float startIn = 0f;
        bool rising = true;

        /// <summary>
        /// Whether the grind sound and camera shake are still due once the delay runs out.
        /// </summary>
        bool grindPending = false;

        internal Collider Collider
        {
            get { return box; }
        }

        /// <summary>
        /// Where a wall guards a doorway, and how big it needs to be to do so: the doorway itself and a
        /// little more on every side. The doorway's own socket says how big it is, since that is what
        /// the generator built the opening to fit.
        /// </summary>
        internal static void Measure(Doorway doorway, out Vector3 center, out Vector3 size, out Quaternion rotation)
        {
            // A doorway without a socket is treated as a 3 by 3 opening.
            Vector2 opening = doorway.Socket != null ? doorway.Socket.Size : new Vector2(3f, 3f);

            // A 2 by 3 opening gives a 2.3 by 3.2 by 0.4 slab.
            size = new Vector3(opening.x + 0.3f, opening.y + 0.2f, Thickness);
            // The doorway's position is at floor level, so the centre is raised by half the
            // height.
            center = doorway.transform.position + Vector3.up * (size.y * 0.5f);

            Vector3 forward = doorway.transform.forward;
            // Flattened so the slab stands upright. A vertical or zero forward falls back to no
            // rotation.
            forward.y = 0f;

            rotation = forward.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(forward.normalized, Vector3.up)
                : Quaternion.identity;
        }

        /// <summary>
        /// Puts one up where the doorway mouth is.
        /// </summary>
        internal static Wall Raise(Doorway doorway)
        {
            Vector3 center;
            Vector3 size;
            Quaternion rotation;

            Measure(doorway, out center, out size, out rotation);

            GameObject go = new GameObject("BreathingWalls Wall");

            Transform parent = doorway.Tile != null ? doorway.Tile.transform : doorway.transform;
            go.transform.SetParent(parent, true);
            go.transform.position = center;
            go.transform.rotation = rotation;

            // NameToLayer returns -1 when there is no Room layer, and the default layer is then
            // kept.
            int roomLayer = LayerMask.NameToLayer("Room");

            if (roomLayer >= 0)
            {
                go.layer = roomLayer;
            }

            Wall wall = go.AddComponent<Wall>();
            wall.Build(doorway, size, roomLayer);
            return wall;
        }

        void Build(Doorway doorway, Vector3 wallSize, int layer)
        {
            size = wallSize;

            // The collider and obstacle sit on the root at full standing size. They do not follow
            // the slab, so they block from the moment the wall is built, during the delay and
            // while it is buried.
            box = gameObject.AddComponent<BoxCollider>();
            box.size = size;

            // Enemies carve paths around obstructions rather than walking through, so they route
            // around it as if it were any other piece of the facility.
            NavMeshObstacle obstacle = gameObject.AddComponent<NavMeshObstacle>();
            obstacle.shape = NavMeshObstacleShape.Box;
            obstacle.size = size;
            obstacle.carving = true;

            GameObject slabObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Only the root's box collides, so the slab's swelling never changes what blocks.
            Object.DestroyImmediate(slabObject.GetComponent<Collider>());
            slabObject.name = "Slab";

            if (layer >= 0)
            {
                slabObject.layer = layer;
            }

            slab = slabObject.transform;
            slab.SetParent(transform, false);
            slab.localScale = size;

            // Buried in the floor until it rises.
            slab.localPosition = Vector3.down * size.y;

            Material material = WallMaterial(doorway);

            if (material != null)
            {
                slabObject.GetComponent<MeshRenderer>().sharedMaterial = material;
            }

            // A random phase so that neighbouring walls do not breathe in unison.
            breathOffset = Random.Range(0f, Synth.BreathPeriod);
            StartMoving();
        }

        /// <summary>
        /// Settles the wall back into the floor and then removes it.
        /// </summary>
        internal void Lower()
        {
            // Lowering mid-rise reverses from the current progress, and the grind plays again
            // after a fresh delay.
            rising = false;

            if (breath != null)
            {
                breath.Stop();
            }

            StartMoving();
        }

        /// <summary>
        /// Waits a random moment first, so that walls raising or lowering together do not grind in step.
        /// </summary>
        void StartMoving()
        {
            startIn = Random.Range(0f, StaggerSeconds);
            grindPending = true;
        }

        void Update()
        {
            if (startIn > 0f)
            {
                startIn -= Time.deltaTime;
                return;
            }

            if (grindPending)
            {
                grindPending = false;
                Sounds.PlayGrind(transform.position);
                ShakeIfClose();
            }

            float target = rising ? 1f : 0f;
            // Exact comparison works because MoveTowards lands exactly on the target. A lowered
            // wall is on the move until it is gone, even one lowered before it left the floor.
            bool moving = progress != target || !rising;

            if (moving)
            {
                // A full rise or fall takes 2.6 s whatever the frame rate.
                progress = Mathf.MoveTowards(progress, target, Time.deltaTime / MoveSeconds);

                if (!rising && progress <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }

                if (rising && progress >= 1f)
                {
                    // Called on the frame progress reaches 1. After that moving stays false, so it
                    // is not called again.
                    StartBreathing();
                }
            }

            // Eases at both ends, so it starts and stops moving gradually rather than snapping.
            float eased = progress * progress * (3f - 2f * progress);

            // It only wavers while it is on the move: standing still is standing still.
            float drift = moving ? Random.Range(-0.012f, 0.012f) : 0f;

            // It gives one long breath over each of its five-second cycles, and none between them.
            float fullness = Synth.BreathFullness(Mathf.Repeat(Time.time + breathOffset, Synth.BreathPeriod)) * eased;

            // From -size.y (fully buried) up to 0 (standing on the floor).
            slab.localPosition = new Vector3(drift, Mathf.Lerp(-size.y, 0f, eased), 0f);

            // The breath swells the slab, mostly in depth, in proportion to how far it has risen.
            slab.localScale = new Vector3(
                size.x * (1f + 0.01f * fullness),
                size.y,
                size.z * (1f + 0.3f * fullness));
        }

        /// <summary>
        /// Starts the breathing loop once the wall is fully up, so it never plays over the grinding.
        /// </summary>
        void StartBreathing()
        {
            if (!Plugin.AudibleBreathing.Value || breath != null)
            {
                return;
            }

            AudioClip clip = Sounds.Breath;

            if (clip == null)
            {
                return;
            }

            breath = Sounds.AddSource(gameObject, 0.8f, 7f, 0.55f);
            breath.clip = clip;
            breath.loop = true;
            breath.Play();

            // Starts the loop at this wall's own point in the breath cycle, in step with its swelling.
            breath.time = Mathf.Repeat(Time.time + breathOffset, Synth.BreathPeriod) % clip.length;
        }

        /// <summary>
        /// Close enough to be felt, far enough not to be a jump scare.
        /// </summary>
        void ShakeIfClose()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

            if (!Plugin.CameraShake.Value || local == null || local.isPlayerDead || HUDManager.Instance == null)
            {
                return;
            }

            // Measured from the root, at the standing slab's centre.
            if (Vector3.Distance(local.transform.position, transform.position) < ShakeDistance)
            {
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            }
        }

        /// <summary>
        /// What the slab is faced with: the material of the largest wall renderer in the doorway's tile,
        /// or a plain fallback when there is none.
        /// </summary>
        static Material WallMaterial(Doorway doorway)
        {
            Tile tile = doorway.Tile;

            Material best = null;
            float bestScore = 0f;

            if (tile != null)
            {
                foreach (MeshRenderer renderer in tile.GetComponentsInChildren<MeshRenderer>())
                {
                    if (!renderer.enabled || renderer.sharedMaterial == null)
                    {
                        continue;
                    }

                    // Matches "wall" in either the renderer or the material name, regardless of
                    // case.
                    string name = (renderer.name + " " + renderer.sharedMaterial.name).ToLowerInvariant();

                    if (!name.Contains("wall"))
                    {
                        continue;
                    }

                    Vector3 dimensions = renderer.bounds.size;
                    // Larger horizontal extent times height: a 4 by 0.5 by 3 renderer scores 12. A
                    // renderer with zero score is never picked.
                    float faceArea = Mathf.Max(dimensions.x, dimensions.z) * dimensions.y;

                    if (faceArea > bestScore)
                    {
                        bestScore = faceArea;
                        best = renderer.sharedMaterial;
                    }
                }
            }

            return best != null ? best : FallbackMaterial();
        }

        static Material FallbackMaterial()
        {
            if (fallbackMaterial == null)
            {
                // When the shader is missing, the cube keeps its own material. Nothing is cached,
                // so the lookup is tried again next time.
                Shader shader = Shader.Find("HDRP/Lit");

                if (shader == null)
                {
                    return null;
                }

                fallbackMaterial = new Material(shader);
                fallbackMaterial.SetColor("_BaseColor", new Color(0.24f, 0.23f, 0.21f));
            }

            return fallbackMaterial;
        }
    }
}
