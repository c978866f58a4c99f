// Stand-in for UnityEngine's renderer components: they hold their material, sprite, colour and mesh
// and work out their world bounds from the transform; nothing is drawn.
namespace UnityEngine
{
    /// <summary>
    /// Base of the renderers. <see cref="material"/> gives this renderer its own copy of the shared
    /// material on first access (named "&lt;name&gt; (Instance)"), as Unity does.
    /// </summary>
    public class Renderer : Component
    {
        private Material shared;
        private Material instance;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get { return shared; }
            set { shared = value; }
        }

        public Material material
        {
            get
            {
                if (shared == null)
                {
                    return null;
                }
                if (instance == null || !ReferenceEquals(shared, instance) || !ReferenceEquals(instance.instanceOwner, this))
                {
                    instance = new Material(shared);
                    instance.name = shared.name + " (Instance)";
                    instance.instanceOwner = this;
                    shared = instance;
                }
                return instance;
            }
            set
            {
                shared = value;
                instance = value;
                if (value != null)
                {
                    value.instanceOwner = this;
                }
            }
        }

        /// <summary>
        /// The world-space box around what this renderer shows: its local bounds taken through the
        /// transform (position, rotation and scale).
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = GetLocalBounds();
                Transform t = transform;
                Vector3 min = local.min;
                Vector3 max = local.max;
                Bounds world = new Bounds(t.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                    world.Encapsulate(t.TransformPoint(corner));
                }
                return world;
            }
        }

        /// <summary>What the renderer covers in its own space; a bare renderer covers its pivot.</summary>
        internal virtual Bounds GetLocalBounds()
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    /// <summary>Shows a sprite tinted by <see cref="color"/>; starts with the shared default sprite material.</summary>
    public class SpriteRenderer : Renderer
    {
        private static Material defaultSpriteMaterial;

        private Sprite spriteValue;

        public SpriteRenderer()
        {
            sharedMaterial = DefaultSpriteMaterial;
        }

        public Sprite sprite
        {
            get { return spriteValue; }
            set { spriteValue = value; }
        }

        public Color color { get; set; } = Color.white;

        private static Material DefaultSpriteMaterial
        {
            get
            {
                if (defaultSpriteMaterial == null)
                {
                    defaultSpriteMaterial = new Material(Shader.Find("Sprites/Default"));
                    defaultSpriteMaterial.name = "Sprites-Default";
                }
                return defaultSpriteMaterial;
            }
        }

        internal override Bounds GetLocalBounds()
        {
            return spriteValue != null ? spriteValue.bounds : base.GetLocalBounds();
        }
    }

    /// <summary>Holds the mesh a renderer shows; a new empty one on first access when none is set.</summary>
    public class MeshFilter : Component
    {
        private Mesh instance;

        public Mesh mesh
        {
            get
            {
                if (instance == null)
                {
                    instance = new Mesh();
                }
                return instance;
            }
            set
            {
                instance = value;
            }
        }
    }
}
