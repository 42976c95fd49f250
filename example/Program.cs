// The start: does the engine's part for the game's scripts. It builds the scenes that the code
// loads, registers the stage prefabs, calls Awake on every object, then runs frames until Application.Quit.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Every Level load hands GameManager these same clip instances, and SoundManager compares
    /// clips by reference.
    /// </summary>
    static readonly AudioClip[] bgmClips =
    {
        new AudioClip { name = "NormalBgm" },
        new AudioClip { name = "HardBgm" },
        new AudioClip { name = "ExpertBgm" },
        new AudioClip { name = "ClearBgm" }
    };
    /// <summary>
    /// Objects already sent Start, kept across frames and scene loads; an object first seen in a
    /// later frame, such as a SingletonManager object, gets its Start then.
    /// </summary>
    static readonly HashSet<GameObject> started = new HashSet<GameObject>();

    public static void Main()
    {
        // Setup must come first: it subscribes Build to sceneLoaded and registers the stage
        // prefabs that the scene's code loads.
        Setup();
        SceneManager.LoadScene("Level");
        // Only these first Level objects get Awake; objects from later loads, or created later,
        // get Start and Update but no Awake from this host.
        foreach (var gameObject in Objects())
        {
            gameObject.SendMessage("Awake");
        }
        // Each pass advances game time by a fixed 1/60 s with no real-time wait.
        while (true)
        {
            Frame(1.0f / 60);
        }
    }

    public static void Setup()
    {
        // Index order matters: LoadScene(int) looks names up here, so 0 is Title and 1 is Level.
        SceneManager.scenesInBuild = new[] { "Title", "Level" };
        SceneManager.sceneLoaded += Build;

        var stage = Make("Stage");
        var container = Make("container", stage);
        foreach (string material in new[] { "NormalSimple", "NormalObject", "NormalFlat", "Normal" })
        {
            Make(material, container).AddComponent<MeshRenderer>().material = new Material { name = material };
        }
        // The DeadBox bounds are centred at the origin with size 20×10×20, so they hold points
        // within ±10 on x and z and ±5 on y.
        Make("Goal", stage, "Goal").AddComponent<Goal>().transform.position = new Vector3(0, 0, 8);
        Make("DeadBox", stage, "DeadBox").AddComponent<Collider>().bounds = new Bounds(new Vector3(0, 0, 0), new Vector3(20, 10, 20));

        var stageConfig = Make("LevelConfig", null, "StageConfig");
        stageConfig.AddComponent<StageConfig>();
        var lookPath = Make("LookPath", stageConfig);
        // Children are enumerated in creation order, so the camera path runs Start, Middle, End.
        Make("Start", lookPath).transform.position = new Vector3(0, 30, -30);
        Make("Middle", lookPath).transform.position = new Vector3(20, 20, 0);
        Make("End", lookPath).transform.position = new Vector3(0, 20, -10);
        Make("LookTarget", stageConfig);

        for (int stageId = 1; stageId <= Constant.STAGE_NUM; stageId++)
        {
            // Stage ids 1 to 30 all map to these same two objects, for example Stage/Level07 and
            // Stage/LevelConfig07.
            Resources.Register(string.Format("Stage/Level{0:D2}", stageId), stage);
            Resources.Register(string.Format("Stage/LevelConfig{0:D2}", stageId), stageConfig);
        }
    }

    static void Build(Scene scene)
    {
        if (scene.name == "Title")
        {
            var title = Make("Title");
            title.AddComponent<TitleManager>();
            // Built inactive, so it stays out of Objects() until TitleManager.Start shows it.
            Make("Cart", title).SetActive(false);
            return;
        }

        var camera = Make("Main Camera", null, "MainCamera");
        camera.AddComponent<Camera>();
        camera.AddComponent<CameraControl>();

        var player = Make("Player", null, "Player");
        player.AddComponent<Collider>();
        player.AddComponent<Rigidbody>();
        player.AddComponent<MeshRenderer>();
        player.AddComponent<PlayerControl>();

        Make("TapToStart", null, "TapToStart");
        Make("Text", Make("FlatNotify", null, "FlatNotify")).AddComponent<Text>();

        var hud = Make("Hud", null, "Hud");
        hud.AddComponent<Hud>();
        Make("TimeSec", Make("Time", hud), "TimeSec").AddComponent<Text>();
        var trophyProgress = Make("TrophyProgress", hud, "TrophyProgress");
        trophyProgress.AddComponent<Image>();
        trophyProgress.AddComponent<TrophyControl>();
        Make("btnTitle", hud, "btnTitle");

        var result = Make("Result", null, "Result");
        result.AddComponent<ResultControl>();
        var detail = Make("Detail", result);
        // These names must match the Find calls in ResultControl.Start; a missing one makes Find
        // return null and Start throw.
        foreach (string name in new[] { "Cleared", "Failed", "NewRecord", "Trophy", "btnUnlockNext", "btnNext", "btnCart" })
        {
            Make(name, detail);
        }
        foreach (string name in new[] { "Time", "Best", "Remain" })
        {
            Make(name, detail).AddComponent<Text>();
        }
        Make("Level", result).AddComponent<Text>();
        Make("RecoveryTime", result).AddComponent<Text>();
        Make("btnGetFree", result);
        Make("NewBall", result).AddComponent<MeshRenderer>();

        // Created after the objects above, so it comes after them in Objects() and its Start runs
        // after ResultControl.Start.
        var manager = Make("GameManager");
        var gameManager = manager.AddComponent<GameManager>();
        manager.AddComponent<InputManager>();
        manager.AddComponent<RecordingManager>();
        gameManager.m_NormalBgm = bgmClips[0];
        gameManager.m_HardBgm = bgmClips[1];
        gameManager.m_ExpertBgm = bgmClips[2];
        gameManager.m_ClearBgm = bgmClips[3];
    }

    static GameObject Make(string name, GameObject parent = null, string tag = "Untagged")
    {
        var gameObject = new GameObject(name) { tag = tag };
        if (parent != null)
        {
            gameObject.transform.parent = parent.transform;
        }
        return gameObject;
    }

    /// <summary>
    /// Parents come before their children, and GetComponentsInChildren skips inactive objects, so
    /// inactive subtrees get no Start or Update.
    /// </summary>
    public static List<GameObject> Objects()
    {
        var objects = new List<GameObject>();
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            foreach (var transform in root.GetComponentsInChildren<Transform>())
            {
                objects.Add(transform.gameObject);
            }
        }
        return objects;
    }

    public static void Frame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        // One snapshot per frame: objects created during Start or Update wait for the next frame,
        // and objects removed by a scene load still get this frame's messages.
        var objects = Objects();
        foreach (var gameObject in objects)
        {
            // Add returns false for an object already seen, so Start comes once per object, and
            // all of a frame's Starts run before its Updates.
            if (started.Add(gameObject))
            {
                gameObject.SendMessage("Start");
            }
        }
        foreach (var gameObject in objects)
        {
            gameObject.SendMessage("Update");
        }
    }
}
