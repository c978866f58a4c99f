/*
 * Collects debug lines and text labels and draws them, lines through the GL immediate API after a
 * camera renders and labels through OnGUI. GetInstance and Start keep one shared instance, which
 * survives scene loads; an extra instance clears its data and destroys itself. Draw calls store
 * LineData or LabelData with an end time, and each render pass draws every stored line and then
 * drops the expired ones. Continuous lines are callbacks kept by id that add a zero-duration line
 * whenever onDrawGameOrSceneLines fires, which happens just before drawing, so they show in every
 * pass until removed.
 */
using UnityEngine;
using System.Collections.Generic;

public class DrawTool : MonoBehaviour {
  private const string LINE_SHADER = "Lines/Colored Blended";
  private const int SEGMENTS_PER_CIRCLE = 32;

  private static DrawTool s_Instance;

  public Camera drawCam;
  public Color defaultColor = Color.white;
  private Material lineMat;

  /// <summary>
  /// Set by RenderLines and reset in Update; with no drawCam it limits drawing to the first camera
  /// that finishes rendering in a frame.
  /// </summary>
  private bool hasDrawn;
  internal List<LineData> registeredLines;
  internal List<LabelData> registeredLabels;
  private Dictionary<ulong, ContinuousLineReference> continuousLines;
  /// <summary>
  /// Continuous line ids come from this counter, which only grows, so each reference gets its own
  /// dictionary key until Start resets it.
  /// </summary>
  private ulong nextContinuousLineId;

  public class ContinuousLineReference {
    public ulong id { get; internal set; }
    public System.Action callback;
  }

  internal class LineData {
    public Vector3 start;
    public Vector3 end;
    public Color color;
    public float time;
  }

  internal class LabelData {
    public Vector3 position;
    public string text;
    public Color color;
    public float time;
  }

  public DrawTool() {
    if (s_Instance == null)
      s_Instance = this;

    registeredLines = new List<LineData>();
    registeredLabels = new List<LabelData>();
    continuousLines = new Dictionary<ulong, ContinuousLineReference>();
    nextContinuousLineId = 0;

    onDrawGameOrSceneLines += OnDrawContinuousLines;
  }

  public static bool hasInstance => s_Instance != null;

  /// <summary>
  /// Takes the DrawTool component from a GameObject named DrawTool; if the object or the component
  /// is missing, it creates the object, adds the component, or both.
  /// </summary>
  public static DrawTool GetInstance() {
    if (s_Instance == null) {
      GameObject drawToolObj = GameObject.Find("DrawTool");
      if (drawToolObj != null)
        s_Instance = drawToolObj.GetComponent<DrawTool>();

      if (s_Instance == null) {
        if (drawToolObj == null)
          drawToolObj = new GameObject("DrawTool");

        s_Instance = drawToolObj.AddComponent<DrawTool>();
      }
    }

    return s_Instance;
  }

  public static void DestroyInstance() {
    if (s_Instance != null)
      Object.DestroyImmediate(s_Instance.gameObject);
  }

  public event System.Action onDrawSceneLines;
  public event System.Action onDrawGameLines;
  public event System.Action onDrawGameOrSceneLines;
  public event System.Action onDrawGameOrSceneLabels;

  ~DrawTool() {
    onDrawGameOrSceneLines -= OnDrawContinuousLines;
    if (s_Instance == this)
      s_Instance = null;
  }

  /// <summary>
  /// An instance started while another is registered wipes its own data first; it still subscribes
  /// to Camera.onPostRender, and the DestroyImmediate below runs OnDestroy, which unsubscribes it
  /// again.
  /// </summary>
  void Start() {
    if (s_Instance != null && s_Instance != this) {
      registeredLines.Clear();
      registeredLabels.Clear();
      continuousLines.Clear();
      nextContinuousLineId = 0;
    }

    Camera.onPostRender += OnShouldDrawLines;

    // Calling OnLevelLoaded here also covers a level that was loaded before this subscription.
    if (s_Instance == null || s_Instance == this) {
      s_Instance = this;
      DontDestroyOnLoad(this);

      Singletons.levelManager.onLevelLoaded += OnLevelLoaded;
      Singletons.levelManager.onLevelEnd_BlackFade += OnLevelUnloaded;

      OnLevelLoaded();
    } else
      Object.DestroyImmediate(this);
  }

