/*
 * Spawns a one-off shot visual at the given endpoints: a collider-less cylinder stretched between
 * them and a blue point light at each end. Update ages it, and Apply thins the cylinder and dims
 * the lights with the square of the remaining life until the object destroys itself after Life
 * seconds.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Daleks
{
    /// <summary>
    /// Le tir du Dalek : un cylindre (DalekModel.BeamCore) entre deux éclairs bleus,
    /// qui s'amincit et s'éteint en 0,4 s avant d'être détruit.
    /// </summary>
    internal class DalekBeam : MonoBehaviour
    {
        const float Life = 0.4f;

        Transform core;
        Light flashFrom, flashTo;
        float age, length;

        public static void Spawn(Vector3 from, Vector3 to)
        {
            var go = new GameObject("DalekBeam");
            go.transform.position = from;
            var beam = go.AddComponent<DalekBeam>();
            // Unity's cylinder primitive is 2 units tall along Y, so Apply uses half this length
            // as its Y scale.
            beam.length = Vector3.Distance(from, to);

            // The cylinder's Y axis is turned onto the shot direction.
            var rot = Quaternion.FromToRotation(Vector3.up, (to - from).normalized);
            var mid = (from + to) * 0.5f;

            beam.core = Cylinder(go.transform, mid, rot, DalekModel.BeamCore);

            var ffrom = new GameObject("FlashFrom");
            ffrom.transform.SetParent(go.transform, false);
            beam.flashFrom = DalekModel.AddLight(ffrom, LightType.Point, new Color(0.5f, 0.8f, 1f),
                                                 6000f, 7f, 60f);
            var fto = new GameObject("FlashTo");
            fto.transform.SetParent(go.transform, false);
            // The end flash is placed 0.2 units back along the beam from the end point.
            fto.transform.position = to - (to - from).normalized * 0.2f;
            beam.flashTo = DalekModel.AddLight(fto, LightType.Point, new Color(0.5f, 0.8f, 1f),
                                               4000f, 5f, 60f);
            // Calling Apply here sets full size and brightness before the first Update.
            beam.Apply(0f);
        }

        // un cylindre sans collision, centré entre les deux extrémités
        static Transform Cylinder(Transform parent, Vector3 mid, Quaternion rot, Material mat)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Removing the collider keeps the beam from being hit by anything.
            Destroy(g.GetComponent<Collider>());
            // The world position is kept on parenting, then the world position and rotation are
            // set directly.
            g.transform.SetParent(parent, true);
            g.transform.position = mid;
            g.transform.rotation = rot;
            g.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return g.transform;
        }

        void Apply(float t)
        {
            // At t = 0.5, k is 0.5, so the thickness is 0.025 and the lights are at 1500 and 4000
            // × 0.25 = 1000.
            float k = 1f - t;
            core.localScale = new Vector3(0.05f * k, length * 0.5f, 0.05f * k);
            // Intensity is set through HDRP's HDAdditionalLightData, and is skipped when that
            // component is missing.
            var lf = flashFrom.GetComponent<HDAdditionalLightData>();
            var lt = flashTo.GetComponent<HDAdditionalLightData>();
            if (lf != null) lf.intensity = 6000f * k * k;
            if (lt != null) lt.intensity = 4000f * k * k;
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age >= Life) { Destroy(gameObject); return; }
            Apply(age / Life);
        }
    }
}
