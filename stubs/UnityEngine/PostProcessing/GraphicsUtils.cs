// Stand-in for the post-processing stack's GraphicsUtils helper (namespace UnityEngine.PostProcessing):
// only Destroy, which MaterialFactory uses to free the materials it made.
namespace UnityEngine.PostProcessing
{
    public static class GraphicsUtils
    {
        /// <summary>Destroys an object the stack created; null is ignored.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                Object.Destroy(obj);
            }
        }
    }
}