  void OnDestroy() {
    if (s_Instance == this)
      s_Instance = null;

    registeredLines.Clear();
    registeredLabels.Clear();
    continuousLines.Clear();
    Camera.onPostRender -= OnShouldDrawLines;

    if (Singletons.levelManager != null) {
      Singletons.levelManager.onLevelLoaded -= OnLevelLoaded;
      Singletons.levelManager.onLevelEnd_BlackFade -= OnLevelUnloaded;
    }
  }

  /// <summary>
  /// Only fills an empty drawCam, so a camera assigned in the Inspector or by code is kept.
  /// </summary>
  void OnLevelLoaded() {
    if (drawCam == null)
      drawCam = Singletons.camera2d.cam;
  }

  /// <summary>
  /// Clears drawCam only when it is the 2D camera of the ending level; until OnLevelLoaded sets the
  /// next one, drawing falls back to the first camera each frame.
  /// </summary>
  void OnLevelUnloaded() {
    if (Singletons.camera2d != null
    && Singletons.camera2d.cam != null
    && drawCam == Singletons.camera2d.cam)
      drawCam = null;
  }

  void Update() {
    hasDrawn = false;
  }

  public Material GetLineMaterial() {
    if (lineMat == null)
      lineMat = new Material(Shader.Find(LINE_SHADER));
    return lineMat;
  }

  internal void OnStartDrawingSceneLines() {
    onDrawSceneLines.SafeInvoke();
    onDrawGameOrSceneLines.SafeInvoke();
  }

  /// <summary>
  /// Each callback calls DrawLine with zero duration, so its line lives for a single render pass;
  /// null entries are skipped.
  /// </summary>
  void OnDrawContinuousLines() {
    foreach (KeyValuePair<ulong, ContinuousLineReference> pair in continuousLines) {
      if (pair.Value != null)
        pair.Value.callback.SafeInvoke();
    }
  }

  /// <summary>
  /// Example: with drawCam null and two cameras, the first post-render draws and sets hasDrawn, and
  /// the second finds it set and skips; with drawCam set, only that camera draws.
  /// </summary>
  void OnShouldDrawLines(Camera cam) {
    // no drawCam means just draw with any camera as soon as possible. Once this occurs, only render one time via that one OnShouldDrawLines
    if (drawCam == null && !hasDrawn)
      RenderLines();
    // Otherwise, check if this is our draw camera
    else if (drawCam == cam)
      RenderLines();
  }

  /// <summary>
  /// Events run before the material pass and GL.Begin, so lines added by handlers, continuous ones
  /// included, are drawn in this same pass.
  /// </summary>
  void RenderLines() {
    hasDrawn = true;

    onDrawGameLines.SafeInvoke();
    onDrawGameOrSceneLines.SafeInvoke();

    // Apply the line material
    GetLineMaterial().SetPass(0);

    GL.PushMatrix();

    // Draw lines
    GL.Begin(GL.LINES);

    float time = Time.time;

    // Walks backwards so RemoveAt does not shift entries not yet visited. Every line is drawn once
    // before its expiry check: DrawLine at Time.time 5 with duration 0 gets end time 5, so it is
    // drawn and removed in the first pass.
    for (int i = registeredLines.Count - 1; i >= 0; --i) {
      RenderSingleLine(registeredLines[i]);

      if (registeredLines[i].time <= time)
        registeredLines.RemoveAt(i);
    }

    GL.End();
    GL.PopMatrix();
  }

  void RenderSingleLine(LineData data) {
    GL.Color(data.color);
    GL.Vertex(data.start);
    GL.Vertex(data.end);
  }

