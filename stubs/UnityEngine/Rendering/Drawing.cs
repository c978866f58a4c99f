// Stand-in for UnityEngine's immediate drawing APIs (Graphics, GL, Gizmos): nothing is drawn here;
// the calls are accepted and Gizmos keeps the colour set on it.
namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>Would copy source into dest through the material; there is no GPU, so nothing is copied.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
        }
    }

    public static class GL
    {
        public const int LINES = 1;

        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void MultMatrix(Matrix4x4 m)
        {
        }

        public static void Begin(int mode)
        {
        }

        public static void End()
        {
        }

        public static void Color(Color c)
        {
        }

        public static void Vertex(Vector3 v)
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }
    }

    public static class Gizmos
    {

        public static Color color { get; set; } = UnityEngine.Color.white;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }
    }
}
