using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives BallCamMod as the stand-in host runs it: a fresh scene and config folder for each test, frames at
// 60 a second, settings edited in the config file, and what the user sees read back.
public class BallCamTests : IDisposable
{
    /// <summary>
    /// Run divides by this and rounds, so Run(0.5f) is 30 frames and Run(1.4f) is 84.
    /// </summary>
    private const float FrameTime = 1f / 60f;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder and a
    /// fresh config file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pipballcam").FullName;
    /// <summary>
    /// Kept so Dispose can give the console back.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    /// <summary>
    /// Collects what is written to the console, which is where the tests look for log lines.
    /// </summary>
    private readonly StringWriter _log = new StringWriter();
    /// <summary>
    /// Every ball made through Ball lands here, including ones added mid-test, so Run moves them
    /// all.
    /// </summary>
    private readonly List<Rigidbody> _balls = new List<Rigidbody>();
    private readonly GameObject _mainCamera;
    private readonly Rigidbody _ball;
    /// <summary>
    /// Null until the first Start, then replaced on each Start.
    /// </summary>
    private GameObject _plugin;

    public BallCamTests()
    {
        // Scene, time, keys and local player are static, so they are cleared here; the same shared
        // state is why test parallelization is turned off.
        Frame.Reset();
        // Makes the plug-in write its BepInEx config under this test's folder, where ConfigPath
        // reads it.
        Directory.SetCurrentDirectory(_folder);
        Console.SetOut(_log);
        // The MainCamera tag is what marks it as the main camera; one test deactivates this object
        // to show the PiP needs it.
        _mainCamera = new GameObject("Main Camera") { tag = "MainCamera" };
        _mainCamera.AddComponent<Camera>();
        // Moving from the first frame at 0.1 x and 0.05 y per frame, so a PiP opens without
        // further setup.
        _ball = Ball(Vector3.zero, new Vector3(6f, 3f, 0f));
        GameManager.LocalPlayerInfo = Golfer("Ada", _ball);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        // Leaves the folder before deleting it and all it holds.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_folder, true);
    }

    private string ConfigPath => Path.Combine(_folder, "BepInEx", "config", "com.quaverix.sbg.pipballcam.cfg");
    private string Config => File.ReadAllText(ConfigPath);
    /// <summary>
    /// Null when no object of that name exists, so Assert.Null(Pip) means the PiP camera object is
    /// gone.
    /// </summary>
    private static Camera Pip => GameObject.Find("PiPBallCamera")?.GetComponent<Camera>();
    /// <summary>
    /// Labels are cleared every frame, so this is the last pass only; duplicates are merged so a
    /// name drawn more than once counts once.
    /// </summary>
    private static IEnumerable<string> LabelTexts => GUI.Labels.Select(label => label.Text).Distinct();

    private Rigidbody Ball(Vector3 position, Vector3 velocity)
    {
        var ballObject = new GameObject("Ball");
        ballObject.AddComponent<GolfBall>();
        var ball = ballObject.AddComponent<Rigidbody>();
        ball.transform.position = position;
        ball.linearVelocity = velocity;
        _balls.Add(ball);
        return ball;
    }

    // A player with a PlayerId only when named, and a golfer only when it has a ball.
    private static PlayerInfo Golfer(string name, Rigidbody ball)
    {
        var player = new GameObject("Player");
        if (name != null) player.AddComponent<PlayerId>().PlayerName = name;
        // Without a ball the player has no PlayerGolfer, so AsGolfer gives null.
        if (ball != null) player.AddComponent<PlayerGolfer>().OwnBall = ball.GetComponent<GolfBall>();
        return player.AddComponent<PlayerInfo>();
    }

    // Loads the plug-in as BepInEx's chainloader does, replacing the one running.
    private void Start()
    {
        // Removing the previous instance keeps exactly one plug-in running; a second Start is how
        // edited config gets read.
        if (_plugin != null) UnityEngine.Object.Destroy(_plugin);
        _plugin = new GameObject("BepInEx_Manager");
        _plugin.AddComponent<BallCamMod>();
    }

    // As a user would: start once, edit those lines of the file it wrote, start again.
    private void StartWith(params string[] settings)
    {
        Start();
        string[] lines = File.ReadAllLines(ConfigPath);
        foreach (string setting in settings) {
            // The key keeps its "=", so "Size = 80" gives "Size =" and matches only that setting's
            // line; a setting absent from the file gives index -1 and the assignment throws.
            string key = setting.Substring(0, setting.IndexOf('=') + 1);
            lines[Array.FindIndex(lines, line => line.StartsWith(key))] = setting;
        }
        File.WriteAllLines(ConfigPath, lines);
        Start();
    }

