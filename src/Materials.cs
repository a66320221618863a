/*
 * Creates colour materials with low smoothness, choosing a shader once and reusing it for every
 * later material.
 */
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>Runtime materials. Matte, non-reflective: no gloss.</summary>
    public static class Materials
    {
        private static Shader shader;

        public static Material Lit(Color c)
        {
            if (shader == null)
            {
                // URP Lit is kept only when a render pipeline asset is active; otherwise the
                // built-in Standard shader is tried, then Unlit/Color.
                shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null || UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline == null)
                    shader = Shader.Find("Standard");
                if (shader == null) shader = Shader.Find("Unlit/Color");
            }
            var m = new Material(shader);
            // Writes whichever of the URP (_BaseColor) or built-in (_Color) colour properties the
            // chosen shader has.
            SetColor(m, c);
            // Both names are set because Standard uses _Glossiness and URP Lit uses _Smoothness;
            // properties the shader lacks are skipped.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.12f); // matte
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.12f);
            return m;
        }

        // Kept for call sites that want a touch of sheen on one specific surface.
        public static Material Metal(Color c, float smoothness, float metallic)
        {
            // Starts from the matte material, then overrides smoothness and metallic where the
            // shader has them.
            Material m = Lit(c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            return m;
        }

        public static void SetColor(Material m, Color c)
        {
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }
    }
}
