/*
 * Makes materials from the Painted and Water shaders loaded from Resources. It returns null when a
 * shader is missing or unsupported, so the caller keeps its mesh's existing look.
 */
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>
    /// What flat meshes look like when they are meant to be seen: timber and
    /// steel, given a smoothness and a metalness.
    /// </summary>
    public static class PaintedLook
    {
        /// <summary>
        /// Each call loads the shader and makes a fresh material, passing smoothness and metallic
        /// straight to the shader's properties.
        /// </summary>
        public static Material Material(float smoothness, float metallic = 0f)
        {
            Shader shader = Resources.Load<Shader>("Shaders/Painted");
            if (shader == null || !shader.isSupported) return null;
            Material m = new Material(shader) { name = "painted" };
            m.SetFloat("_Smoothness", smoothness);
            m.SetFloat("_Metallic", metallic);
            return m;
        }
    }

    /// <summary>
    /// The water, and the ripples it is drawn with.
    /// </summary>
    public static class WaterLook
    {
        /// <summary>
        /// The material for a water mesh, or null if this platform has no water
        /// shader – the caller's plane then keeps its own look.
        /// </summary>
        public static Material Material(Texture2D ripples)
        {
            Shader shader = Resources.Load<Shader>("Shaders/Water");
            if (shader == null || !shader.isSupported) return null;
            // Each call gives a separate material; the ripples texture is set as its main texture.
            Material m = new Material(shader) { name = "water" };
            m.mainTexture = ripples;
            return m;
        }
    }
}
