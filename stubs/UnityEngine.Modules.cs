// Stand-in for the Unity engine's modules that the mod calls: physics (line and ray casts against
// BoxColliders), audio (clips that hold samples, sources that play for the clip's length),
// rendering (materials, meshes, lights: values kept, nothing drawn) and the NavMeshAgent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        static readonly string[] names =
            { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "", "", "Room", "", "", "Colliders",
              "", "", "", "", "", "", "", "Enemies", "", "", "ScanNode" };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Sum(n => 1 << NameToLayer(n));
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask,
                                    QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        /// <summary>The nearest BoxCollider on the mask's layers that the ray enters; one that holds
        /// the origin is not hit, as in the engine.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
                                   QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var end = origin + direction.normalized * maxDistance;
            float best = float.MaxValue;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & 1 << box.gameObject.layer) == 0
                    || box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                // in the box's own space the segment is still straight, with the same parameter
                var a = box.transform.InverseTransformPoint(origin) - box.center;
                var b = box.transform.InverseTransformPoint(end) - box.center;
                float t0 = 0f, t1 = 1f;
                for (int i = 0; i < 3 && t0 <= t1; i++)
                {
                    float h = box.size[i] * 0.5f, d = b[i] - a[i];
                    if (Mathf.Abs(d) < 1e-9f) { if (Mathf.Abs(a[i]) > h) t0 = 2f; continue; }
                    float u = (-h - a[i]) / d, v = (h - a[i]) / d;
                    t0 = Mathf.Max(t0, Mathf.Min(u, v));
                    t1 = Mathf.Min(t1, Mathf.Max(u, v));
                }
                if (t0 > 0f && t0 <= t1 && t0 < best) { best = t0; hitInfo.collider = box; }
            }
            if (hitInfo.collider == null) return false;
            hitInfo.distance = best * maxDistance;
            hitInfo.point = origin + direction.normalized * hitInfo.distance;
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioReverbPreset { Off, Hallway }

    public sealed class AudioClip : Object
    {
        internal float[] data;
        public int channels, frequency;

        public int samples => data.Length / channels;
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        /// <summary>Every clip started here, by Play or PlayOneShot (the stand-in's record).</summary>
        public readonly List<AudioClip> playedClips = new List<AudioClip>();
        float start = -1f;
        readonly List<(AudioClip clip, float start, float volume)> shots = new List<(AudioClip, float, float)>();

        public bool isPlaying => clip != null && start >= 0f && (loop || (Time.time - start) * pitch < clip.length);

        public void Play() { start = Time.time; playedClips.Add(clip); }
        public void Stop() { start = -1f; shots.Clear(); }

        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            shots.Add((c, Time.time, volumeScale));
            playedClips.Add(c);
        }

        /// <summary>The last samples played, the clip and the one-shots mixed at this source's volume.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples, 0, samples.Length);
            if (isPlaying) Mix(samples, channel, clip, start, 1f, loop);
            foreach (var s in shots) Mix(samples, channel, s.clip, s.start, s.volume, false);
        }

        void Mix(float[] output, int channel, AudioClip c, float from, float vol, bool looped)
        {
            int end = (int)((Time.time - from) * pitch * c.frequency);
            for (int i = 0; i < output.Length; i++)
            {
                int f = end - output.Length + i;
                if (looped) f = (f % c.samples + c.samples) % c.samples;
                if (f >= 0 && f < c.samples) output[i] += c.data[f * c.channels + Math.Min(channel, c.channels - 1)] * vol * volume;
            }
        }
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset;
    }

    public sealed class AnimationCurve
    {
        public float timeStart, timeEnd, value;
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve { timeStart = timeStart, timeEnd = timeEnd, value = value };
    }

    public sealed class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;
        public Color color;

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        // nothing is drawn here, so every shader takes every property
        public bool HasProperty(string propertyName) => true;
        public void SetColor(string propertyName, Color value) => properties[propertyName] = value;
        public void SetFloat(string propertyName, float value) => properties[propertyName] = value;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices;
        public int[] triangles;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component { public Material sharedMaterial; }
    public class MeshRenderer : Renderer { }
    public class Camera : Behaviour { }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color;
        public float range = 10f, spotAngle = 30f;
        public LightShadows shadows;
    }
}

namespace UnityEngine.Audio
{
    // only so that the namespace the mod imports exists
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    /// <summary>Moves its object straight toward its destination at its speed, turning toward the
    /// way it goes; a MonoBehaviour here so the player loop steps it.</summary>
    public class NavMeshAgent : MonoBehaviour
    {
        public float speed = 3.5f, angularSpeed = 120f, acceleration = 8f, stoppingDistance, radius = 0.5f, height = 2f;
        public bool autoBraking = true;
        public Vector3 destination { get; private set; }
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() => hasPath = false;

        void Update()
        {
            if (!hasPath) return;
            var to = destination - transform.position;
            if (to.magnitude <= Mathf.Max(stoppingDistance, 0.01f)) { hasPath = false; return; }
            float step = speed * Time.deltaTime;
            if (step <= 0f) return;
            transform.position = Vector3.MoveTowards(transform.position, destination, step);
            to.y = 0f;
            if (to.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), angularSpeed * Time.deltaTime);
        }
    }
}