    // Runs frames, moving each ball by its velocity first.
    private void Run(float seconds)
    {
        for (int frame = 0; frame < Math.Round(seconds / FrameTime); frame++) {
            // Balls move before the frame, so the plug-in sees this frame's positions.
            foreach (Rigidbody ball in _balls) ball.transform.position += ball.linearVelocity * FrameTime;
            Frame.Step(FrameTime);
        }
    }

    private static void AssertFollows(Rigidbody ball)
    {
        Vector3 offset = ball.transform.position - Pip.transform.position;
        Assert.InRange(offset.magnitude, 2f, 5f);
        // The camera must look along the line to a point 0.15 above the ball, within 0.01.
        Assert.InRange((Pip.transform.forward - (offset + Vector3.up * 0.15f).normalized).magnitude, 0f, 0.01f);
    }

    [Fact]
    public void Settings_FirstStartWritesDefaults_EditedValuesAreUsed_OutOfRangeOnesClamped()
    {
        Start();

        // Comment lines and section headers are filtered out, leaving the defaults in file order.
        Assert.Equal(new[] {
            "ToggleKey = F8", "Position X = 98.75", "Position Y = 31.25", "Size = 20", "Enabled = False",
            "Benchmark Key = F9", "Window X = 10", "Window Y = -1", "Render Scale = 1", "Render Distance = 1000",
            "Shadows = False", "Depth And Opaque Textures = True", "Max FPS = 60",
        }, File.ReadAllLines(ConfigPath).Where(line => !line.StartsWith("#") && line.Contains(" = ")));

        StartWith("Size = 80", "Render Distance = 300", "ToggleKey = F2");
        Run(0.5f);

        // Size 80 is clamped to 50 and the clamped value is written back; the drawn width 960
        // shows Size is a percent of screen width.
        Assert.Contains("Size = 50", Config);
        Assert.Equal(300f, Pip.farClipPlane);
        Assert.Equal(1920f * 0.5f, GUI.Textures.Single().Rect.width);
        // The edited key replaces F8 and closes the PiP at once.
        Frame.Step(FrameTime, KeyCode.F2);
        Assert.Null(Pip);
    }

    [Fact]
    public void OwnBall_MovingBallOpensPipBehindAndAboveIt_ClosesOnceStillFor1Point5Seconds()
    {
        Start();
        Run(2f);

        Vector3 offset = _ball.transform.position - Pip.transform.position;
        // After 2 s the ball is at (12, 6, 0), so the camera sits 3 to 4 units behind along the
        // motion and about a unit above.
        Assert.InRange(offset.x, 3f, 4f);
        Assert.InRange(offset.y, -1.2f, -0.8f);
        Assert.InRange(offset.z, -0.01f, 0.01f);
        AssertFollows(_ball);
        Assert.Equal(new[] { "Ada" }, LabelTexts);

        _ball.linearVelocity = Vector3.zero;
        // Still open at 1.4 s without motion and closed by 1.6 s, bracketing a 1.5 s limit;
        // closing also stops the name label.
        Run(1.4f);
        Assert.NotNull(Pip);
        Run(0.2f);
        Assert.Null(Pip);
        Assert.Empty(GUI.Labels);
    }

    [Fact]
    public void Spectating_FollowsTheSpectatedBall_OrTheSpectatedPlayersBallUnderTheirName()
    {
        var spectator = GameManager.LocalPlayerInfo.gameObject.AddComponent<PlayerSpectator>();
        spectator.IsSpectating = true;
        Rigidbody looseBall = Ball(new Vector3(50f, 0f, 0f), new Vector3(0f, 0f, 5f));
        // A spectated ball comes first and is labelled generically.
        spectator.TargetBall = looseBall.GetComponent<GolfBall>();
        Start();
        Run(1f);

        AssertFollows(looseBall);
        Assert.Equal(new[] { "Spectated Ball" }, LabelTexts);

        Rigidbody bobsBall = Ball(new Vector3(-50f, 0f, 0f), new Vector3(0f, 0f, -5f));
        // With no target ball, the spectated player's own ball is followed under their name.
        spectator.TargetBall = null;
        spectator.TargetPlayer = Golfer("Bob", bobsBall);
        Run(1f);

        AssertFollows(bobsBall);
        Assert.Equal(new[] { "Bob" }, LabelTexts);
    }

