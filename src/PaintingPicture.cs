/*
 * Puts a chosen picture over one painting's canvas and keeps it in step with Plugin.Store. Restore
 * shows the stored record on Start and whenever it is called again. Choose, SetFit and
 * ChooseOriginal show a choice and then write it to the store. Show swaps the texture it holds
 * from PictureTextures. OnPictureReady creates the two overlay quads on first use, and
 * OnPictureFailed hides them again; both then call Layout, which sizes the quads with PictureFit.
 * While aspect is 0 the quads are hidden, so the canvas shows its own art.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace CustomPaintings
{
    // The picture on one painting: a picture quad, with a border quad behind it in Fit mode,
    // laid over the canvas. The game's own art shows while there is no picture to show
    internal sealed class PaintingPicture : MonoBehaviour
    {
        private ShipItemPainting item;
        /// <summary>
        /// Both quads are made together on the first ready picture, so Layout tests picture alone
        /// to know that border and both materials exist.
        /// </summary>
        private Transform picture, border;
        private Material pictureMaterial, borderMaterial;
        // Width / height of the picture shown; 0 while none is
        private float aspect;

        // Null for the game's own art
        public string Path { get; private set; }
        public FitMode Mode { get; private set; }
        public string Background { get; private set; } = PictureRecord.DefaultBackground;

        private void Awake()
        {
            // Every other method reads instanceId, prefabIndex and canvas from this component, so
            // it must sit on a ShipItemPainting's object.
            item = GetComponent<ShipItemPainting>();
        }

        private void Start()
        {
            Restore();
        }

        // Shows what the store holds for this painting, without changing the store
        public void Restore()
        {
            PictureRecord record;
            // The record is looked up by instanceId and prefabIndex, while ChooseOriginal removes
            // it by instanceId alone.
            if (Plugin.Store.TryGet(item.instanceId, item.prefabIndex, out record))
            {
                Show(record.Path, record.FitMode, record.BackgroundColor);
            }
            else
            {
                Show(null, FitMode.Fill, PictureRecord.DefaultBackground);
            }
        }

        public void Choose(string path, FitMode mode, string background)
        {
            Show(path, mode, background);
            Plugin.Store.Set(item.instanceId, item.prefabIndex, path, mode, background);
        }

        public void SetFit(FitMode mode, string background)
        {
            Show(Path, mode, background);
            // While the game's art shows, a new mode and background are kept only in the fields,
            // and no record is written for them.
            if (Path != null)
            {
                Plugin.Store.Set(item.instanceId, item.prefabIndex, Path, mode, background);
            }
        }

        public void ChooseOriginal()
        {
            Show(null, FitMode.Fill, PictureRecord.DefaultBackground);
            Plugin.Store.Remove(item.instanceId);
        }

        private void Show(string path, FitMode mode, string background)
        {
            Mode = mode;
            // A null background falls back to the default, so Layout always has a string to parse.
            Background = background ?? PictureRecord.DefaultBackground;
            // Paths that differ only in case count as the same picture: the texture is neither
            // acquired nor released, and only the mode and background change.
            if (!string.Equals(path, Path, System.StringComparison.OrdinalIgnoreCase))
            {
                string old = Path;
                Path = path;
                // Resetting aspect hides the quads until the new texture is ready, so the old
                // texture is never laid out at the new picture's place.
                aspect = 0f;
                if (path != null)
                {
                    PictureTextures.Instance.Acquire(path, this);
                }
                // The old path is released after the new one is acquired; on a first picture, old
                // is null.
                PictureTextures.Instance.Release(old, this);
            }
            Layout();
        }

        public void OnPictureReady(Texture2D texture, float aspect)
        {
            if (picture == null)
            {
                // The border's lift is smaller than the picture's, so the picture lies 0.001
                // further in front of the canvas and covers the border.
                border = Overlay("Custom Paintings border", 0.001f, out borderMaterial);
                picture = Overlay("Custom Paintings picture", 0.002f, out pictureMaterial);
            }
            pictureMaterial.mainTexture = texture;
            this.aspect = aspect;
            Layout();
        }

        public void OnPictureFailed()
        {
            // Path stays set, so the store still names the picture while the canvas shows its own
            // art.
            aspect = 0f;
            Layout();
            Plugin.Log.LogWarning("Could not show " + Path +
                "; the painting keeps its own art.");
        }

        private void Layout()
        {
            if (picture == null)
            {
                return;
            }
            // The picture shows only with a path and a ready texture; the border shows only with
            // it, in Fit mode.
            bool shown = Path != null && aspect > 0f;
            picture.gameObject.SetActive(shown);
            border.gameObject.SetActive(shown && Mode == FitMode.Fit);
            if (!shown)
            {
                return;
            }
            Vector3 canvas = CanvasBounds().size;
            Vector2 size;
            Rect uv;
            // For example, a 2:1 picture on a 0.6 x 0.4 canvas gives ratio 2 / 1.5 = 1.33. In
            // Fill, uv starts at x 0.125 with width 0.75, so the middle three quarters of the
            // picture cover the canvas. In Fit, size is (1, 0.75), giving a 0.6 x 0.3 picture over
            // the full-canvas border.
            PictureFit.Layout(Mode, aspect, canvas.x / canvas.y, out size, out uv);
            picture.localScale = new Vector3(canvas.x * size.x, canvas.y * size.y, 1f);
            pictureMaterial.mainTextureOffset = new Vector2(uv.x, uv.y);
            pictureMaterial.mainTextureScale = new Vector2(uv.width, uv.height);
            float red, green, blue;
            PictureFit.ParseColor(Background, out red, out green, out blue);
            // A background that is not "#RRGGBB" parses as black.
            borderMaterial.color = new Color(red, green, blue, 1f);
        }

        // The canvas mesh lies in its XY plane and faces -Z; the quads lie just in front of it
        private Transform Overlay(string name, float lift, out Material material)
        {
            Bounds bounds = CanvasBounds();
            GameObject quad = new GameObject(name) { layer = item.canvas.gameObject.layer };
            quad.transform.SetParent(item.canvas.transform, false);
            // Positions are in the canvas's local space: the quad is centred on the mesh bounds
            // and set lift beyond the face at the bounds' minimum Z.
            quad.transform.localPosition = new Vector3(bounds.center.x, bounds.center.y,
                bounds.center.z - bounds.size.z / 2f - lift);
            quad.transform.localScale = new Vector3(bounds.size.x, bounds.size.y, 1f);
            quad.AddComponent<MeshFilter>().sharedMesh = Quad.Mesh;
            MeshRenderer renderer = quad.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            // The copy keeps the canvas's shader, and each quad owns its material, which OnDestroy
            // destroys.
            material = new Material(item.canvas.sharedMaterial);
            material.mainTexture = Texture2D.whiteTexture;
            material.color = Color.white;
            renderer.sharedMaterial = material;
            return quad.transform;
        }

        private Bounds CanvasBounds()
        {
            Mesh mesh = item.canvas.GetComponent<MeshFilter>()?.sharedMesh;
            // A canvas without a mesh is treated as a unit square.
            return mesh != null ? mesh.bounds : new Bounds { size = Vector3.one };
        }

        private void OnDestroy()
        {
            // Instance is checked for null, since no PictureTextures may exist when this runs.
            PictureTextures.Instance?.Release(Path, this);
            Destroy(pictureMaterial);
            Destroy(borderMaterial);
        }
    }
}