  /// <summary>
  /// Labels draw only in play mode; the x and y of each stored position become the GUI rectangle's
  /// position.
  /// </summary>
  void OnGUI() {
    if (!Application.isPlaying)
      return;

    GUIStyle tagStyle = new GUIStyle();
    tagStyle.font = GUI.skin.font;
    tagStyle.fontSize = 20;

    onDrawGameOrSceneLabels.SafeInvoke();

    float time = Time.time;
    // A label is removed only once its end time is strictly earlier than Time.time, so a
    // zero-duration label stays through every OnGUI call while Time.time is unchanged.
    for (int i = registeredLabels.Count - 1; i >= 0; --i) {
      GUIContent tag = new GUIContent(registeredLabels[i].text);

      Vector2 size = tagStyle.CalcSize(tag);

      tagStyle.normal.textColor = registeredLabels[i].color;

      GUI.Label(new Rect(registeredLabels[i].position, size), tag, tagStyle);

      if (registeredLabels[i].time < time)
        registeredLabels.RemoveAt(i);
    }
  }

  internal void OnStartDrawingSceneLabels() {
    onDrawGameOrSceneLabels.SafeInvoke();
  }

  // Text Labels
  public void DrawLabel(Vector3 position, string text, float duration = 0) {
    DrawLabel(position, text, defaultColor, duration);
  }

  public void DrawLabel(Vector3 position, string text, Color color, float duration = 0) {
    registeredLabels.Add(new LabelData {
      position = position,
      text = text,
      color = color,
      time = Time.time + duration
    });
  }

  public void RemoveAllLabels() {
    if (registeredLabels != null)
      registeredLabels.Clear();
  }

  public bool HasAnyRegisteredData() => registeredLines.Count > 0 || registeredLabels.Count > 0 || continuousLines.Count > 0;

  // Continuous lines
  public ContinuousLineReference DrawContinuousLine(Vector3 start, Vector3 end) {
    return DrawContinuousLine(start, end, defaultColor);
  }

  /// <summary>
  /// The callback captures start, end and color, so the line is fixed once created; keep the
  /// returned reference to remove it later.
  /// </summary>
  public ContinuousLineReference DrawContinuousLine(Vector3 start, Vector3 end, Color color) {
    ContinuousLineReference result = new ContinuousLineReference {
      id = nextContinuousLineId++,
      callback = () => DrawLine(start, end, color)
    };
    continuousLines[result.id] = result;
    return result;
  }

  // Continuous rays
  public ContinuousLineReference DrawContinuousRay(Vector3 from, Vector3 direction) {
    return DrawContinuousRay(from, direction, defaultColor);
  }

  public ContinuousLineReference DrawContinuousRay(Vector3 from, Vector3 direction, Color color) {
    return DrawContinuousLine(from, from + direction, color);
  }

  // Continuous rects
  public void DrawContinuousRect(Rect rect, ref List<ContinuousLineReference> result) {
    DrawContinuousRect(rect, defaultColor, ref result);
  }

  /// <summary>
  /// The caller's list is reused and cleared first, but clearing does not unregister the lines it
  /// held, so pass them to RemoveContinuousLines before reuse or they keep drawing.
  /// </summary>
  public void DrawContinuousRect(Rect rect, Color color, ref List<ContinuousLineReference> result) {
    if (result == null)
      result = new List<ContinuousLineReference>(4);
    else
      result.Clear();

    Vector3 v1 = rect.TopLeft().ToVector3();
    Vector3 v2 = rect.max.ToVector3();
    Vector3 v3 = rect.BottomRight().ToVector3();
    Vector3 v4 = rect.min.ToVector3();

    result.Add(DrawContinuousLine(v1, v2, color));
    result.Add(DrawContinuousLine(v2, v3, color));
    result.Add(DrawContinuousLine(v3, v4, color));
    result.Add(DrawContinuousLine(v4, v1, color));
  }

  // Continuous circles
  public void DrawContinuousCircle(Vector3 position, float radius, ref List<ContinuousLineReference> result) {
    DrawContinuousCircle(position, radius, defaultColor, ref result);
  }