    [Fact]
    public void ToggleKey_F8ClosesThePipWhileTheBallMoves_F8AgainBringsItBack()
    {
        Start();
        Run(0.5f);
        Assert.NotNull(Pip);

        // Off even while the ball keeps moving, and nothing is drawn.
        Frame.Step(FrameTime, KeyCode.F8);
        Run(1f);
        Assert.Null(Pip);
        Assert.Empty(GUI.Textures);

        // The second press restores it within the same frame.
        Frame.Step(FrameTime, KeyCode.F8);
        Assert.NotNull(Pip);
    }

    [Fact]
    public void PlaceAndSize_GiveTheCamerasViewportRect()
    {
        // Max FPS 0 renders straight to the screen, so there is no texture and the place shows in
        // the viewport rect.
        StartWith("Max FPS = 0", "Position X = 0", "Position Y = 100", "Size = 50");
        Run(0.2f);

        // Y counts up from the bottom over the free space: 100 × (1 - 0.5) / 100 gives 0.5, the
        // top half.
        Assert.Equal(new Rect(0f, 0.5f, 0.5f, 0.5f), Pip.rect);
        Assert.Null(Pip.targetTexture);
        Assert.Empty(GUI.Textures);
    }

    [Fact]
    public void PerformanceSettings_ScaleTheTexture_LimitRenderedFrames_AndSetFarClipAndUrpData()
    {
        StartWith("Max FPS = 0", "Render Scale = 0.5", "Render Distance = 100", "Shadows = True",
            "Depth And Opaque Textures = False");
        Run(0.5f);

        // A 20 percent view is 384 by 216; scale 0.5 gives 192 by 108.
        Assert.Equal((192, 108), (Pip.targetTexture.width, Pip.targetTexture.height));
        var (texture, rect) = GUI.Textures.Single();
        Assert.Same(Pip.targetTexture, texture);
        // Default X 98.75 over free width 1536 gives 1516.8; default Y 31.25 from the bottom over
        // free height 864 gives GUI y (1 - 0.3125) × 864 = 594.
        Assert.Equal(1516.8f, rect.x, 0.01f);
        Assert.Equal((594f, 384f, 216f), (rect.y, rect.width, rect.height));
        Assert.Equal(100f, Pip.farClipPlane);
        UniversalAdditionalCameraData cameraData = Pip.GetUniversalAdditionalCameraData();
        Assert.True(cameraData.renderShadows);
        Assert.Equal(CameraOverrideOption.Off, cameraData.requiresDepthOption);
        Assert.Equal(CameraOverrideOption.Off, cameraData.requiresColorOption);

        StartWith("Max FPS = 30", "Shadows = False");
        int renderedFrames = 0;
        for (int frame = 0; frame < 60; frame++) {
            Run(FrameTime);
            if (Pip.enabled) renderedFrames++;
        }

        // At 30 FPS the camera is enabled on about half of 60 frames at 60 FPS.
        Assert.InRange(renderedFrames, 29, 31);
        Assert.False(Pip.GetUniversalAdditionalCameraData().renderShadows);
    }

    [Fact]
    public void Diagnostics_ShowFrameTimes_KeepThePipOpen_LogEvery10Seconds_AndClampAndSaveTheWindow()
    {
        StartWith("Enabled = True", "Window X = 5000", "Window Y = 5000");
        Run(0.5f);
        _ball.linearVelocity = Vector3.zero;
        Run(2.5f);

        // The ball has been still for 2.5 s, beyond the 1.5 s limit, yet diagnostics keep the PiP
        // open.
        Assert.NotNull(Pip);
        var (title, window) = GUI.Windows.Single();
        Assert.Equal("PiP performance diagnostics", title);
        // Position 5000 is clamped so the 360-wide window stays on screen.
        Assert.Equal((1920f - 360f, 1080f - window.height), (window.x, window.y));
        Assert.StartsWith("Frame: 16.67 ms | Mod Update: ", GUI.Labels.First().Text);
        Assert.DoesNotContain("Performance diagnostics (10s)", _log.ToString());

        // 10.1 s in total passes the first 10-second mark, which writes one summary line.
        Run(7.1f);
        Assert.Contains("[Info   :SBG PiP Ball Cam] Performance diagnostics (10s): avg FPS=60.0, avg frame=16.67 ms", _log.ToString());

        Assert.Contains("Window X = 5000", Config);
        // The clamped window position is saved only when a mouse button is released.
        Frame.Step(FrameTime, EventType.MouseUp);
        Assert.Contains("Window X = 1560", Config);
        Assert.Contains("Window Y = " + (1080f - window.height).ToString(CultureInfo.InvariantCulture), Config);
    }

