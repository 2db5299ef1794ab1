/*
 * Builds the Rotheart visuals from embedded resources and procedural data: the inventory icon from
 * a PNG, meshes from a binary stream, eight coloured materials, and a particle material with a
 * generated soft texture. Static fields cache each asset so that repeated calls reuse the same
 * objects. Create needs the materials before it can build the mesh children, and each mesh part
 * selects its material by index. CreateAuraPrefab assembles two particle systems whose ring
 * matches RotheartAura's damage radius.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rotheart
{
    internal static class RotheartAssets
    {
        /// <summary>
        /// Stays null until the first successful load and is then shared by every Create call.
        /// </summary>
        private static MeshPart[] meshes;
        private static Material[] materials;
        private static Material particleMaterial;
        private static Sprite icon;

        /// <summary>
        /// Resource names follow "Rotheart.Assets.Models.rotheart.&lt;extension&gt;", and a missing
        /// resource throws instead of returning null.
        /// </summary>
        private static Stream Resource(string extension)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("Rotheart.Assets.Models.rotheart." + extension) ??
                   throw new InvalidDataException("Missing embedded Rotheart " + extension + " asset");
        }

        /// <summary>
        /// Builds one child per mesh part under a new "Rotheart_Visual" object. Each part's
        /// material index must be below the eight materials, or the lookup throws.
        /// </summary>
        internal static GameObject Create(Transform parent, Material fallback)
        {
            EnsureMaterials(fallback);
            var visual = new GameObject("Rotheart_Visual");
            visual.transform.SetParent(parent, false);
            foreach (MeshPart part in LoadMeshes()) {
                GameObject child = new GameObject("Heart_" + part.Material);
                child.transform.SetParent(visual.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                child.AddComponent<MeshRenderer>().sharedMaterial = materials[part.Material];
            }
            return visual;
        }

        internal static Sprite Icon()
        {
            // Uses Unity's null check, so a destroyed sprite is rebuilt rather than reused.
            if (icon) return icon;
            using Stream input = Resource("png");
            // The stream is copied into memory because LoadImage takes a byte array.
            using var copy = new MemoryStream();
            input.CopyTo(copy);
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // PNG's dimensions and marks it non-readable.
            var texture = new Texture2D(2, 2) { name = "Rotheart inventory icon", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            if (!texture.LoadImage(copy.ToArray(), true)) throw new InvalidDataException("Invalid Rotheart inventory icon");
            // Covers the whole texture with a centred pivot at 100 pixels per unit.
            icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            icon.name = "Rotheart";
            return icon;
        }

        private static MeshPart[] LoadMeshes()
        {
            if (meshes != null) return meshes;
            using var reader = new BinaryReader(Resource("mesh"));
            // The stream starts with a 4-character tag and a part count. Each part then holds a
            // length-prefixed name, a material index, a vertex count, interleaved position and
            // normal floats (6 per vertex), and a length-prefixed list of triangle indices.
            if (new string(reader.ReadChars(4)) != "FHM1") throw new InvalidDataException("Unknown Rotheart mesh format");
            var parts = new MeshPart[reader.ReadInt32()];
            for (int i = 0; i < parts.Length; i++) {
                string meshName = new string(reader.ReadChars(reader.ReadInt32()));
                int material = reader.ReadInt32();
                int vertexCount = reader.ReadInt32();
                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                for (int v = 0; v < vertexCount; v++) {
                    vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                var indices = new int[reader.ReadInt32()];
                for (int t = 0; t < indices.Length; t++) indices[t] = reader.ReadInt32();
                // The index format is set before the triangles are assigned, so that meshes with
                // more than 65535 vertices (for example 70000) get 32-bit indices before any index
                // is checked.
                var mesh = new Mesh { name = "Rotheart/" + meshName + "/" + material, indexFormat = vertexCount > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16, vertices = vertices, normals = normals, triangles = indices };
                mesh.RecalculateBounds();
                // Bounds are computed first because UploadMeshData(true) frees the CPU-side copy
                // and makes the mesh non-readable.
                mesh.UploadMeshData(true);
                parts[i] = new MeshPart { Material = material, Mesh = mesh };
            }
            // The cache is set only after every part has been read, so a failing stream leaves
            // meshes null and the next call tries again.
            meshes = parts;
            return meshes;
        }

        private static void EnsureMaterials(Material fallback)
        {
            // Rebuilds the materials if they were never made or if the first one has been
            // destroyed.
            if (materials != null && materials[0]) return;
            // If the Standard shader is not found, the shader of the material taken from the
            // cloned belt is used instead.
            Shader shader = Shader.Find("Standard") ?? (fallback ? fallback.shader : null);
            if (!shader) throw new InvalidOperationException("No Rotheart mesh shader available");
            // The colors, metallic, roughness and emission arrays are parallel: index i of each
            // describes material i, and all four hold eight entries.
            Color[] colors = { new Color(0.095f, 0.115f, 0.105f), new Color(0.29f, 0.115f, 0.045f), new Color(0.69f, 0.65f, 0.43f), new Color(0.19f, 0.145f, 0.075f), new Color(0.38f, 0.59f, 0.19f), new Color(0.69f, 0.86f, 0.39f), new Color(0.16f, 0.27f, 0.075f), new Color(0.25f, 0.28f, 0.22f) };
            float[] metallic = { 0.72f, 0.22f, 0f, 0f, 0f, 0f, 0f, 0.65f };
            float[] roughness = { 0.7f, 0.92f, 0.86f, 1f, 0.36f, 0.3f, 0.58f, 0.65f };
            float[] emission = { 0f, 0f, 0f, 0f, 0.32f, 0.65f, 0.12f, 0f };
            materials = new Material[colors.Length];
            for (int i = 0; i < materials.Length; i++) {
                var material = new Material(shader) { name = "Rotheart finish " + i, color = colors[i] };
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic[i]);
                // Standard glossiness is the inverse of roughness, so roughness 0.7 becomes
                // glossiness 0.3.
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1f - roughness[i]);
                if (emission[i] > 0f && material.HasProperty("_EmissionColor")) {
                    material.EnableKeyword("_EMISSION");
                    // Emission is the base colour scaled by the strength. For example, material 5
                    // gives (0.69, 0.86, 0.39) × 0.65 ≈ (0.45, 0.56, 0.25).
                    material.SetColor("_EmissionColor", colors[i] * emission[i]);
                }
                materials[i] = material;
            }
        }

        internal static GameObject CreateAuraPrefab()
        {
            EnsureParticleMaterial();
            var aura = new GameObject("vfx_RotheartAura");
            // Kept inactive while the particle systems are added, so their play-on-awake does not
            // start before the prefab is complete.
            aura.SetActive(false);
            CreateParticles(aura.transform, "GroundMotes", false);
            CreateParticles(aura.transform, "OozeWisps", true);
            return aura;
        }

        private static void CreateParticles(Transform parent, string name, bool wisps)
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            // Emits from 0.8 units below the parent's origin.
            holder.transform.localPosition = new Vector3(0f, -0.8f, 0f);
            var particles = holder.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(wisps ? 1.8f : 1.1f, wisps ? 2.8f : 2f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(wisps ? 0.19f : 0.035f, wisps ? 0.34f : 0.065f);
            main.startColor = wisps ? new Color(0.47f, 0.68f, 0.23f, 0.12f) : new Color(0.70f, 0.86f, 0.39f, 0.44f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = wisps ? 18 : 32;
            // World simulation leaves emitted particles where they spawned, so the haze trails
            // behind a moving wearer.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;

            var emission = particles.emission;
            emission.rateOverTime = wisps ? 5f : 12f;

            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // The visible ring lines up with the damage range.
            shape.radius = RotheartAura.Radius;
            shape.radiusThickness = 1f;
            // A 90° turn about X lays the emission circle flat on the ground, and a thickness of 1
            // fills the whole disc instead of only its rim.
            shape.rotation = new Vector3(90f, 0f, 0f);

            var velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Particles only rise, at 0.08 to 0.18 or 0.28 units per second, because the
            // horizontal velocity is fixed at zero.
            velocity.y = new ParticleSystem.MinMaxCurve(0.08f, wisps ? 0.18f : 0.28f);

            var color = particles.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in to full by 20% of a particle's life, drops to 0.6 at 65% and reaches
            // zero at the end.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                             new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.6f, 0.65f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;

            var growth = particles.sizeOverLifetime;
            growth.enabled = true;
            // Size is scaled from 0.55 at birth to 1.6 for wisps, so wisps swell, or to 0.8 for
            // motes.
            growth.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.55f, 1f, wisps ? 1.6f : 0.8f));

            ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = particleMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Caps on-screen particle size at 8% of the viewport, so particles stay small up
            // close.
            renderer.maxParticleSize = 0.08f;
        }

        private static void EnsureParticleMaterial()
        {
            if (particleMaterial) return;
            // Tries three shaders in order and throws only if none of them exists.
            Shader shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
            if (!shader) throw new InvalidOperationException("No Rotheart particle shader available");
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Rotheart soft mote", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++) {
                    // Maps pixel centres to the range -1..1, and alpha is 255·(1 − r²)². The
                    // centre pixel gets about 255, and corners, where r² > 1, get 0.
                    float px = (x + 0.5f) * 2f / 32f - 1f;
                    float py = (y + 0.5f) * 2f / 32f - 1f;
                    float fade = Mathf.Clamp01(1f - px * px - py * py);
                    pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(255f * fade * fade));
                }
            texture.SetPixels32(pixels);
            // Builds no mipmaps and releases the CPU copy of the pixels once they are uploaded.
            texture.Apply(false, true);
            // Queue 3000 places the motes in the transparent render pass.
            particleMaterial = new Material(shader) { name = "Rotheart translucent motes", mainTexture = texture, renderQueue = 3000 };
            if (particleMaterial.HasProperty("_Color")) particleMaterial.SetColor("_Color", Color.white);
            if (particleMaterial.HasProperty("_TintColor")) particleMaterial.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            // Each property is set only when the chosen shader has it, because the three candidate
            // shaders expose different properties. Together these settings give alpha blending
            // with no depth writes.
            if (particleMaterial.HasProperty("_Mode")) particleMaterial.SetFloat("_Mode", 2f);
            if (particleMaterial.HasProperty("_SrcBlend")) particleMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            if (particleMaterial.HasProperty("_DstBlend")) particleMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            if (particleMaterial.HasProperty("_ZWrite")) particleMaterial.SetInt("_ZWrite", 0);
            particleMaterial.EnableKeyword("_ALPHABLEND_ON");
            particleMaterial.DisableKeyword("_ALPHATEST_ON");
            particleMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        }

        private sealed class MeshPart
        {
            /// <summary>
            /// Index into the materials array.
            /// </summary>
            internal int Material;
            internal Mesh Mesh;
        }
    }
}
