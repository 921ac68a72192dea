/*
 * Builds a Dalek figure at runtime from Unity primitives and a few generated frustum meshes, and
 * keeps its movable pivots and lamps so other code can animate and switch them. Build first calls
 * EnsureAssets, which creates the static materials and meshes once and shares them with every
 * model built afterwards. Parts hang off named pivots, so turning Head, Dome, EyeStalk, Gun or
 * Plunger carries their children with them. SetSpeaking and SetDead change the look only by
 * swapping shared material references or disabling the eye light, so no per-model material copies
 * are made.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Daleks
{
    /// <summary>Built out of primitives so the model ships with zero asset bundles.</summary>
    public class DalekModel
    {
        /// <summary>
        /// Pivots set by Build; Muzzle is an empty point just past the gun tip, and Dome sits at
        /// the Head origin.
        /// </summary>
        public Transform Root, Head, EyeStalk, Gun, Plunger, Muzzle, Dome;
        public Renderer EyeLens;
        /// <summary>
        /// Stays null unless Build added the eye light, which is why SetDead checks it before
        /// disabling it.
        /// </summary>
        public Light EyeLight;
        /// <summary>
        /// Lamp cylinder renderers, left then right, filled by Build and switched by SetSpeaking.
        /// </summary>
        public readonly List<Renderer> DomeLights = new List<Renderer>();

        /// <summary>
        /// Shared by every DalekModel and created together by EnsureAssets, which treats a non-null
        /// bronze as proof that the whole set exists.
        /// </summary>
        static Material bronze, darkBronze, gold, black, silver, lightOff, lightOn, eyeOn, eyeOff;
        /// <summary>
        /// Created in EnsureAssets, so it stays null until the first Build.
        /// </summary>
        public static Material BeamCore;
        static Mesh skirtMesh, fenderMesh, shoulderMesh;

        static Material Lit(Color c, float smoothness, float metallic = 0f)
        {
            // Falls back to the built-in Standard shader when HDRP/Lit is not found. Each property
            // is set only if the chosen shader has it, and color is also set for shaders that read
            // _Color.
            var m = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard"));
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            m.color = c;
            return m;
        }

        static Material Unlit(Color c)
        {
            var m = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
            if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", c);
            m.color = c;
            return m;
        }

        static void EnsureAssets()
        {
            // bronze is the first asset assigned, so a non-null value means an earlier call
            // already ran this block.
            if (bronze != null) return;
            bronze = Lit(new Color(0.42f, 0.27f, 0.11f), 0.55f, 0.75f);
            darkBronze = Lit(new Color(0.20f, 0.13f, 0.06f), 0.45f, 0.6f);
            gold = Lit(new Color(0.78f, 0.56f, 0.20f), 0.7f, 0.9f);
            black = Lit(new Color(0.02f, 0.02f, 0.02f), 0.4f);
            silver = Lit(new Color(0.55f, 0.55f, 0.58f), 0.7f, 0.9f);
            lightOff = Lit(new Color(0.35f, 0.30f, 0.20f), 0.8f);
            lightOn = Unlit(new Color(1f, 0.92f, 0.65f));
            eyeOn = Unlit(new Color(0.35f, 0.75f, 1.0f));
            eyeOff = Lit(new Color(0.03f, 0.05f, 0.08f), 0.9f);
            BeamCore = Unlit(new Color(0.6f, 0.88f, 1.0f));

            // Canted walls with a roof.
            fenderMesh = Frustum(8, 0.62f, 0.60f, 0.00f, 0.10f);
            // The skirt starts at the fender roof height of 0.10 and narrows from 0.55 to 0.37 by
            // 0.86. The 16-sided shoulder rises from 0.88 to 1.13, just above the deck disc at
            // 0.87.
            skirtMesh = Frustum(8, 0.55f, 0.37f, 0.10f, 0.86f);
            shoulderMesh = Frustum(16, 0.41f, 0.37f, 0.88f, 1.13f);
        }

        /// <summary>A truncated pyramid with the given number of sides, radius r0 at height y0
        /// narrowing or widening to r1 at y1, closed by a flat roof.</summary>
        static Mesh Frustum(int sides, float r0, float r1, float y0, float y1)
        {
            // Angle 0 lies along +Z and angles grow towards +X, so the model's front is +Z.
            Vector3 P(float angle, float radius, float y)
            {
                return new Vector3(Mathf.Sin(angle) * radius, y, Mathf.Cos(angle) * radius);
            }
            var v = new List<Vector3>();
            var t = new List<int>();
            float step = Mathf.PI * 2f / sides;
            for (int s = 0; s < sides; s++)
            {
                // Each wall is centred on s times step. With 8 sides the step is π/4, so wall 0
                // spans -π/8 to π/8 and faces +Z squarely.
                float a0 = (s - 0.5f) * step, a1 = (s + 0.5f) * step;
                int i = v.Count;
                // The four vertices of each wall are not shared with its neighbours, so
                // RecalculateNormals gives every wall a flat normal and hard edges.
                v.Add(P(a0, r0, y0)); v.Add(P(a1, r0, y0)); v.Add(P(a1, r1, y1)); v.Add(P(a0, r1, y1));
                t.AddRange(new[] { i + 1, i + 2, i + 3, i + 1, i + 3, i });
            }
            int roof0 = v.Count;
            // Roof centre; each roof triangle fans from it to its own copy of two top corners.
            v.Add(new Vector3(0f, y1, 0f));
            for (int s = 0; s < sides; s++)
            {
                int i = v.Count;
                v.Add(P((s - 0.5f) * step, r1, y1)); v.Add(P((s + 0.5f) * step, r1, y1));
                t.AddRange(new[] { roof0, i, i + 1 });
            }
            var mesh = new Mesh { name = "DalekFrustum" };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static Transform Pivot(string name, Transform parent, Vector3 pos)
        {
            var t = new GameObject(name).transform;
            // worldPositionStays false keeps pos as a local offset, and the layer is copied so the
            // pivot renders and culls with its parent.
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.gameObject.layer = parent.gameObject.layer;
            return t;
        }

        static Renderer Part(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale,
                             Material mat, Vector3 euler = default)
        {
            var go = GameObject.CreatePrimitive(type);
            // Primitives come with a collider; removing it immediately, rather than at end of
            // frame, keeps the model purely visual.
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = euler;
            go.transform.localScale = scale;
            var r = go.GetComponent<MeshRenderer>();
            // Assigning sharedMaterial uses the shared asset directly, so no per-renderer material
            // copy is made.
            r.sharedMaterial = mat;
            go.layer = parent.gameObject.layer;
            return r;
        }

        static void MeshPart(string name, Transform parent, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        static Renderer Sphere(Transform p, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default)
            => Part(PrimitiveType.Sphere, p, pos, scale, m, euler);

        static Renderer Cube(Transform p, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default)
            => Part(PrimitiveType.Cube, p, pos, scale, m, euler);

        /// <summary>Cylinder given in diameter and total height (unity primitive is 2 units tall).</summary>
        static Renderer Disc(Transform p, Vector3 pos, float d, float h, Material m)
            => Part(PrimitiveType.Cylinder, p, pos, new Vector3(d, h / 2f, d), m);

        /// <summary>Cylinder pointing along +Z, starting at z0 and extending len.</summary>
        static Renderer Rod(Transform p, float z0, float len, float d, Material m)
            => Part(PrimitiveType.Cylinder, p, new Vector3(0, 0, z0 + len / 2f), new Vector3(d, len / 2f, d), m,
                    new Vector3(90, 0, 0));

        public static DalekModel Build(Transform owner, float scale)
        {
            EnsureAssets();
            var m = new DalekModel();
            m.Root = Pivot("DalekModel", owner, Vector3.zero);
            // Every part position below is scaled by this. With scale 2, the head pivot at y 1.37
            // ends up 2.74 above the owner.
            m.Root.localScale = Vector3.one * scale;

            // Lower body: the flared base plus the skirt, studded with rows of gold spheres.
            // The lower half is stretched along +Z.
            var lower = Pivot("Lower", m.Root, Vector3.zero);
            // Stretching Z by 1.15 lengthens the lower body front to back, and fender, skirt and
            // studs stay aligned because they share this pivot.
            lower.localScale = new Vector3(1.0f, 1.0f, 1.15f);
            MeshPart("Fender", lower, fenderMesh, darkBronze);
            MeshPart("Skirt", lower, skirtMesh, bronze);
            for (int i = 0; i < 8; i++)
            {
                // Studs sit in the flat of each wall.
                float c = i * Mathf.PI / 4f;
                for (int row = 0; row < 4; row++)
                {
                    // f takes the values 0.13, 0.365, 0.6 and 0.835, spacing four rows up the
                    // skirt without touching its ends.
                    float f = 0.13f + row * 0.235f;
                    float py = Mathf.Lerp(0.1f, 0.86f, f);
                    // Multiplying the skirt radius by cos(π/8), the distance from an octagon's
                    // centre to the middle of a wall, puts each stud on a flat face. Row 0 gives
                    // height 0.1988 and radius 0.5266 × 0.924 ≈ 0.487.
                    float rad = Mathf.Lerp(0.55f, 0.37f, f) * Mathf.Cos(Mathf.PI / 8f);
                    Sphere(lower, new Vector3(Mathf.Sin(c) * rad, py, Mathf.Cos(c) * rad),
                           Vector3.one * 0.13f, gold);
                }
            }

            // Under-dome deck and the big tapering shoulder plate.
            Disc(m.Root, new Vector3(0, 0.87f, 0), 0.86f, 0.04f, darkBronze);
            MeshPart("Shoulders", m.Root, shoulderMesh, gold);
            // Thin vertical grille slats.
            for (int i = 0; i < 20; i++)
            {
                // There are 20 slats, one every 18°. The DeltaAngle test skips those within 40° of
                // the front (0°, 18°, 36°, 324° and 342°), leaving 15.
                float a = i * Mathf.PI * 2f / 20;
                // Leave the front clear for the arms.
                if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 0f)) < 40f) continue;
                // Rotating each slat by its own angle turns its thin X side tangent to the ring of
                // radius 0.395.
                Cube(m.Root, new Vector3(Mathf.Sin(a) * 0.395f, 1.005f, Mathf.Cos(a) * 0.395f),
                     new Vector3(0.025f, 0.22f, 0.03f), black, new Vector3(0, a * Mathf.Rad2Deg, 0));
            }

            // Front plate with an arm socket either side.
            Cube(m.Root, new Vector3(0, 1.0f, 0.37f), new Vector3(0.5f, 0.2f, 0.06f), darkBronze);
            // Sockets at x ±0.15 match the Gun and Plunger pivots below.
            Sphere(m.Root, new Vector3(0.15f, 1.0f, 0.40f), Vector3.one * 0.11f, black);
            Sphere(m.Root, new Vector3(-0.15f, 1.0f, 0.40f), Vector3.one * 0.11f, black);

            // Gun arm.
            m.Gun = Pivot("Gun", m.Root, new Vector3(0.15f, 1.0f, 0.42f));
            Rod(m.Gun, 0f, 0.30f, 0.035f, silver);
            // Four black rings sit at z 0.05, 0.105, 0.16 and 0.215 along the 0.30 barrel.
            for (int i = 0; i < 4; i++) Rod(m.Gun, 0.05f + i * 0.055f, 0.012f, 0.070f, black);
            Rod(m.Gun, 0.29f, 0.04f, 0.045f, black);
            // Muzzle sits at z 0.34, just beyond the tip cap that ends at 0.29 + 0.04 = 0.33,
            // which gives a firing point on the gun's axis.
            m.Muzzle = Pivot("Muzzle", m.Gun, new Vector3(0, 0, 0.34f));

            // Plunger arm.
            m.Plunger = Pivot("Plunger", m.Root, new Vector3(-0.15f, 1.0f, 0.42f));
            Rod(m.Plunger, 0f, 0.44f, 0.04f, silver);
            Sphere(m.Plunger, new Vector3(0, 0, 0.47f), new Vector3(0.17f, 0.17f, 0.07f), black);

            // Middle section: dark band with gold rings and a vertical grille drum.
            Disc(m.Root, new Vector3(0, 1.25f, 0), 0.48f, 0.26f, black);
            // Rings at heights 1.155, 1.23 and 1.305 shrink from 0.62 to 0.54 in diameter.
            for (int i = 0; i < 3; i++)
                Disc(m.Root, new Vector3(0, 1.155f + i * 0.075f, 0), 0.62f - i * 0.04f, 0.035f, gold);
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12;
                Cube(m.Root, new Vector3(Mathf.Sin(a) * 0.255f, 1.25f, Mathf.Cos(a) * 0.255f),
                     new Vector3(0.02f, 0.25f, 0.02f), silver, new Vector3(0, a * Mathf.Rad2Deg, 0));
            }

            // Head.
            m.Head = Pivot("Head", m.Root, new Vector3(0, 1.37f, 0));
            Disc(m.Head, new Vector3(0, 0.03f, 0), 0.60f, 0.06f, gold);

            // Dome.
            m.Dome = Pivot("Dome", m.Head, Vector3.zero);
            Sphere(m.Dome, new Vector3(0, 0.06f, 0), new Vector3(0.56f, 0.46f, 0.56f), silver);
            // Two dome lamps, switched by SetSpeaking.
            foreach (float side in new[] { -1f, 1f })
            {
                var lamp = Pivot("Lamp", m.Dome, new Vector3(0.16f * side, 0.24f, -0.02f));
                // A Z rotation of -28° × side leans each lamp away from the centre line, the left
                // lamp one way and the right lamp the other.
                lamp.localEulerAngles = new Vector3(0f, 0f, -28f * side);
                // Only the lamp cylinder is recorded for SetSpeaking; the black cap above it stays
                // unchanged.
                m.DomeLights.Add(Disc(lamp, new Vector3(0, 0.045f, 0), 0.065f, 0.10f, lightOff));
                Disc(lamp, new Vector3(0, 0.10f, 0), 0.08f, 0.015f, black);
            }

            // Eye on a telescoping stalk.
            m.EyeStalk = Pivot("EyeStalk", m.Dome, new Vector3(0, 0.13f, 0.20f));
            Rod(m.EyeStalk, 0f, 0.30f, 0.030f, silver);
            for (int i = 0; i < 3; i++)
                Rod(m.EyeStalk, 0.08f + i * 0.06f, 0.012f, 0.085f - i * 0.012f, black);
            Sphere(m.EyeStalk, new Vector3(0, 0, 0.32f), new Vector3(0.09f, 0.09f, 0.07f), black);
            // The lens renderer is kept so that SetDead can swap it to the dark eye material.
            m.EyeLens = Rod(m.EyeStalk, 0.345f, 0.012f, 0.060f, eyeOn);

            // Plugin.EyeLight is read only here, so a later change affects only models built
            // afterwards.
            if (Plugin.EyeLight.Value)
            {
                var eye = new GameObject("EyeLight");
                eye.transform.SetParent(m.EyeStalk, false);
                eye.transform.localPosition = new Vector3(0, 0, 0.37f);
                eye.layer = m.EyeStalk.gameObject.layer;
                // Range scales with the model: 14 at scale 1 and 28 at scale 2. The light gives
                // 900 lumens in a 40° cone.
                m.EyeLight = AddLight(eye, LightType.Spot, new Color(0.45f, 0.75f, 1f), 900f,
                                      14f * scale, 40f);
            }
            return m;
        }

        /// <summary>HDRP light with real intensity units (lumens) rather than Unity's 0-8 slider.</summary>
        public static Light AddLight(GameObject go, LightType type, Color color, float lumens,
                                     float range, float spotAngle = 60f)
        {
            var l = go.AddComponent<Light>();
            l.type = type;
            l.color = color;
            l.range = range;
            l.spotAngle = spotAngle;
            // Range is set on both components. The intensity goes to HDAdditionalLightData in
            // lumens, and shadows and volumetric contribution are turned off.
            l.shadows = LightShadows.None;
            var hd = go.AddComponent<HDAdditionalLightData>();
            hd.lightUnit = LightUnit.Lumen;
            hd.intensity = lumens;
            hd.range = range;
            hd.affectsVolumetric = false;
            return l;
        }

        /// <summary>Swaps the shared lamp material rather than creating a material instance.</summary>
        public void SetSpeaking(float level)
        {
            // Levels above 0.12 light the lamps, so 0.1 leaves them off and 0.2 turns them on.
            var mat = level > 0.12f ? lightOn : lightOff;
            // Comparing first skips the reassignment when a lamp already shows the wanted
            // material.
            foreach (var r in DomeLights)
                if (r.sharedMaterial != mat) r.sharedMaterial = mat;
        }

        /// <summary>A destroyed Dalek must stop being a threat to look at.</summary>
        public void SetDead()
        {
            // Turns the lamps off through the same path that SetSpeaking uses.
            SetSpeaking(0f);
            if (EyeLens != null) EyeLens.sharedMaterial = eyeOff;
            if (EyeLight != null) EyeLight.enabled = false;
        }
    }
}
