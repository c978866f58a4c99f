/*
 * Provides a reusable shared string buffer for game-thread use, a set of debug drawing helpers, a
 * GL line renderer component, and stopwatch and memory profiling helpers. The string helpers hand
 * out the same two static BishopString instances on every call, so the text a caller holds is only
 * valid until the next call. DebugLine methods are marked Conditional on UNITY_EDITOR, so their
 * call sites are removed from builds without that symbol. GLLine is a lazily created singleton
 * component: callers subscribe draw callbacks, and each render replays them between one GL
 * Begin/End pair.
 */
using UnityEngine;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Debug = UnityEngine.Debug;

namespace TelmeTra
{
    public static class BishopStringUtilities
    {
        /// <summary>
        /// Capacity of the shared BishopString, and the default pre-allocation for
        /// OptimizedSingleString.
        /// </summary>
        public const int SHARED_STRING_DEFAULT_CAPACITY = 256;

        /// <summary>
        /// Every call returns the same static instance after Recycle(), so a caller still holding
        /// it from an earlier call sees it recycled; finish with it before calling again. There is
        /// no locking on the static fields.
        /// </summary>
        public static BishopString GetGameThreadSharedString()
        {
            s_GameThreadString.Recycle();
            return s_GameThreadString;
        }
        /// <summary>
        /// The flag picks the target. When it is true, init goes into the general shared
        /// BishopString. When it is false, init goes into OptimizedSingleString, which keeps init
        /// as a plain string. For example, with init "abc" its ToString hands back that string
        /// itself while the base's wasEverModified flag stays false.
        /// </summary>
        public static BishopString GetGameThreadSharedString(string init, bool doForceModifiableString = false)
        {
            if (doForceModifiableString)
            {
                s_GameThreadString.Recycle(init);
                return s_GameThreadString;
            }

            s_GameThreadSingleString.Recycle(init);
            return s_GameThreadSingleString;
        }

        // --------------------------------------------------
        // privates

        static BishopString s_GameThreadString = new BishopString(SHARED_STRING_DEFAULT_CAPACITY);
        /// <summary>
        /// Second shared instance, separate from s_GameThreadString, so the two overloads do not
        /// recycle each other's text.
        /// </summary>
        static OptimizedSingleString s_GameThreadSingleString = new OptimizedSingleString();

        /// <summary>
        /// Keeps the last string given to it and answers ToString, Equals and GetHashCode from that
        /// string until the base reports wasEverModified. After that it defers to the base
        /// implementation.
        /// </summary>
        public class OptimizedSingleString : BishopString
        {
            /// <summary>
            /// Last string passed to the constructor or to Recycle; may be null.
            /// </summary>
            string str;

            public OptimizedSingleString() : this(null) { }
            public OptimizedSingleString(int preAlloc) : this(null, preAlloc) { }
            public OptimizedSingleString(string init) : this(init, SHARED_STRING_DEFAULT_CAPACITY) { }
            /// <summary>
            /// The base also receives init, so the buffer already holds the same content if it is
            /// later modified.
            /// </summary>
            public OptimizedSingleString(string init, int preAlloc) : base(init, preAlloc)
            {
                this.str = init;
            }

            public override void Recycle(string str)
            {
                // The base is recycled before the cache is replaced, so both hold the same text
                // when the method returns.
                base.Recycle(str);
                this.str = str;
            }

            /// <summary>
            /// Reports the cached string's length, not the buffer's, so it is accurate only while
            /// the instance is unmodified; null gives 0.
            /// </summary>
            public int GetSingleStringLength()
            {
                return str != null ? str.Length : 0;
            }

            public override bool Equals(object obj)
            {
                if (wasEverModified)
                    return base.Equals(obj);

                // Uses string.Equals(object), which is true only when obj is a string with the
                // same characters; a null cache matches only a null obj.
                return str != null ? str.Equals(obj) : obj == null;
            }

            public override string ToString()
            {
                string result;
                if (wasEverModified)
                {
                    result = base.ToString();
                }
                else
                {
                    // A null cache is reported as an empty string rather than null.
                    result = str != null ? str : string.Empty;
                }
                return result;
            }

            public override int GetHashCode()
            {
                // A null cache hashes to 0, which agrees with Equals treating it as equal only to
                // null.
                return wasEverModified ? base.GetHashCode() : str != null ? str.GetHashCode() : 0;
            }
        }

    }

}