  /// <summary>
  /// The list rule of DrawContinuousRect applies here too. Points lie in the XY plane with z set to
  /// 0, whatever position.z is.
  /// </summary>
  public void DrawContinuousCircle(Vector3 position, float radius, Color color, ref List<ContinuousLineReference> result) {
    if (result == null)
      result = new List<ContinuousLineReference>(SEGMENTS_PER_CIRCLE);
    else
      result.Clear();

    float progress = 0;
    // Each step turns 2π/32, about 0.196 radians. Example: radius 2 at (1,1) starts at (3,1),
    // reaches (1,3) after 8 steps, and the 32nd step lands back near (3,1), closing the ring.
    float segmentProgress = Mathf.PI * 2.0f / SEGMENTS_PER_CIRCLE;

    Vector3 previous = new Vector3(position.x + Mathf.Cos(progress) * radius, position.y + Mathf.Sin(progress) * radius);
    for (int i = 0; i < SEGMENTS_PER_CIRCLE; ++i) {
      progress += segmentProgress;
      Vector3 current = new Vector3(position.x + Mathf.Cos(progress) * radius, position.y + Mathf.Sin(progress) * radius);
      result.Add(DrawContinuousLine(previous, current, color));
      previous = current;
    }
  }

  // Lines
  public void DrawLine(Vector3 start, Vector3 end, float duration = 0) {
    DrawLine(start, end, defaultColor, duration);
  }

  /// <summary>
  /// A duration of 0 or less still draws once, in the next render pass.
  /// </summary>
  public void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0) {
    float endTime = Time.time + duration;

    registeredLines.Add(new LineData {
      start = start,
      end = end,
      color = color,
      time = endTime
    });
  }

  // Rays
  public void DrawRay(Vector3 from, Vector3 direction, float duration = 0) {
    DrawRay(from, direction, defaultColor, duration);
  }

  public void DrawRay(Vector3 from, Vector3 direction, Color color, float duration = 0) {
    DrawLine(from, from + direction, color, duration);
  }

  // Rects
  public void DrawRect(Rect rect, float duration = 0) {
    DrawRect(rect, defaultColor, duration);
  }

  /// <summary>
  /// The four edges run corner to corner, and the last one returns to v1 to close the outline.
  /// </summary>
  public void DrawRect(Rect rect, Color color, float duration = 0) {
    Vector3 v1 = rect.TopLeft().ToVector3();
    Vector3 v2 = rect.max.ToVector3();
    Vector3 v3 = rect.BottomRight().ToVector3();
    Vector3 v4 = rect.min.ToVector3();

    DrawLine(v1, v2, color, duration);
    DrawLine(v2, v3, color, duration);
    DrawLine(v3, v4, color, duration);
    DrawLine(v4, v1, color, duration);
  }

  // Circles
  public void DrawCircle(Vector3 position, float radius, float duration = 0) {
    DrawCircle(position, radius, defaultColor, duration);
  }

  public void DrawCircle(Vector3 position, float radius, Color color, float duration = 0) {
    float progress = 0;
    float segmentProgress = Mathf.PI * 2.0f / SEGMENTS_PER_CIRCLE;

    Vector3 previous = new Vector3(position.x + Mathf.Cos(progress) * radius, position.y + Mathf.Sin(progress) * radius);
    for (int i = 0; i < SEGMENTS_PER_CIRCLE; ++i) {
      progress += segmentProgress;
      Vector3 current = new Vector3(position.x + Mathf.Cos(progress) * radius, position.y + Mathf.Sin(progress) * radius);
      DrawLine(previous, current, color, duration);
      previous = current;
    }
  }

  /// <summary>
  /// Clears both one-shot and continuous lines but not labels; removing a reference held from
  /// before then finds no id and does nothing.
  /// </summary>
  public void RemoveAllLines() {
    if (registeredLines != null)
      registeredLines.Clear();
    if (continuousLines != null)
      continuousLines.Clear();
  }

  public void RemoveContinuousLine(ContinuousLineReference line) {
    if (line != null)
      continuousLines.Remove(line.id);
  }

  public void RemoveContinuousLines(List<ContinuousLineReference> lines) {
    if (lines != null) {
      for (int i = 0; i < lines.Count; ++i) {
        if (lines[i] != null)
          continuousLines.Remove(lines[i].id);
      }
    }
  }
}
