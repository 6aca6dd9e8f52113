// Plays the host's part for the plug-in: BepInEx's chainloader loads it, the game sets up its main camera and local
// player, and Unity runs frames at 60 a second, on the stand-ins in stubs/.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

const float FrameTime = 1f / 60f;

// Added first: the stub's AddComponent sends Awake at once, so the mod's Awake runs before the
// camera and player below exist.
new GameObject("BepInEx_Manager").AddComponent<BallCamMod>();

// The MainCamera tag is what makes this camera Camera.main.
new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
var player = new GameObject("Player");
GameManager.LocalPlayerInfo = player.AddComponent<PlayerInfo>();
player.AddComponent<PlayerId>().PlayerName = "Ada";
var ballObject = new GameObject("Golf Ball");
var ball = ballObject.AddComponent<Rigidbody>();
player.AddComponent<PlayerGolfer>().OwnBall = ballObject.AddComponent<GolfBall>();

// Reads the file from the working directory's BepInEx/config folder, where BaseUnityPlugin puts
// its ConfigFile; First throws if no line starts with ToggleKey.
string toggleSetting = File.ReadLines(Path.Combine("BepInEx", "config", "com.quaverix.sbg.pipballcam.cfg"))
    .First(line => line.StartsWith("ToggleKey"));
// The stub writes settings as Key = Value, so the part after = needs trimming; Enum.Parse throws
// on a name KeyCode lacks.
var toggleKey = Enum.Parse<KeyCode>(toggleSetting.Split('=')[1].Trim());

ball.linearVelocity = new Vector3(4f, 0f, 9f);
RunFrames(1f);
Show("Ball moving");
while (ball.linearVelocity.magnitude > 0f) RunFrames(FrameTime);
RunFrames(FrameTime);
Show("Ball just stopped");
RunFrames(1.5f);
Show("Ball still for 1.5 s");
// The key is down for this one frame only, as each Frame.Step replaces the set of pressed keys.
Frame.Step(FrameTime, toggleKey);
Show($"{toggleKey} pressed");
ball.linearVelocity = new Vector3(-6f, 0f, 2f);
RunFrames(1f);
Show("Ball moving again");

void RunFrames(float seconds)
{
    // Rounding keeps whole frame counts despite float division: 1 s gives 60 frames, 1.5 s gives
    // 90, FrameTime gives 1.
    for (int frame = 0; frame < Math.Round(seconds / FrameTime); frame++) {
        ballObject.transform.position += ball.linearVelocity * FrameTime;
        // Loses 3% of speed each frame and is set to rest at 0.5 or below, which is what lets the
        // wait loop end.
        ball.linearVelocity = ball.linearVelocity.magnitude > 0.5f ? ball.linearVelocity * 0.97f : Vector3.zero;
        Frame.Step(FrameTime);
    }
}

void Show(string moment)
{
    Console.WriteLine($"--- {moment} (t = {Time.time:F2} s): ball at {ballObject.transform.position}, speed {ball.linearVelocity.magnitude:F2}");
    // Find skips inactive objects, so a deactivated PiP camera also reads as closed.
    GameObject pip = GameObject.Find("PiPBallCamera");
    if (pip == null) {
        Console.WriteLine("PiP: closed");
    } else {
        Camera camera = pip.GetComponent<Camera>();
        RenderTexture texture = camera.targetTexture;
        Console.WriteLine($"PiP: showing, camera at {camera.transform.position} facing {camera.transform.forward}, " +
            (texture != null ? $"rendering into a {texture.width}x{texture.height} texture" : $"viewport {camera.rect}"));
    }
    foreach (var (texture, rect) in GUI.Textures) Console.WriteLine($"GUI drew texture {texture.name} at {rect}");
    foreach (var (text, rect) in GUI.Labels) Console.WriteLine($"GUI drew label {text} at {rect}");
}
