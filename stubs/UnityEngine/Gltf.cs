// Stand-in for glTFast's GltfImport: reads .glb data with SharpGLTF and instantiates the default scene as
// GameObjects with meshes (one submesh and one named material per primitive) and punctual lights,
// converted from glTF's right-handed axes to Unity's left-handed ones by mirroring x, as glTFast does.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;

namespace GLTFast
{
    public class GltfImport
    {
        ModelRoot model;

        /// <summary>
        /// The returned task is already complete, because parsing runs synchronously before it is
        /// made; glTFast's own loading is asynchronous.
        /// </summary>
        public Task<bool> Load(byte[] data)
        {
            try { model = ModelRoot.ParseGLB(new System.ArraySegment<byte>(data)); }
            catch (System.Exception e) { Debug.LogError("glTF: " + e.Message); model = null; }
            return Task.FromResult(model != null);
        }

        public Task<bool> InstantiateMainSceneAsync(Transform parent)
        {
            var scene = model?.DefaultScene ?? model?.LogicalScenes.FirstOrDefault();
            if (scene == null) return Task.FromResult(false);
            foreach (var n in scene.VisualChildren) Add(n, parent);
            return Task.FromResult(true);
        }

        static void Add(Node node, Transform parent)
        {
            var go = new UnityEngine.GameObject(string.IsNullOrEmpty(node.Name) ? "Node" : node.Name);
            var t = go.transform;
            t.SetParent(parent, false);
            var local = node.LocalTransform;
            t.localPosition = new Vector3(-local.Translation.X, local.Translation.Y, local.Translation.Z);
            t.localRotation = new UnityEngine.Quaternion(local.Rotation.X, -local.Rotation.Y, -local.Rotation.Z, local.Rotation.W);
            t.localScale = new Vector3(local.Scale.X, local.Scale.Y, local.Scale.Z);
            if (node.Mesh != null)
            {
                // Each primitive contributes only its positions and indices. Normals are
                // recalculated below, and UVs, vertex colors and skins are not read. Each material
                // gets the glTF material's name but none of its colors or textures, whereas
                // glTFast imports all of these.
                var mesh = new UnityEngine.Mesh { name = node.Mesh.Name ?? "" };
                var vertices = new List<Vector3>();
                var materials = new List<UnityEngine.Material>();
                var sub = 0;
                foreach (var p in node.Mesh.Primitives)
                {
                    var positions = p.GetVertexAccessor("POSITION")?.AsVector3Array();
                    if (positions == null) continue;
                    var first = vertices.Count;
                    vertices.AddRange(positions.Select(v => new Vector3(-v.X, v.Y, v.Z)));
                    var indices = p.IndexAccessor != null ? p.IndexAccessor.AsIndexArray().Select(i => (int)i).ToList() : Enumerable.Range(0, positions.Count).ToList();
                    // Mirroring x turns the winding, so each triangle's last two corners swap.
                    var tris = new List<int>();
                    for (var i = 0; i + 2 < indices.Count; i += 3) tris.AddRange(new[] { first + indices[i], first + indices[i + 2], first + indices[i + 1] });
                    mesh.SetTriangles(tris, sub++);
                    var m = new UnityEngine.Material(Shader.Find("glTF/PbrMetallicRoughness")) { name = p.Material?.Name ?? "default" };
                    materials.Add(m);
                }
                mesh.SetVertices(vertices);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = materials.ToArray();
            }
            if (node.PunctualLight != null)
            {
                var l = go.AddComponent<Light>();
                var c = node.PunctualLight.Color;
                l.color = new Color(c.X, c.Y, c.Z);
                l.intensity = node.PunctualLight.Intensity;
                l.type = node.PunctualLight.LightType == PunctualLightType.Directional ? UnityEngine.LightType.Directional
                       : node.PunctualLight.LightType == PunctualLightType.Spot ? UnityEngine.LightType.Spot : UnityEngine.LightType.Point;
                if (node.PunctualLight.Range > 0) l.range = node.PunctualLight.Range;
            }
            foreach (var child in node.VisualChildren) Add(child, t);
        }
    }
}
