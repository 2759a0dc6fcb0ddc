/*
 * Builds, on first use, a 1 x 1 quad mesh that every overlay shares. It is built again only when
 * the cached mesh has been destroyed, since Unity's == null is then true.
 */
using UnityEngine;

namespace CustomPaintings
{
    // One shared unit quad, centred on its origin and facing -Z as the engine's own quad does
    internal static class Quad
    {
        private static Mesh mesh;

        public static Mesh Mesh
        {
            get
            {
                if (mesh == null)
                {
                    mesh = new Mesh { name = "Custom Paintings quad" };
                    mesh.vertices = new[]
                    {
                        new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                        new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
                    };
                    // UV (0, 0) sits at the bottom-left corner, so a texture stands upright when
                    // seen from -Z.
                    mesh.uv = new[]
                    {
                        new Vector2(0f, 0f), new Vector2(1f, 0f),
                        new Vector2(0f, 1f), new Vector2(1f, 1f)
                    };
                    // Both triangles, 0-2-1 and 2-3-1, wind clockwise when seen from -Z, which
                    // Unity takes as the front face.
                    mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                    mesh.RecalculateBounds();
                }
                return mesh;
            }
        }
    }
}