    [Fact]
    public void Benchmark_NeedsDiagnostics_Runs21StepsWithoutSavingThem_RestoresSettings_AndCancels()
    {
        Start();
        Frame.Step(FrameTime, KeyCode.F9);
        // Without diagnostics, F9 only warns.
        Assert.Contains("[Warning:SBG PiP Ball Cam] Enable [Personal Diagnostics] in the config to run the PiP benchmark.", _log.ToString());
        Assert.DoesNotContain("benchmark started", _log.ToString());

        StartWith("Enabled = True", "Render Distance = 300");
        string savedConfig = Config;
        Frame.Step(FrameTime, KeyCode.F9);
        Assert.Contains("PiP benchmark started: 21 steps, 12s each.", _log.ToString());
        // 21 steps of 12 s take 252 s; the config file must stay unchanged throughout, so
        // benchmark settings live only in memory.
        for (int second = 0; second < 253; second++) {
            Run(1f);
            Assert.Equal(savedConfig, Config);
        }

        string log = _log.ToString();
        Assert.Equal(21, log.Split("PiP benchmark step ").Length - 1);
        Assert.Contains("PiP benchmark step 21/21: PiP off: 60.0 FPS (16.67 ms)", log);
        Assert.Contains("PiP benchmark complete. Settings restored.", log);
        Assert.Contains("PiP benchmark summary:\nPiP off baseline: 60.0-60.0 FPS across 11 runs\nFull quality: 60.0 FPS | PiP cost +0.00 ms", log);
        // 21 steps are 11 PiP-off baselines plus 10 settings measured against them.
        Assert.Equal(10, log.Split(" | PiP cost ").Length - 1);
        // The edited render distance is back after the run.
        Assert.Equal(300f, Pip.farClipPlane);

        Frame.Step(FrameTime, KeyCode.F9);
        // One second into a new run the PiP is gone; a second F9 cancels and restores settings
        // without touching the file.
        Run(1f);
        Assert.Null(Pip);
        Frame.Step(FrameTime, KeyCode.F9);
        Assert.Contains("PiP benchmark cancelled. Settings restored.", _log.ToString());
        Assert.Equal(300f, Pip.farClipPlane);
        Assert.Equal(savedConfig, Config);
    }

    [Fact]
    public void Shutdown_DestroyingThePluginTakesThePipCameraOutOfTheScene()
    {
        Start();
        Run(0.2f);
        Assert.NotNull(Pip);

        // Destroying the plug-in's object must also remove the camera and stop drawing its
        // texture.
        UnityEngine.Object.Destroy(_plugin);
        Run(0.2f);

        Assert.Null(Pip);
        Assert.Empty(GUI.Textures);
    }

    [Fact]
    public void Names_FallBackToGolferWithoutPlayerId_AndUnknownWithoutPlayerName()
    {
        PlayerInfo player = Golfer(null, _ball);
        GameManager.LocalPlayerInfo = player;
        Start();
        Run(0.2f);
        // With no PlayerId the label reads Golfer; a PlayerId with no name set reads Unknown.
        Assert.Equal(new[] { "Golfer" }, LabelTexts);

        player.gameObject.AddComponent<PlayerId>();
        Run(0.2f);
        Assert.Equal(new[] { "Unknown" }, LabelTexts);
    }

    [Fact]
    public void NoPip_WithoutMainCamera_LocalPlayer_OrSpectatedPlayersGolfer()
    {
        Start();
        _mainCamera.SetActive(false);
        Run(0.2f);
        Assert.Null(Pip);

        _mainCamera.SetActive(true);
        PlayerInfo localPlayer = GameManager.LocalPlayerInfo;
        GameManager.LocalPlayerInfo = null;
        Run(0.2f);
        Assert.Null(Pip);

        GameManager.LocalPlayerInfo = localPlayer;
        var spectator = localPlayer.gameObject.AddComponent<PlayerSpectator>();
        spectator.IsSpectating = true;
        // Bob has no ball, so spectating him shows no PiP even though the local player's own ball
        // is moving.
        spectator.TargetPlayer = Golfer("Bob", null);
        Run(0.2f);
        Assert.Null(Pip);

        // Once spectating ends, the local player's own moving ball brings the PiP back.
        spectator.IsSpectating = false;
        Run(0.2f);
        Assert.NotNull(Pip);
    }
}
