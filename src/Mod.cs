/*
 * Shows a picture-in-picture camera that follows the golf ball the local player owns or is
 * spectating, with an optional diagnostics overlay and benchmark. Each frame, Update calls
 * UpdatePlugin, which picks a ball through DetermineTargetBall. ShowPip then places a lazily
 * created camera behind the ball's travel direction, and ClosePip deactivates it once the ball has
 * been still for the linger time. UpdateBallCameraSettings maps config entries onto that camera,
 * which renders either straight into a screen viewport or into a RenderTexture that OnGUI draws.
 * The benchmark rewrites those config entries step by step and restores the saved values when it
 * stops.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using System.Collections.Generic;
using System;
using System.Diagnostics;

[BepInPlugin("com.quaverix.sbg.pipballcam", "SBG PiP Ball Cam", "1.2.1")]
public class BallCamMod : BaseUnityPlugin
{
    /// <summary>
    /// Candidate member names for FindMember, tried in array order; the first name that exists on
    /// the runtime type wins, so the order sets precedence.
    /// </summary>
    private static readonly string[] PlayerNameMembers = { "Username", "Name", "playerName" };
    private static readonly string[] PlayerIdNameMembers = { "PlayerName", "Username", "_playerName", "networkedPlayerName", "playerName" };
    private static readonly string[] GolferMembers = { "AsGolfer" };
    /// <summary>
    /// GetBallVelocity searches these as public instance properties only, never as fields.
    /// </summary>
    private static readonly string[] BallVelocityMembers = { "linearVelocity", "velocity" };
    /// <summary>
    /// InstanceMembers also matches non-public members, which is what lets private names such as
    /// "_playerName" be found; the golfer and velocity lookups use the public-only flags instead.
    /// </summary>
    private static readonly BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly BindingFlags PublicInstanceMembers = BindingFlags.Public | BindingFlags.Instance;
    /// <summary>
    /// Each cache is keyed by runtime Type, and each name list has its own cache, because one type
    /// can resolve to different members for different lists.
    /// </summary>
    private static readonly Dictionary<Type, MemberInfo> PlayerNameMemberCache = new Dictionary<Type, MemberInfo>();
    private static readonly Dictionary<Type, MemberInfo> PlayerIdNameMemberCache = new Dictionary<Type, MemberInfo>();
    private static readonly Dictionary<Type, MemberInfo> GolferMemberCache = new Dictionary<Type, MemberInfo>();
    private static readonly Dictionary<Type, MemberInfo> BallVelocityMemberCache = new Dictionary<Type, MemberInfo>();

    private bool _isPipEnabled = true;
    /// <summary>
    /// Used as a Lerp factor scaled by Time.deltaTime: at 60 FPS, 10 * 0.0167 ≈ 0.17, so the camera
    /// closes about a sixth of its remaining distance to the follow point each frame.
    /// </summary>
    private float _smoothSpeed = 10f;
    /// <summary>
    /// Speed in units per second above which the ball counts as moving; _lingerTime keeps the PiP
    /// open for that many seconds after the last moving frame.
    /// </summary>
    private float _movementThreshold = 0.02f;
    private float _lingerTime = 1.5f;
    /// <summary>
    /// Text of the label over the PiP; DrawPipOverlay skips the label when it is empty, and
    /// ClosePip clears it.
    /// </summary>
    private string _currentTargetName = "";

    private Camera _ballCam;
    private GameObject _ballCamObj;
    private RenderTexture _ballCamTexture;
    /// <summary>
    /// Size of the current _ballCamTexture, compared against the newly computed size so the texture
    /// is only re-created when that size changes.
    /// </summary>
    private int _renderTextureWidth;
    private int _renderTextureHeight;
    /// <summary>
    /// Smoothed horizontal direction of travel; the camera sits 3 units against it. The starting
    /// value (0,0,-1) puts the camera on the ball's +z side before any movement.
    /// </summary>
    private Vector3 _stableDirection = Vector3.back;
    /// <summary>
    /// Unscaled time from which the throttled camera may render again; 0 makes the next ShowPip
    /// render immediately.
    /// </summary>
    private float _nextPipRenderTime;

    /// <summary>
    /// Cleared by ClosePip so the first frame of a new showing does not derive a direction from a
    /// stale position, which might belong to a different ball.
    /// </summary>
    private bool _hasLastBallPos = false;
    private float _lastMoveTime;
    private Vector3 _lastBallPos;

    private GUIStyle _labelStyle;
    private GUIStyle _outlineStyle;

    // --- CONFIG ---
    private ConfigEntry<KeyboardShortcut> _toggleKey;
    /// <summary>
    /// Position X/Y and Size are percentages; GetPipViewportRect turns them into a normalized
    /// viewport rectangle.
    /// </summary>
    private ConfigEntry<float> _pipPositionX;
    private ConfigEntry<float> _pipPositionY;
    private ConfigEntry<float> _pipSize;
    private ConfigEntry<bool> _performanceDiagnostics;
    private ConfigEntry<float> _renderScale;
    private ConfigEntry<float> _renderDistance;
    private ConfigEntry<bool> _renderShadows;
    private ConfigEntry<bool> _renderDepthOpaqueTextures;
    private ConfigEntry<int> _maxFps;

    // --- DIAGNOSTICS ---
    private const int DiagnosticWindowId = 1346519857;
    /// <summary>
    /// The diagnostics text is re-formatted at most every 0.25 s of unscaled time, four times a
    /// second, instead of every frame.
    /// </summary>
    private const float DiagnosticTextInterval = 0.25f;

    private ConfigEntry<float> _diagnosticWindowX;
    private ConfigEntry<float> _diagnosticWindowY;
    /// <summary>
    /// Detects diagnostics being switched on, so Update can reset the 10-second window and drop the
    /// stale average once.
    /// </summary>
    private bool _wasDiagnosticsEnabled;
    /// <summary>
    /// Accumulators for the current 10-second window; RecordPerformanceSample fills them and
    /// ResetPerformanceWindow clears them.
    /// </summary>
    private float _diagnosticWindowSeconds;
    private float _diagnosticFrameTimeTotal;
    private float _diagnosticFrameTimeMax;
    private float _diagnosticUpdateTimeTotal;
    private float _diagnosticOnGuiTimeTotal;
    private int _diagnosticFrameCount;
    private float _lastFrameTimeMs;
    private float _lastUpdateTimeMs;
    private float _lastOnGuiTimeMs;
    /// <summary>
    /// Stopwatch ticks spent in OnGUI since the last sample. OnGUI can run several times per frame
    /// (layout, input, repaint), so the ticks are summed here and cleared by
    /// RecordPerformanceSample.
    /// </summary>
    private long _onGuiTicks;
    private bool _hasDiagnosticAverage;
    private float _averageFps;
    private float _averageFrameTimeMs;
    private float _averageMaxFrameTimeMs;
    private float _averageUpdateTimeMs;
    private float _averageOnGuiTimeMs;
    private Rect _diagnosticWindowRect;
    private bool _diagnosticWindowPlaced;
    /// <summary>
    /// Cached height for the diagnostics window, recomputed only when _diagnosticTextChanged is
    /// set.
    /// </summary>
    private float _diagnosticWindowHeight;
    private float _nextDiagnosticTextTime;
    private string _diagnosticText = "";
    private bool _diagnosticTextChanged = true;
    /// <summary>
    /// Number of results behind _diagnosticResultsText; starting at -1 forces the first build even
    /// when there are no results.
    /// </summary>
    private int _diagnosticResultsCount = -1;
    private string _diagnosticResultsText = "";

    /// <summary>
    /// Each step runs 2 s of unrecorded warm-up and then 10 s of sampling; 21 steps at 12 s each
    /// take about 252 s.
    /// </summary>
    private const float BenchmarkWarmupSeconds = 2f;
    private const float BenchmarkSampleSeconds = 10f;

    private ConfigEntry<KeyboardShortcut> _benchmarkKey;
    private bool _benchmarkRunning;
    private int _benchmarkStepIndex;
    private float _benchmarkStepElapsed;
    private float _benchmarkSampleTime;
    private int _benchmarkFrames;
    private int _benchmarkPipFrames;
    /// <summary>
    /// Saved values that StopBenchmark writes back; SaveOnConfigSet is saved too because it is
    /// switched off for the run.
    /// </summary>
    private bool _savedSaveOnConfigSet;
    private bool _savedPipEnabled;
    private float _savedRenderScale;
    private float _savedRenderDistance;
    private bool _savedRenderShadows;
    private bool _savedRenderDepthOpaqueTextures;
    private int _savedMaxFps;
    private string _benchmarkStatus = "";
    /// <summary>
    /// Results follow step order, so even indices are "PiP off" baselines and odd indices are
    /// configurations; FormatBenchmarkResults depends on this layout.
    /// </summary>
    private readonly List<BenchmarkResult> _benchmarkResults = new List<BenchmarkResult>();

    // "PiP off" is the baseline step run before and after each configuration it is compared against.
    private static readonly BenchmarkStep BenchmarkBaseline = new BenchmarkStep("PiP off", false);
    /// <summary>
    /// Positional arguments map to the BenchmarkStep constructor as scale, distance, shadows,
    /// textures and maxFps; omitted ones keep full quality and an unlimited frame rate.
    /// </summary>
    private static readonly BenchmarkStep[] BenchmarkConfigs =
    {
        new BenchmarkStep("Full quality", true),
        new BenchmarkStep("Shadows off", true, 1f, 1000f, false),
        new BenchmarkStep("Depth/opaque textures off", true, 1f, 1000f, true, false),
        new BenchmarkStep("Render scale 50%", true, 0.5f, 1000f),
        new BenchmarkStep("Render distance 250", true, 1f, 250f),
        new BenchmarkStep("Max FPS 60", true, 1f, 1000f, true, true, 60),
        new BenchmarkStep("Max FPS 30", true, 1f, 1000f, true, true, 30),
        new BenchmarkStep("Shadows off, Max FPS 60", true, 1f, 1000f, false, true, 60),
        new BenchmarkStep("Shadows off, Max FPS 30", true, 1f, 1000f, false, true, 30),
        new BenchmarkStep("Minimum (no shadows/textures, 25%, 50, 30 FPS)", true, 0.25f, 50f, false, false, 30),
    };

    /// <summary>
    /// 10 configurations give 21 steps: baseline, configuration, baseline, and so on, ending on a
    /// baseline, so every configuration has a baseline on both sides.
    /// </summary>
    private static int BenchmarkStepCount => BenchmarkConfigs.Length * 2 + 1;

    /// <summary>
    /// Example: index 5 is odd and gives BenchmarkConfigs[2], "Depth/opaque textures off"; index
    /// 20, the last, gives the baseline.
    /// </summary>
    private static BenchmarkStep GetBenchmarkStep(int index)
    {
        // Steps alternate between "PiP off" (even index) and a tested configuration (odd index).
        return index % 2 == 0 ? BenchmarkBaseline : BenchmarkConfigs[index / 2];
    }

    /// <summary>
    /// A benchmark preset. ApplyBenchmarkStep writes every field to config even when PipOn is
    /// false.
    /// </summary>
    private struct BenchmarkStep
    {
        public string Name;
        public bool PipOn;
        public float Scale;
        public float Distance;
        public bool Shadows;
        public bool Textures;
        public int MaxFps;

        /// <summary>
        /// Default values mean full quality: scale 1, distance 1000, shadows and textures on, and
        /// maxFps 0, which renders the PiP every frame.
        /// </summary>
        public BenchmarkStep(
            string name,
            bool pipOn,
            float scale = 1f,
            float distance = 1000f,
            bool shadows = true,
            bool textures = true,
            int maxFps = 0)
        {
            Name = name;
            PipOn = pipOn;
            Scale = scale;
            Distance = distance;
            Shadows = shadows;
            Textures = textures;
            MaxFps = maxFps;
        }
    }

    private struct BenchmarkResult
    {
        public string Name;
        public bool PipOn;
        public float Fps;
        public float FrameTimeMs;
        /// <summary>
        /// Share of sampled frames in which IsPipShowing was true, from 0 to 1.
        /// </summary>
        public float PipVisibleFraction;
    }

    /// <summary>
    /// Binds every config entry, which creates it in the config file with its default when absent;
    /// AcceptableValueRange makes the configuration system clamp values to the given range.
    /// </summary>
    private void Awake()
    {
        _toggleKey = Config.Bind("General", "ToggleKey",
            new KeyboardShortcut(KeyCode.F8),
            "Keyboard shortcut for enabling or disabling the PiP ball camera.");

        // The default of 98.75 puts the PiP almost against the right edge, because
        // GetPipViewportRect scales position by the space the PiP leaves free.
        _pipPositionX = Config.Bind("PiP", "Position X", 98.75f, new ConfigDescription(
            "Horizontal position of the PiP. 0 = touching the left edge of the screen, 100 = touching the right edge.",
            new AcceptableValueRange<float>(0f, 100f)));
        _pipPositionY = Config.Bind("PiP", "Position Y", 31.25f, new ConfigDescription(
            "Vertical position of the PiP. 0 = touching the bottom edge of the screen, 100 = touching the top edge.",
            new AcceptableValueRange<float>(0f, 100f)));
        _pipSize = Config.Bind("PiP", "Size", 20f, new ConfigDescription(
            "Width and height of the PiP, as a percentage of the screen's width and height.",
            new AcceptableValueRange<float>(5f, 50f)));
        _performanceDiagnostics = Config.Bind("Personal Diagnostics", "Enabled", false,
            "Show a performance overlay and periodically log frame and mod update timings. While enabled, the PiP camera stays open " +
            "even when the ball is not moving so its cost can be measured.");
        _benchmarkKey = Config.Bind("Personal Diagnostics", "Benchmark Key",
            new KeyboardShortcut(KeyCode.F9),
            "Runs through a set of PiP settings (including PiP off) for ~12 seconds each and reports the average FPS of each. " +
            "Requires diagnostics to be enabled. Press again to cancel. Your saved settings are restored afterwards.");
        _diagnosticWindowX = Config.Bind("Personal Diagnostics", "Window X", 10f,
            "Horizontal position of the diagnostics window, in pixels from the left edge. Drag the window to change it.");
        // -1 is a sentinel resolved in DrawDiagnosticsWindow to "bottom of the screen", since
        // Screen.height is needed for it.
        _diagnosticWindowY = Config.Bind("Personal Diagnostics", "Window Y", -1f,
            "Vertical position of the diagnostics window, in pixels from the top edge. -1 places it at the bottom of the screen.");
        _renderScale = Config.Bind("Performance", "Render Scale", 1f, new ConfigDescription(
            "Resolution scale for the PiP camera. Lower values reduce the number of rendered pixels. Below 1, the PiP is drawn as an overlay on top of the game's HUD.",
            new AcceptableValueRange<float>(0.25f, 1f)));
        _renderDistance = Config.Bind("Performance", "Render Distance", 1000f, new ConfigDescription(
            "Maximum distance rendered by the PiP camera, in Unity units. Lower values skip distant objects.",
            new AcceptableValueRange<float>(50f, 1000f)));
        _renderShadows = Config.Bind("Performance", "Shadows", false,
            "Render shadows in the PiP. Turning this on adds a second shadow map pass, which is a noticeable part of the PiP's cost.");
        _renderDepthOpaqueTextures = Config.Bind("Performance", "Depth And Opaque Textures", true,
            "Let the PiP camera generate the depth and opaque textures some effects (water, transparency) rely on. Turning this off saves GPU time, but those effects may look different in the PiP.");
        // 0 disables throttling; any positive value makes UpdateBallCameraSettings switch to the
        // texture path.
        _maxFps = Config.Bind("Performance", "Max FPS", 60, new ConfigDescription(
            "Maximum frame rate for the PiP camera. 0 renders it every frame. Any limit makes the PiP draw as an overlay on top of the game's HUD.",
            new AcceptableValueRange<int>(0, 240)));

        // Rich text is on so the <b> tags added in DrawPipOverlay render as bold.
        _labelStyle = new GUIStyle();
        _labelStyle.alignment = TextAnchor.UpperCenter;
        _labelStyle.normal.textColor = Color.white;
        _labelStyle.fontStyle = FontStyle.Bold;
        _labelStyle.fontSize = 16;
        _labelStyle.richText = true;

        // A copy of the label style with black text; DrawPipOverlay draws it four times at offsets
        // behind the white label to form an outline.
        _outlineStyle = new GUIStyle(_labelStyle);
        _outlineStyle.normal.textColor = Color.black;
    }

    /// <summary>
    /// Resolves a display name in three tiers: a name member on the PlayerInfo's own type, then one
    /// on its "PlayerId" component, then the fixed "Golfer". If a member is found but its value is
    /// null, the result is "Unknown" and later tiers are not tried.
    /// </summary>
    private string GetSafeName(PlayerInfo info)
    {
        if (info == null) return "Unknown";

        MemberInfo playerNameMember = GetCachedMember(
            PlayerNameMemberCache,
            info.GetType(),
            PlayerNameMembers,
            InstanceMembers);
        if (playerNameMember != null)
            return GetMemberValue(playerNameMember, info)?.ToString() ?? "Unknown";

        // The string overload of GetComponent finds the component by its type name.
        Component id = info.GetComponent("PlayerId");
        if (id != null)
        {
            MemberInfo playerIdNameMember = GetCachedMember(
                PlayerIdNameMemberCache,
                id.GetType(),
                PlayerIdNameMembers,
                InstanceMembers);
            if (playerIdNameMember != null)
                return GetMemberValue(playerIdNameMember, id)?.ToString() ?? "Unknown";
        }

        return "Golfer";
    }

    /// <summary>
    /// Runs FindMember only on the first request for a type; later calls for that type are a
    /// dictionary lookup.
    /// </summary>
    private static MemberInfo GetCachedMember(
        Dictionary<Type, MemberInfo> cache,
        Type type,
        string[] memberNames,
        BindingFlags bindingFlags,
        bool includeFields = true)
    {
        if (!cache.TryGetValue(type, out MemberInfo member))
        {
            // Null results are cached too, so unsupported versions only pay the reflection cost once.
            member = FindMember(type, memberNames, bindingFlags, includeFields);
            cache.Add(type, member);
        }

        return member;
    }

    /// <summary>
    /// Checks each name as a property first, then as a field when includeFields is set. Example: a
    /// type with a field "_playerName" and a property "Username" resolves PlayerIdNameMembers to
    /// "Username", because that name comes earlier in the list.
    /// </summary>
    private static MemberInfo FindMember(
        Type type,
        string[] memberNames,
        BindingFlags bindingFlags,
        bool includeFields)
    {
        foreach (string memberName in memberNames)
        {
            PropertyInfo property = type.GetProperty(memberName, bindingFlags);
            if (property != null)
                return property;

            if (includeFields)
            {
                FieldInfo field = type.GetField(memberName, bindingFlags);
                if (field != null)
                    return field;
            }
        }

        return null;
    }

    /// <summary>
    /// A null member matches neither pattern, so callers whose lookup failed get null instead of an
    /// exception.
    /// </summary>
    private static object GetMemberValue(MemberInfo member, object target)
    {
        if (member is PropertyInfo property)
            return property.GetValue(target);
        if (member is FieldInfo field)
            return field.GetValue(target);

        return null;
    }

    /// <summary>
    /// The "AsGolfer" lookup is public and property-only; "as" yields null when the value is
    /// missing or not a PlayerGolfer, which DetermineTargetBall passes on with ?.
    /// </summary>
    private PlayerGolfer GetAsGolfer(PlayerInfo info)
    {
        if (info == null) return null;
        MemberInfo member = GetCachedMember(
            GolferMemberCache,
            info.GetType(),
            GolferMembers,
            PublicInstanceMembers,
            false);
        return GetMemberValue(member, info) as PlayerGolfer;
    }

    /// <summary>
    /// The Rigidbody's runtime type is the cache key, so the reflection lookup runs once per type.
    /// </summary>
    private Vector3 GetBallVelocity(Rigidbody rb)
    {
        if (rb == null) return Vector3.zero;

        // "linearVelocity" first, falling back to "velocity".
        MemberInfo member = GetCachedMember(
            BallVelocityMemberCache,
            rb.GetType(),
            BallVelocityMembers,
            PublicInstanceMembers,
            false);
        if (member != null)
            return (Vector3)GetMemberValue(member, rb);
        return Vector3.zero;
    }

    /// <summary>
    /// useGUILayout follows the diagnostics setting, so OnGUI's layout pass only runs while the
    /// diagnostics window is drawn. With diagnostics off, UpdatePlugin runs untimed.
    /// </summary>
    private void Update() {
        useGUILayout = _performanceDiagnostics.Value;

        if (!_performanceDiagnostics.Value) {
            _wasDiagnosticsEnabled = false;
            UpdatePlugin();
            return;
        }

        if (!_wasDiagnosticsEnabled) {
            ResetPerformanceWindow();
            _hasDiagnosticAverage = false;
            _wasDiagnosticsEnabled = true;
        }

        // try/finally makes sure the sample is recorded and the OnGUI ticks are cleared even if
        // UpdatePlugin throws.
        long updateStart = Stopwatch.GetTimestamp();
        try {
            UpdatePlugin();
        }
        finally {
            RecordPerformanceSample(updateStart);
        }

        if (Time.unscaledTime >= _nextDiagnosticTextTime) {
            _nextDiagnosticTextTime = Time.unscaledTime + DiagnosticTextInterval;
            _diagnosticText = BuildDiagnosticsText();
            _diagnosticTextChanged = true;
        }
    }

    /// <summary>
    /// Order matters: the benchmark key is handled first, the toggle key is ignored while a
    /// benchmark runs, and camera settings are refreshed before a target is chosen.
    /// </summary>
    private void UpdatePlugin() {
        if (_benchmarkKey.Value.IsDown()) {
            if (_benchmarkRunning) {
                StopBenchmark("cancelled");
            } else if (_performanceDiagnostics.Value) {
                StartBenchmark();
            } else {
                Logger.LogWarning("Enable [Personal Diagnostics] in the config to run the PiP benchmark.");
            }
        }

        if (_benchmarkRunning) {
            UpdateBenchmark();
        } else if (_toggleKey.Value.IsDown()) {
            _isPipEnabled = !_isPipEnabled;
            if (!_isPipEnabled) ClosePip();
            if (_performanceDiagnostics.Value) ResetPerformanceWindow();
        }

        if (!_isPipEnabled) return;

        // UpdateBallCameraSettings reads _ballCam directly, so it only runs here once
        // CreateBallCamera has made the camera.
        if (_ballCam != null) {
            UpdateBallCameraSettings();
        }

        // With no main camera or no local player there is nothing to follow.
        if (Camera.main == null || GameManager.LocalPlayerInfo == null) {
            ClosePip();
            return;
        }

        GolfBall currentTarget = DetermineTargetBall();

        // Linger example: with threshold 0.02 and a ball stopping at t = 10, frames up to t = 11.5
        // keep showing and later frames close the PiP, unless diagnostics keep it open.
        if (currentTarget != null) {
            Vector3 vel = GetBallVelocity(currentTarget.Rigidbody);
            float speed = vel.magnitude;

            // Diagnostics keep the camera rendering while the ball is idle, so a constant
            // background cost and a moving cost can be measured separately.
            if (_performanceDiagnostics.Value
                || speed > _movementThreshold
                || Time.time - _lastMoveTime < _lingerTime) {
                // Only real movement refreshes _lastMoveTime, so the linger time counts from the
                // last moving frame and not from the last frame shown.
                if (speed > _movementThreshold) _lastMoveTime = Time.time;
                ShowPip(currentTarget);
            } else {
                ClosePip();
            }
        } else {
            ClosePip();
        }
    }

    /// <summary>
    /// Clears only the current window and the latest per-frame values; the last 10-second averages
    /// stay on screen until the next window completes.
    /// </summary>
    private void ResetPerformanceWindow() {
        _diagnosticWindowSeconds = 0f;
        _diagnosticFrameTimeTotal = 0f;
        _diagnosticFrameTimeMax = 0f;
        _diagnosticUpdateTimeTotal = 0f;
        _diagnosticOnGuiTimeTotal = 0f;
        _diagnosticFrameCount = 0;
        _lastFrameTimeMs = 0f;
        _lastUpdateTimeMs = 0f;
        _lastOnGuiTimeMs = 0f;
    }

    /// <summary>
    /// Converts Stopwatch ticks to ms: at a Frequency of 10,000,000, 25,000 ticks give 2.5 ms.
    /// Because OnGUI runs after Update, _onGuiTicks holds the previous frame's GUI time. Once the
    /// window spans 10 s, it averages; for example, 600 frames in 10.01 s give 59.9 FPS.
    /// </summary>
    private void RecordPerformanceSample(long updateStart) {
        float frameTime = Time.unscaledDeltaTime;
        _lastFrameTimeMs = frameTime * 1000f;
        _lastUpdateTimeMs = (float)((Stopwatch.GetTimestamp() - updateStart) * 1000.0 / Stopwatch.Frequency);
        _lastOnGuiTimeMs = (float)(_onGuiTicks * 1000.0 / Stopwatch.Frequency);
        _onGuiTicks = 0;
        _diagnosticWindowSeconds += frameTime;
        _diagnosticFrameTimeTotal += _lastFrameTimeMs;
        _diagnosticFrameTimeMax = Mathf.Max(_diagnosticFrameTimeMax, _lastFrameTimeMs);
        _diagnosticUpdateTimeTotal += _lastUpdateTimeMs;
        _diagnosticOnGuiTimeTotal += _lastOnGuiTimeMs;
        _diagnosticFrameCount++;

        // The diagnostics window reuses the benchmark's 10-second sample length.
        if (_diagnosticWindowSeconds < BenchmarkSampleSeconds) return;

        _averageFrameTimeMs = _diagnosticFrameTimeTotal / _diagnosticFrameCount;
        _averageFps = _diagnosticFrameCount / _diagnosticWindowSeconds;
        _averageMaxFrameTimeMs = _diagnosticFrameTimeMax;
        _averageUpdateTimeMs = _diagnosticUpdateTimeTotal / _diagnosticFrameCount;
        _averageOnGuiTimeMs = _diagnosticOnGuiTimeTotal / _diagnosticFrameCount;
        _hasDiagnosticAverage = true;
        bool pipShowing = IsPipShowing();

        Logger.LogInfo(
            $"Performance diagnostics (10s): avg FPS={_averageFps:F1}, " +
            $"avg frame={_averageFrameTimeMs:F2} ms, max frame={_averageMaxFrameTimeMs:F2} ms, " +
            $"avg mod Update={_averageUpdateTimeMs:F3} ms, avg mod GUI={_averageOnGuiTimeMs:F3} ms, " +
            $"PiP enabled={_isPipEnabled}, active={pipShowing}, " +
            $"render scale={_renderScale.Value:P0}, distance={_renderDistance.Value:F0}.");

        ResetPerformanceWindow();
    }

    /// <summary>
    /// Snapshots the settings before any step changes them. Turning SaveOnConfigSet off keeps the
    /// preset values out of the config file while the run is in progress.
    /// </summary>
    private void StartBenchmark() {
        _savedPipEnabled = _isPipEnabled;
        _savedRenderScale = _renderScale.Value;
        _savedRenderDistance = _renderDistance.Value;
        _savedRenderShadows = _renderShadows.Value;
        _savedRenderDepthOpaqueTextures = _renderDepthOpaqueTextures.Value;
        _savedMaxFps = _maxFps.Value;
        _savedSaveOnConfigSet = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;

        _benchmarkResults.Clear();
        _benchmarkRunning = true;
        Logger.LogInfo(
            $"PiP benchmark started: {BenchmarkStepCount} steps, " +
            $"{BenchmarkWarmupSeconds + BenchmarkSampleSeconds:F0}s each.");
        ApplyBenchmarkStep(0);
    }

    /// <summary>
    /// Resets the per-step counters and writes the preset into the config entries, which
    /// UpdateBallCameraSettings applies on its next call. A "PiP off" step closes the camera at
    /// once.
    /// </summary>
    private void ApplyBenchmarkStep(int index) {
        var step = GetBenchmarkStep(index);
        _benchmarkStepIndex = index;
        _benchmarkStepElapsed = 0f;
        _benchmarkSampleTime = 0f;
        _benchmarkFrames = 0;
        _benchmarkPipFrames = 0;
        _renderScale.Value = step.Scale;
        _renderDistance.Value = step.Distance;
        _renderShadows.Value = step.Shadows;
        _renderDepthOpaqueTextures.Value = step.Textures;
        _maxFps.Value = step.MaxFps;
        _isPipEnabled = step.PipOn;
        if (!_isPipEnabled) ClosePip();
    }

    /// <summary>
    /// Called once per frame from UpdatePlugin. Frames up to and including the 2 s warm-up mark are
    /// discarded so setting changes can settle before sampling.
    /// </summary>
    private void UpdateBenchmark() {
        var step = GetBenchmarkStep(_benchmarkStepIndex);
        float frameTime = Time.unscaledDeltaTime;
        _benchmarkStepElapsed += frameTime;

        string prefix = $"Benchmark {_benchmarkStepIndex + 1}/{BenchmarkStepCount}: {step.Name}";
        if (_benchmarkStepElapsed <= BenchmarkWarmupSeconds) {
            _benchmarkStatus = $"{prefix} (settling...)";
            return;
        }

        _benchmarkSampleTime += frameTime;
        _benchmarkFrames++;
        if (IsPipShowing()) _benchmarkPipFrames++;

        // Example: after 3.4 s of sampling, 6.6 s remain, which the F0 format shows as "7s left".
        _benchmarkStatus = $"{prefix} ({BenchmarkSampleSeconds - _benchmarkSampleTime:F0}s left)";
        if (_benchmarkSampleTime < BenchmarkSampleSeconds) return;

        // At least one frame has been counted here, so the divisions are defined. Example: 600
        // frames in 10 s give 60 FPS and 16.67 ms.
        var result = new BenchmarkResult {
            Name = step.Name,
            PipOn = step.PipOn,
            Fps = _benchmarkFrames / _benchmarkSampleTime,
            FrameTimeMs = _benchmarkSampleTime * 1000f / _benchmarkFrames,
            PipVisibleFraction = (float)_benchmarkPipFrames / _benchmarkFrames,
        };
        _benchmarkResults.Add(result);
        Logger.LogInfo(
            $"PiP benchmark step {_benchmarkStepIndex + 1}/{BenchmarkStepCount}: " +
            $"{result.Name}: {result.Fps:F1} FPS ({result.FrameTimeMs:F2} ms)");

        // Moves to the next step until the final baseline (index 20) has been recorded.
        if (_benchmarkStepIndex + 1 < BenchmarkStepCount) {
            ApplyBenchmarkStep(_benchmarkStepIndex + 1);
            return;
        }

        StopBenchmark("complete");
    }

    /// <summary>
    /// Runs on completion and on cancel. It writes the saved values back before restoring
    /// SaveOnConfigSet, and a cancelled run still logs the partial results.
    /// </summary>
    private void StopBenchmark(string reason) {
        _benchmarkRunning = false;
        _renderScale.Value = _savedRenderScale;
        _renderDistance.Value = _savedRenderDistance;
        _renderShadows.Value = _savedRenderShadows;
        _renderDepthOpaqueTextures.Value = _savedRenderDepthOpaqueTextures;
        _maxFps.Value = _savedMaxFps;
        Config.SaveOnConfigSet = _savedSaveOnConfigSet;
        _isPipEnabled = _savedPipEnabled;
        if (!_isPipEnabled) ClosePip();
        _benchmarkStatus = $"Benchmark {reason}. Press {_benchmarkKey.Value} to run again.";
        Logger.LogInfo($"PiP benchmark {reason}. Settings restored.");
        if (_benchmarkResults.Count > 0) {
            Logger.LogInfo("PiP benchmark summary:\n" + string.Join("\n", FormatBenchmarkResults()));
        }

        ResetPerformanceWindow();
    }

    /// <summary>
    /// Even-index results are baselines and supply the min–max range. Each configuration at odd
    /// index i is compared with the mean frame time of its neighbouring baselines i-1 and i+1.
    /// Example: baselines of 16.0 and 17.0 ms average 16.5 ms (60.6 FPS); a configuration at 18.5
    /// ms and 54.1 FPS prints "+2.00 ms (-6.5 FPS)".
    /// </summary>
    private List<string> FormatBenchmarkResults() {
        var lines = new List<string>();
        float baselineMinFps = float.MaxValue;
        float baselineMaxFps = 0f;
        int baselineRuns = 0;
        for (int i = 0; i < _benchmarkResults.Count; i += 2) {
            baselineMinFps = Mathf.Min(baselineMinFps, _benchmarkResults[i].Fps);
            baselineMaxFps = Mathf.Max(baselineMaxFps, _benchmarkResults[i].Fps);
            baselineRuns++;
        }
        if (baselineRuns > 0) {
            lines.Add($"PiP off baseline: {baselineMinFps:F1}-{baselineMaxFps:F1} FPS across {baselineRuns} runs");
        }

        for (int i = 1; i < _benchmarkResults.Count; i += 2) {
            var result = _benchmarkResults[i];
            string line = $"{result.Name}: {result.Fps:F1} FPS";
            if (i + 1 < _benchmarkResults.Count) {
                float baselineFrameTimeMs =
                    (_benchmarkResults[i - 1].FrameTimeMs + _benchmarkResults[i + 1].FrameTimeMs) / 2f;
                float added = result.FrameTimeMs - baselineFrameTimeMs;
                float fpsChange = result.Fps - 1000f / baselineFrameTimeMs;
                line += $" | PiP cost {added:+0.00;-0.00} ms ({fpsChange:+0.0;-0.0} FPS)";
            } else {
                line += " | cost pending next baseline";
            }
            // Flags steps where the camera was often absent, for example when no target ball was
            // found.
            if (result.PipVisibleFraction < 0.9f) {
                line += $" | PiP only visible {result.PipVisibleFraction:P0} of the time";
            }
            lines.Add(line);
        }

        return lines;
    }

    /// <summary>
    /// Priority: the spectated ball, then the spectated player's own ball, then the local player's
    /// own ball. Sets _currentTargetName as a side effect. Spectating a player without a golfer
    /// returns null instead of falling back to the local player.
    /// </summary>
    private GolfBall DetermineTargetBall()
    {
        PlayerInfo localPlayer = GameManager.LocalPlayerInfo;
        if (localPlayer == null) return null;

        PlayerSpectator spectator = localPlayer.GetComponent<PlayerSpectator>();

        if (spectator != null && spectator.IsSpectating) {
            if (spectator.TargetBall != null) {
                _currentTargetName = "Spectated Ball";
                return spectator.TargetBall;
            }

            if (spectator.TargetPlayer != null) {
                _currentTargetName = GetSafeName(spectator.TargetPlayer);
                return GetAsGolfer(spectator.TargetPlayer)?.OwnBall;
            }
        }

        _currentTargetName = GetSafeName(localPlayer);
        return GetAsGolfer(localPlayer)?.OwnBall;
    }

    /// <summary>
    /// Makes sure the camera exists, has current settings, is active and is throttled, then moves
    /// it. The camera's position keeps easing even on frames where throttling leaves it disabled.
    /// </summary>
    private void ShowPip(GolfBall ball) {
        if (_ballCamObj == null) CreateBallCamera();

        UpdateBallCameraSettings();

        if (!_ballCamObj.activeSelf) _ballCamObj.SetActive(true);
        UpdatePipFrameLimit();

        Vector3 ballPos = ball.transform.position;

        if (_hasLastBallPos) {
            // The direction only turns by Time.deltaTime * 5 per frame (about 0.083 at 60 FPS),
            // and steps under 0.01 units are ignored so tiny jitter at rest does not swing the
            // camera around.
            Vector3 rawMoveDir = ballPos - _lastBallPos;
            Vector3 flatMoveDir = new Vector3(rawMoveDir.x, 0, rawMoveDir.z);
            if (flatMoveDir.magnitude > 0.01f) {
                _stableDirection = Vector3.Slerp(_stableDirection, flatMoveDir.normalized, Time.deltaTime * 5f);
            }
        }

        _lastBallPos = ballPos;
        _hasLastBallPos = true;

        // Example: ball at (0,0,0) with _stableDirection (1,0,0) gives a follow point of (-3, 1.2,
        // 0), behind and above the ball.
        Vector3 followPosition = ballPos - (_stableDirection * 3.0f) + (Vector3.up * 1.2f);
        _ballCam.transform.position = Vector3.Lerp(_ballCam.transform.position, followPosition, Time.deltaTime * _smoothSpeed);
        _ballCam.transform.LookAt(ballPos + (Vector3.up * 0.15f));
    }

    /// <summary>
    /// Deactivates the object and also disables the Camera so it stops rendering. The render
    /// texture is kept for reuse, and resetting _nextPipRenderTime makes the next showing render at
    /// once.
    /// </summary>
    private void ClosePip() {
        if (_ballCamObj != null) {
            _ballCamObj.SetActive(false);
            if (_ballCam != null) _ballCam.enabled = false;
        }
        _currentTargetName = "";
        _hasLastBallPos = false;
        _nextPipRenderTime = 0f;
    }

    /// <summary>
    /// Renders only on frames at or after _nextPipRenderTime; the texture keeps its last image on
    /// skipped frames. Example: at 30 FPS the period is 0.033 s, so a 60 FPS game renders the PiP
    /// about every other frame. Max(next + period, now) stops the schedule from falling behind:
    /// after a stall from 1.0 to 2.0 s, next becomes 2.0, so the catch-up is one extra render, not
    /// a burst.
    /// </summary>
    private void UpdatePipFrameLimit() {
        if (_maxFps.Value <= 0) {
            _ballCam.enabled = true;
            return;
        }

        float now = Time.unscaledTime;
        if (now < _nextPipRenderTime) {
            _ballCam.enabled = false;
            return;
        }

        float pipFrameTime = 1f / _maxFps.Value;
        _nextPipRenderTime = Mathf.Max(_nextPipRenderTime + pipFrameTime, now);
        _ballCam.enabled = true;
    }

    /// <summary>
    /// Checks activeInHierarchy, not Camera.enabled, so frames skipped by throttling still count as
    /// showing.
    /// </summary>
    private bool IsPipShowing() {
        return _ballCamObj != null && _ballCamObj.activeInHierarchy && _ballCam != null;
    }

    /// <summary>
    /// Only the diagnostics path is timed; the !useGUILayout check holds the window back until
    /// Update has turned layout on.
    /// </summary>
    private void OnGUI() {
        if (!_performanceDiagnostics.Value || !useGUILayout) {
            DrawPipOverlay();
            return;
        }

        long guiStart = Stopwatch.GetTimestamp();
        DrawDiagnosticsWindow();
        DrawPipOverlay();
        _onGuiTicks += Stopwatch.GetTimestamp() - guiStart;
    }

    /// <summary>
    /// In viewport mode _ballCamTexture is null and the camera draws itself, so only the label is
    /// added here. The texture is drawn only during Repaint events.
    /// </summary>
    private void DrawPipOverlay() {
        if (!IsPipShowing()) {
            return;
        }

        Rect pipScreenRect = GetPipScreenRect();

        if (_ballCamTexture != null && Event.current.type == EventType.Repaint) {
            GUI.DrawTexture(pipScreenRect, _ballCamTexture, ScaleMode.StretchToFill, false);
        }

        if (string.IsNullOrEmpty(_currentTargetName) || _labelStyle == null) {
            return;
        }

        Rect labelRect = new Rect(pipScreenRect.x, pipScreenRect.y + 5f, pipScreenRect.width, 5f);

        string title = "<b>" + _currentTargetName + "</b>";
        float shadowOffset = 2f;

        // Four black copies offset 2 px diagonally, with the white label drawn last on top, give
        // the text an outline.
        GUI.Label(new Rect(labelRect.x - shadowOffset, labelRect.y - shadowOffset, labelRect.width, labelRect.height), title, _outlineStyle);
        GUI.Label(new Rect(labelRect.x + shadowOffset, labelRect.y - shadowOffset, labelRect.width, labelRect.height), title, _outlineStyle);
        GUI.Label(new Rect(labelRect.x - shadowOffset, labelRect.y + shadowOffset, labelRect.width, labelRect.height), title, _outlineStyle);
        GUI.Label(new Rect(labelRect.x + shadowOffset, labelRect.y + shadowOffset, labelRect.width, labelRect.height), title, _outlineStyle);

        GUI.Label(labelRect, title, _labelStyle);
    }

    /// <summary>
    /// The window widens to 560 px once benchmark content exists. Its height is the measured label
    /// height plus 30 px for the title bar and padding, and it is clamped after GUI.Window so
    /// dragging cannot push it off-screen.
    /// </summary>
    private void DrawDiagnosticsWindow() {
        float width = _benchmarkResults.Count > 0 || _benchmarkRunning ? 560f : 360f;
        if (_diagnosticTextChanged) {
            _diagnosticWindowHeight = 30f + GUI.skin.label.CalcHeight(new GUIContent(_diagnosticText), width - 16f);
            _diagnosticTextChanged = false;
        }
        float height = _diagnosticWindowHeight;

        _diagnosticWindowRect.width = width;
        _diagnosticWindowRect.height = height;
        if (!_diagnosticWindowPlaced) {
            // Positioned lazily: Screen.height is not valid during OnEnable/Awake.
            float y = _diagnosticWindowY.Value < 0f
                ? Screen.height - height - 10f
                : _diagnosticWindowY.Value;
            _diagnosticWindowRect = new Rect(_diagnosticWindowX.Value, y, width, height);
            _diagnosticWindowPlaced = true;
        }

        _diagnosticWindowRect = GUI.Window(
            DiagnosticWindowId,
            _diagnosticWindowRect,
            DrawDiagnosticsWindowContents,
            "PiP performance diagnostics");
        _diagnosticWindowRect.x = Mathf.Clamp(_diagnosticWindowRect.x, 0f, Mathf.Max(0f, Screen.width - width));
        _diagnosticWindowRect.y = Mathf.Clamp(_diagnosticWindowRect.y, 0f, Mathf.Max(0f, Screen.height - height));

        // Persist the position once the user finishes dragging.
        if (Event.current.rawType == EventType.MouseUp
            && (!Mathf.Approximately(_diagnosticWindowX.Value, _diagnosticWindowRect.x)
                || !Mathf.Approximately(_diagnosticWindowY.Value, _diagnosticWindowRect.y))) {
            // rawType still reports MouseUp after the window has used the event, so the drag's end
            // position is saved to config.
            _diagnosticWindowX.Value = _diagnosticWindowRect.x;
            _diagnosticWindowY.Value = _diagnosticWindowRect.y;
        }
    }

    /// <summary>
    /// Runs every 0.25 s from Update. The results block is cached by result count, so
    /// FormatBenchmarkResults only runs again after a new result arrives.
    /// </summary>
    private string BuildDiagnosticsText() {
        bool pipShowing = IsPipShowing();
        string pipState = _isPipEnabled ? "enabled" : "disabled";
        string cameraState = pipShowing ? "active" : "inactive";
        string averageText = _hasDiagnosticAverage
            ? $"10s avg: {_averageFps:F1} FPS | {_averageFrameTimeMs:F2} ms (max {_averageMaxFrameTimeMs:F2} ms)\n" +
              $"10s avg Mod Update: {_averageUpdateTimeMs:F3} ms | Mod GUI: {_averageOnGuiTimeMs:F3} ms"
            : $"10s avg: collecting... ({_diagnosticWindowSeconds:F0}/10s)\n";
        string maxFpsText = _maxFps.Value > 0 ? _maxFps.Value.ToString() : "unlimited";
        string diagnosticsText =
            $"Frame: {_lastFrameTimeMs:F2} ms | Mod Update: {_lastUpdateTimeMs:F3} ms | Mod GUI: {_lastOnGuiTimeMs:F3} ms\n" +
            averageText + "\n" +
            $"PiP: {pipState} | Camera: {cameraState}\n" +
            $"Render: {_renderScale.Value:P0} | Distance: {_renderDistance.Value:F0} | Max FPS: {maxFpsText}\n" +
            $"Shadows: {OnOff(_renderShadows.Value)} | Depth/opaque textures: {OnOff(_renderDepthOpaqueTextures.Value)}";

        if (!string.IsNullOrEmpty(_benchmarkStatus)) {
            diagnosticsText += "\n\n" + _benchmarkStatus;
        } else {
            diagnosticsText += $"\n\nPress {_benchmarkKey.Value} to benchmark PiP settings.";
        }

        // Also rebuilds when StartBenchmark clears the results, which empties the block.
        if (_benchmarkResults.Count != _diagnosticResultsCount) {
            _diagnosticResultsCount = _benchmarkResults.Count;
            _diagnosticResultsText = _benchmarkResults.Count > 0
                ? "\n" + string.Join("\n", FormatBenchmarkResults())
                : "";
        }

        return diagnosticsText + _diagnosticResultsText;
    }

    private static string OnOff(bool value) {
        return value ? "on" : "off";
    }

    /// <summary>
    /// Label inset 8 px at the sides and 20 px from the top to clear the title bar; DragWindow
    /// without a rectangle makes the whole window draggable. Its own time is added to _onGuiTicks.
    /// </summary>
    private void DrawDiagnosticsWindowContents(int windowId) {
        long guiStart = Stopwatch.GetTimestamp();

        GUI.Label(
            new Rect(8f, 20f, _diagnosticWindowRect.width - 16f, _diagnosticWindowRect.height - 24f),
            _diagnosticText);
        GUI.DragWindow();

        _onGuiTicks += Stopwatch.GetTimestamp() - guiStart;
    }

    /// <summary>
    /// Depth 999 makes this camera render after cameras with lower depth, so in viewport mode it
    /// lands on top. DontDestroyOnLoad keeps it across scene loads, and OnDestroy removes it.
    /// </summary>
    private void CreateBallCamera() {
        _ballCamObj = new GameObject("PiPBallCamera");
        _ballCam = _ballCamObj.AddComponent<Camera>();
        _ballCam.depth = 999;
        _ballCam.cullingMask = ~(1 << 5); // Exclude the UI layer
        DontDestroyOnLoad(_ballCamObj);
        UpdateBallCameraSettings();
    }

    /// <summary>
    /// Position is scaled by the space the PiP leaves free, so 0 and 100 touch the edges. Example:
    /// Size 20, X 98.75, Y 31.25 give x = 0.79 and y = 0.25, spanning 0.79–0.99 horizontally and
    /// 0.25–0.45 up from the bottom.
    /// </summary>
    private Rect GetPipViewportRect() {
        float size = _pipSize.Value / 100f;
        float x = Mathf.Clamp01(_pipPositionX.Value / 100f) * (1f - size);
        float y = Mathf.Clamp01(_pipPositionY.Value / 100f) * (1f - size);
        return new Rect(x, y, size, size);
    }

    /// <summary>
    /// Converts to GUI pixels, whose origin is top-left, by flipping y through 1 - yMax. Example:
    /// on 1920x1080 the rectangle above becomes x 1516.8, y 594, 384 by 216.
    /// </summary>
    private Rect GetPipScreenRect() {
        Rect viewportRect = GetPipViewportRect();
        return new Rect(
            Screen.width * viewportRect.x,
            Screen.height * (1f - viewportRect.yMax),
            Screen.width * viewportRect.width,
            Screen.height * viewportRect.height);
    }

    /// <summary>
    /// Each property is only written when it differs from the config, so calling this every frame
    /// stays cheap.
    /// </summary>
    private void UpdateBallCameraSettings() {
        if (!Mathf.Approximately(_ballCam.farClipPlane, _renderDistance.Value)) {
            _ballCam.farClipPlane = _renderDistance.Value;
        }

        var cameraData = _ballCam.GetUniversalAdditionalCameraData();
        if (cameraData != null) {
            if (cameraData.renderShadows != _renderShadows.Value) {
                cameraData.renderShadows = _renderShadows.Value;
            }

            // Depth and opaque textures are switched together: either both follow the
            // pipeline settings or both are off.
            var overrideOption = _renderDepthOpaqueTextures.Value
                ? CameraOverrideOption.UsePipelineSettings
                : CameraOverrideOption.Off;
            if (cameraData.requiresDepthOption != overrideOption) {
                cameraData.requiresDepthOption = overrideOption;
            }
            if (cameraData.requiresColorOption != overrideOption) {
                cameraData.requiresColorOption = overrideOption;
            }
        }

        // A full-resolution, unlimited PiP renders straight into its viewport. Every tuned
        // option renders into a texture instead, created at the reduced size and only
        // re-created when that size changes.
        if (_renderScale.Value >= 0.999f && _maxFps.Value <= 0) {
            // Viewport path, taken only at scale ≥ 0.999 (tolerating float error) with no frame
            // limit. Releasing the texture leaves targetTexture null, so the camera renders to the
            // screen inside its viewport rectangle.
            ReleaseBallCameraTexture();
            Rect viewportRect = GetPipViewportRect();
            if (_ballCam.rect != viewportRect) {
                _ballCam.rect = viewportRect;
            }
            return;
        }

        Rect screenRect = GetPipScreenRect();
        // Example: a 384x216 PiP at scale 0.5 gives a 192x108 texture; Max(1, …) keeps tiny sizes
        // valid.
        int width = Mathf.Max(1, Mathf.RoundToInt(screenRect.width * _renderScale.Value));
        int height = Mathf.Max(1, Mathf.RoundToInt(screenRect.height * _renderScale.Value));
        if (_ballCamTexture != null && width == _renderTextureWidth && height == _renderTextureHeight) {
            return;
        }

        ReleaseBallCameraTexture();
        _renderTextureWidth = width;
        _renderTextureHeight = height;
        // A 24-bit depth buffer is requested, and anti-aliasing follows the quality settings with
        // a minimum of 1 sample. The full 0–1 rect makes the camera fill the whole texture.
        _ballCamTexture = new RenderTexture(width, height, 24);
        _ballCamTexture.name = "PiPBallCameraTexture";
        _ballCamTexture.antiAliasing = Mathf.Max(1, QualitySettings.antiAliasing);
        _ballCam.rect = new Rect(0f, 0f, 1f, 1f);
        _ballCam.targetTexture = _ballCamTexture;
    }

    /// <summary>
    /// Detaches the texture from the camera before releasing it so the camera never renders into a
    /// destroyed texture. The stored size is left as is, but a null texture forces re-creation on
    /// the next texture-path call.
    /// </summary>
    private void ReleaseBallCameraTexture() {
        if (_ballCamTexture == null) return;

        if (_ballCam != null && _ballCam.targetTexture == _ballCamTexture) {
            _ballCam.targetTexture = null;
        }
        _ballCamTexture.Release();
        Destroy(_ballCamTexture);
        _ballCamTexture = null;
    }

    /// <summary>
    /// Frees the texture and the camera object, which DontDestroyOnLoad would otherwise keep alive
    /// after the plugin is gone.
    /// </summary>
    private void OnDestroy() {
        ReleaseBallCameraTexture();
        if (_ballCamObj != null) {
            Destroy(_ballCamObj);
            _ballCamObj = null;
            _ballCam = null;
        }
    }
}