/// <summary>
/// Static debug drawing helpers; calls are compiled out when UNITY_EDITOR is not defined.
/// </summary>
public class DebugLine
{
    /// <summary>
    /// Number of straight segments used to approximate a circle in DrawCircle.
    /// </summary>
    private const int DEFAULT_NB_SEGMENTS = 32;
    private static Color DEFAULT_COLOR = new Color(1f, 1f, 1f);
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawSquare(Vector3 position, Vector3 size)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawSquare(Vector3 position, Vector3 size, Color color)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawSquare(Rect rect)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawSquare(Rect rect, Color color)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawSquare(Vector2 position, Vector2 size)
    {

    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawSquare(Vector2 position, Vector2 size, Color color)
    {

    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawSquare(Bounds bounds)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawSquare(Bounds bounds, Color color)
    {
    }

    /// <summary>
    /// Draws four rays, two from bounds.min and two back from bounds.max. For a 2x2x2 box centred
    /// at the origin, the rays run from (-1,-1,-1) to (1,-1,-1) and to (-1,1,-1), then from (1,1,1)
    /// to (-1,1,1) and to (1,-1,1). The outline therefore closes only when size.z is zero.
    /// </summary>
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawSquare(Bounds bounds, Color color, float duration)
    {
        Debug.DrawRay(bounds.min, Vector3.right * bounds.size.x, color, duration);
        Debug.DrawRay(bounds.min, Vector3.up * bounds.size.y, color, duration);
        Debug.DrawRay(bounds.max, -Vector3.right * bounds.size.x, color, duration);
        Debug.DrawRay(bounds.max, -Vector3.up * bounds.size.y, color, duration);
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawCircle(Vector2 position, float radius)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawCircle(Vector2 position, float radius, Color color)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawCircle(Vector3 position, float radius)
    {

    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawCircle(Vector3 position, float radius, Color color)
    {
    }

    /// <summary>
    /// Draws in the XY plane; the two-argument Vector3 constructor sets z to 0, so position.z is
    /// ignored. With 32 segments each step is 2π/32 ≈ 0.196 rad, and the last point lands at 2π,
    /// back on the first.
    /// </summary>
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawCircle(Vector3 position, float radius, Color color, float duration)
    {
        float PI2 = 2 * Mathf.PI;
        float angleDelta = PI2 / DEFAULT_NB_SEGMENTS;
        float angle = 0.0f;

        Vector3 a = new Vector3(position.x + Mathf.Cos(angle) * radius, position.y + Mathf.Sin(angle) * radius);
        Vector3 b = Vector3.zero;
        for (int i = 0; i < DEFAULT_NB_SEGMENTS; ++i)
        {
            angle += angleDelta;
            b = new Vector3(position.x + Mathf.Cos(angle) * radius, position.y + Mathf.Sin(angle) * radius);
            Debug.DrawLine(a, b, color, duration);
            a = b;
        }
    }

	#region Ellipse

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawElipse(Vector2 position, float width, float height)
    {

    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawElipse(Vector2 position, float width, float height, Color color)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawElipse(Vector2 position, float width, float height, Color color, int nbSegments)
    {

    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawElipse(Vector3 position, float width, float height)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawElipse(Vector3 position, float width, float height, Color color)
    {

    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawElipse(Vector3 position, float width, float height, Color color, int nbSegments)
    {

    }

	#endregion

#region Bubble Line
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawBubbleLine(Vector2 start, Vector2 direction)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawBubbleLine(Vector2 start, Vector2 direction, Color color)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawBubbleLine(Vector3 start, Vector3 direction)
    {
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void DrawBubbleLine(Vector3 start, Vector3 direction, Color color)
    {
        // Uses DrawRay's default duration, so the ray lasts one frame.
        Debug.DrawRay(start, direction, color);
    }
#endregion

}

/// <summary>
/// ExecuteInEditMode makes OnEnable and OnRenderObject run in the editor as well as in play mode.
/// </summary>
[ExecuteInEditMode]
public class GLLine : MonoBehaviour
{
    public event System.Action onDrawGLLines
    {
        // Skips a handler already in the invocation list, so subscribing the same delegate twice
        // still draws it only once per render.
        add
        {
            if(drawGLLines!= null)
                foreach (System.Delegate d in drawGLLines.GetInvocationList())
                {
                    if (System.Object.Equals(d, value))
                    {
                        return;
                    }
                }
            drawGLLines += value;
        }
        remove
        {
                drawGLLines -= value;
        }
    }

	private Material lineMaterial;
	private System.Action drawGLLines;
	/// <summary>
	/// Cached singleton; cleared in OnDestroy so Instance rebuilds it.
	/// </summary>
	private static GLLine instance;

	public static GLLine Instance
	{
		get
		{
			// Reuses a GameObject named "GLLines" and its GLLine component if present, creating
			// either one when missing.
			if (instance == null)
			{
			    GameObject instanceGo = GameObject.Find("GLLines");
			    if(instanceGo == null)
                    instanceGo = new GameObject("GLLines");

                instance = instanceGo.GetComponent<GLLine>();
			    if(instance == null)
                    instance = instanceGo.AddComponent<GLLine>();
			}
			return instance;
		}
	}

	void OnDestroy()
	{
        // Clearing the cache lets the next Instance access create a fresh object after
        // OnRenderObject destroys this one.
        instance = null;
	}

	void OnEnable()
	{
	    // A new material is built on every enable from the shader found by the name "GLLine".
	    Shader shader = Shader.Find("GLLine");
		this.lineMaterial = new Material(shader);
	}

	/// <summary>
	/// Sets the line material pass, pushes an identity matrix and opens GL.LINES mode. Vertices are
	/// consumed in pairs until End pops the matrix, so the two calls must stay paired.
	/// </summary>
	private void Begin()
	{
		this.lineMaterial.SetPass(0);
		GL.PushMatrix();
		GL.MultMatrix(Matrix4x4.identity);
		GL.Begin(GL.LINES);
	}

	private void End()
	{
		GL.End();
		GL.PopMatrix();
	}

	// Public methods
	public void DrawRay(Vector2 from, Vector2 direction)
	{
		DrawRay(from, direction, Color.white);
	}

	/// <summary>
	/// Emits raw GL vertices at z = 0, two per call, so each call is one segment. The call only has
	/// an effect between Begin and End, which means inside an onDrawGLLines handler.
	/// </summary>
	public void DrawRay(Vector2 from, Vector2 direction, Color color)
	{
		GL.Color(color);
		GL.Vertex3(from.x, from.y, 0);
		GL.Vertex3(from.x + direction.x, from.y + direction.y, 0);
	}

	public void DrawLine(Vector2 from, Vector2 to)
	{
		DrawLine(from, to, Color.white);
	}

	public void DrawLine(Vector2 from, Vector2 to, Color color)
	{
		GL.Color(color);
		GL.Vertex3(from.x, from.y, 0);
		GL.Vertex3(to.x, to.y, 0);
	}

	public void DrawRect(Rect rect)
	{
		DrawRect(rect, Color.white);
	}

	public void DrawRect(Rect rect, Color color)
	{
		// Each corner pair passed to the callback by ForEveryPair becomes one DrawLine segment.
		rect.GetFourCorners().ForEveryPair((Vector2 p1, Vector2 p2) =>
		{
			DrawLine(p1, p2, color);
			return true;
		});
	}

	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	public void DrawCircle(Vector2 position)
	{
	}

	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	public void DrawCircle(Vector2 position, Color color)
	{
	}

	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	public void DrawCircle(Vector2 position, float radius)
	{
	}

	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	public void DrawCircle(Vector2 position, float radius, Color color)
	{
	}

	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	public void DrawCircle(Vector3 position, float radius)
	{
	}

	/// <summary>
	/// Same 32-segment approximation as DebugLine.DrawCircle. The Vector3 points are converted to
	/// Vector2 when passed to DrawLine, so z is dropped. It must run inside an onDrawGLLines
	/// handler.
	/// </summary>
	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	public void DrawCircle(Vector3 position, float radius, Color color)
	{
	    float PI2 = 2 * Mathf.PI;
        float angleDelta = PI2 / 32;
        float angle = 0.0f;

        Vector3 a = new Vector3(position.x + Mathf.Cos(angle) * radius, position.y + Mathf.Sin(angle) * radius);
        Vector3 b = Vector3.zero;
        for (int i = 0; i < 32; ++i)
        {
            angle += angleDelta;
            b = new Vector3(position.x + Mathf.Cos(angle) * radius, position.y + Mathf.Sin(angle) * radius);
            DrawLine(a, b, color);
            a = b;
        }
	}

	public void OnRenderObject()
	{
		// All subscribed handlers run inside a single Begin/End pair, so their DrawLine calls
		// share one GL.LINES batch.
		if(drawGLLines != null)
		{
			Begin();
			drawGLLines();
			End();
		}
		else
		{   // Destroy line because nothing is attach to it apparently.
            // With no subscribers, the GLLines object is destroyed immediately, which triggers
            // OnDestroy and clears the singleton.
            GameObject instanceGo = GameObject.Find("GLLines");
            DestroyImmediate(instanceGo);
		}
	}
}

public class DebugUtil
{
    // Stop watches for debug purpose
    static Dictionary<string, Stopwatch> watchesById;
    // Cumulative watches
    static Dictionary<string, Stopwatch> cumulativeWatchesById;
    /// <summary>
    /// Number of StartCumulativeWatch calls per id, kept under the same keys as
    /// cumulativeWatchesById.
    /// </summary>
    static Dictionary<string, int> cumulativeCountsById;

    static DebugUtil()
    {
        watchesById = new Dictionary<string, Stopwatch>();
        cumulativeWatchesById = new Dictionary<string, Stopwatch>();
        cumulativeCountsById = new Dictionary<string, int>();
    }

    /// <summary>
    /// Starting an already running Stopwatch leaves it running, and restarting a stopped one
    /// resumes it. Time therefore accumulates across Start/Stop pairs while the count rises on
    /// every start.
    /// </summary>
    public static void StartCumulativeWatch(string id)
    {
        Stopwatch sw = null;
        if (!cumulativeWatchesById.TryGetValue(id, out sw))
        {
            sw = new Stopwatch();
            cumulativeWatchesById.Add(id, sw);
            cumulativeCountsById.Add(id, 0);
        }

        cumulativeCountsById[id]++;

        sw.Start();
    }

    public static void StopCumulativeWatch(string id)
    {
        Stopwatch sw = null;
        if (!cumulativeWatchesById.TryGetValue(id, out sw))
        {
            // Stopping an id that was never started is ignored.
            return;
        }

        sw.Stop();
    }

    /// <summary>
    /// The average is elapsed time divided by the start count; for example, 250 ms over 4 calls
    /// logs 62.5ms. Both dictionaries are then cleared, so the next log covers a fresh interval,
    /// and any watch still running is discarded.
    /// </summary>
    public static void LogCumulativeWatches()
    {
        foreach (var kp in cumulativeWatchesById)
        {
            int count = cumulativeCountsById[kp.Key];
            UnityEngine.Debug.Log(kp.Key + " elapsed: " + kp.Value.ElapsedMilliseconds + "ms on " + count + " calls. Average time per call is " + (((float)kp.Value.ElapsedMilliseconds) / count) + "ms.");
        }

        cumulativeCountsById.Clear();
        cumulativeWatchesById.Clear();
    }

    /// <summary>
    /// Starts the watch.
    /// </summary>
    /// <param name="id">Identifier.</param>
    public static void StartWatch(string id)
    {
        Stopwatch sw = new Stopwatch();
        sw.Start();
        // Dictionary.Add throws if the id is already running, so each id needs a StopWatch before
        // it is started again.
        watchesById.Add(id, sw);
    }
    /// <summary>
    /// Stop and log a trace of the elapsed time with the corresponding id.
    /// </summary>
    public static void StopWatch(string id, long minDelayToLog = -1)
    {
        Stopwatch sw = null;
        if (!watchesById.TryGetValue(id, out sw))
        {
            return;
        }

        // Removing the entry lets the same id be started again.
        watchesById.Remove(id);
        sw.Stop();
        // A value of -1 always logs; otherwise the time logs only when elapsed is strictly
        // greater, so a 10 ms threshold skips exactly 10 ms.
        if (minDelayToLog == -1 || minDelayToLog < sw.ElapsedMilliseconds)
        {
            UnityEngine.Debug.Log(id + " elapsed: " + sw.ElapsedMilliseconds + "ms.");
        }
    }

    /// <summary>
    /// Monitor the specified info and action.
    /// </summary>
    /// <param name="info">Info.</param>
    /// <param name="del">Del.</param>
    public static void Monitor(String info, System.Action del)
    {
        // Reset
        Stopwatch sw = new Stopwatch();
        // The stopwatch starts before both GC.Collect calls, so the logged time includes the
        // collections and the memory queries.
        sw.Start();

        GC.Collect();
        // GetTotalMemory(true) waits for a collection, so the difference measures memory still
        // reachable after del, not everything it allocated; it can be negative.
        long countBefore = GC.GetTotalMemory(true);

        // Execute
        del();

        // Stop 
        sw.Stop();

        // Monitor
        GC.Collect();
        long countAfter = GC.GetTotalMemory(true);

        UnityEngine.Debug.Log(info + " - GCMemoryCreated: " + (countAfter - countBefore) + "Bytes - Elapsed: " + sw.ElapsedMilliseconds + "ms.");
    }

    /// <summary>
    /// Gets the execution time.
    /// </summary>
    /// <returns>The execution time.</returns>
    /// <param name="del">Del.</param>
    public static long GetExecutionTime(System.Action del)
    {
        // Reset
        Stopwatch sw = new Stopwatch();
        sw.Start();

        // Execute
        del();

        // Stop 
        sw.Stop();
        // ElapsedMilliseconds truncates to whole milliseconds, so an action shorter than 1 ms
        // reports 0.
        return sw.ElapsedMilliseconds;
    }}
