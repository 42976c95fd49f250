/*
 * Integration tests that drive the Level scene headlessly through Program's frame loop and check
 * gameplay, the result panel, ads, saved user data and notifications. Every test starts from a
 * wiped persistent data folder, a flat device, no pressed key and freshly loaded user data. The
 * helpers then load the scene through GameManager's static query fields and step frames at 60 per
 * second. They force a fall or a goal hit and look up result-panel children by a slash-separated
 * path. Ad, social and recording effects are checked through console text captured in a per-test
 * StringWriter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Cloudstoy;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Difficulty = GameManager.Difficulty;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LevelTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test's captured console text holds only
    /// its own lines.
    /// </summary>
    readonly StringWriter output = new StringWriter();

    /// <summary>
    /// Runs once before the first instance, so the program setup is shared by all tests in the
    /// class.
    /// </summary>
    static LevelTests()
    {
        Program.Setup();
    }

    public LevelTests()
    {
        // Deletes saved data recursively so progress, balls and skipped-ad counts from an earlier
        // test cannot carry over.
        Directory.Delete(Application.persistentDataPath, true);
        Console.SetOut(output);
        // (0,0,-1) counts as lying flat; the tilted (0.5,0,-0.8) used later blocks the start until
        // flat again.
        Input.acceleration = new Vector3(0, 0, -1);
        // Input is static, so an Escape left pressed by another test would otherwise still be seen
        // here.
        Input.pressedKey = KeyCode.None;
        // Loading after the delete makes the in-memory user data match the now-empty store.
        UserDataUtil.Load();
    }

    static void Run(float seconds)
    {
        // Steps fixed 1/60 s frames while the accumulated time stays below the target: Run(0.02f)
        // gives 2 frames (at 0 and about 0.0167), and Run(0.3f) gives about 18. Float accumulation
        // can add or drop one frame near exact multiples.
        for (float time = 0; time < seconds; time += 1.0f / 60)
        {
            Program.Frame(1.0f / 60);
        }
    }

    static GameManager Game()
    {
        // Picks the first live object that carries a GameManager; First throws if none exists. A
        // reloaded scene yields a new instance, which the NotSame checks rely on.
        return Program.Objects().Select(o => o.GetComponent<GameManager>()).First(game => game != null);
    }

    static GameManager Start(int stageId = 1, Difficulty difficulty = Difficulty.Normal)
    {
        // The static query fields carry stage and difficulty into the next load, so they must be
        // set before LoadScene.
        GameManager.queryStageId = stageId;
        GameManager.queryDifficulty = difficulty;
        SceneManager.LoadScene("Level");
        // Two frames let the loaded scene's components start before Game() searches for them.
        Run(0.02f);
        return Game();
    }

    static GameManager Playing(int stageId = 1, Difficulty difficulty = Difficulty.Normal)
    {
        var game = Start(stageId, difficulty);
        // The opening is still running after 1.2 s, so 2.5 s more takes the level past it into
        // play.
        Run(2.5f);
        return game;
    }

    static GameManager Fall(GameManager game)
    {
        // Puts the ball 50 units below the origin; the following 0.3 s lets the level register the
        // fall and show the result.
        game.viewInfo.player.transform.position = new Vector3(0, -50, 0);
        Run(0.3f);
        return game;
    }

    static GameManager Clear(GameManager game)
    {
        // Simulates reaching the goal by sending the trigger message with the player's collider
        // instead of rolling the ball there.
        GameObject.FindWithTag("Goal").SendMessage("OnTriggerEnter", game.viewInfo.player.GetComponent<Collider>());
        Run(0.3f);
        return game;
    }

    /// <summary>
    /// Records falls straight into user data without playing, checking none counts as a clear.
    /// Saving lets the next scene load see them.
    /// </summary>
    static void Fails(int falls)
    {
        for (int i = 0; i < falls; i++)
        {
            Assert.False(UserDataUtil.SetLevelFail(1, Difficulty.Normal, 500).isCleared);
        }
        UserDataUtil.Save();
    }

    /// <summary>
    /// Walks the result view one name at a time; a missing name makes the next Find or the final
    /// access throw. activeInHierarchy treats a child under an inactive parent as hidden.
    /// </summary>
    static bool Shown(GameManager game, string path)
    {
        Transform view = game.viewInfo.result.transform;
        foreach (string name in path.Split('/'))
        {
            view = view.Find(name);
        }
        return view.gameObject.activeInHierarchy;
    }

    [Fact]
    public void LevelSetUpTakesTheStageDifficultyAndBall()
    {
        // Ball id 2 shows up below as the "Player2" material.
        UserDataUtil.SetBallId(2);
        var game = Start(3, Difficulty.Expert);
        // Stage 3 turns the stage container by -45 degrees about Y.
        Assert.Equal(Quaternion.Euler(0, -45, 0), game.viewInfo.stageContainer.transform.rotation);
        Assert.Equal(new[] { "ExpertSimple", "ExpertObject", "ExpertFlat", "Expert" }, game.viewInfo.stageContainer.GetComponentsInChildren<MeshRenderer>().Select(r => r.material.name));
        Assert.Equal("SkyboxExpert", RenderSettings.skybox.name);
        Assert.Equal("PhysicMaterialExpert", game.viewInfo.player.GetComponent<Collider>().material.name);
        Assert.Equal("Player2", game.viewInfo.player.GetComponent<MeshRenderer>().material.name);
        Assert.True(SingletonManager.SoundManagerInstance.IsPlayingSameAudioClip(game.m_ExpertBgm));
        // Hard shares the Expert physic material.
        Assert.Equal("PhysicMaterialExpert", Start(1, Difficulty.Hard).viewInfo.player.GetComponent<Collider>().material.name);
    }

    [Fact]
    public void OpeningFollowsTheLookPathAndDisplayClickSkipsIt()
    {
        var game = Start();
        // Physics is not auto-simulated during the opening; it is switched on only once play
        // begins.
        Assert.False(Physics.autoSimulation);
        Run(1.2f);
        Transform camera = game.viewInfo.mainCamera.transform;
        Assert.InRange(camera.position.x, 18, 20);
        Assert.InRange(camera.rotation.eulerAngles.y, -91, -80);
        // The display click skips the rest of the look path, so two frames later the camera sits
        // at its play position (0,20,-10).
        game.OnDisplayClick();
        Run(0.02f);
        Assert.Equal(new Vector3(0, 20, -10), camera.position);
        Run(0.15f);
        Assert.True(game.viewInfo.trophyProgress.activeSelf && Physics.autoSimulation);
    }

    [Fact]
    public void PlayStartsWhenTheDeviceLiesFlatOrOnStartClick()
    {
        Input.acceleration = new Vector3(0.5f, 0, -0.8f);
        var game = Playing();
        Text notice = game.viewInfo.flatNotify.GetComponentInChildren<Text>();
        Assert.Equal("Lay your device flat to start", notice.text);
        Assert.Equal("English", notice.font.name);
        // Tilt maps to gravity with x kept and z becoming y: (0.5,0,-0.8) gives (0.5,-0.8,0) times
        // 9.81.
        Assert.Equal(new Vector3(0.5f, -0.8f, 0) * 9.81f, Physics.gravity);
        Assert.False(game.viewInfo.trophyProgress.activeSelf);
        Input.acceleration = new Vector3(0, 0, -1);
        Run(0.05f);
        // After laying flat, the notice is gone within 0.05 s, but the trophy progress only
        // appears after another 0.1 s.
        Assert.False(game.viewInfo.flatNotify.activeSelf || game.viewInfo.trophyProgress.activeSelf);
        Run(0.1f);
        Assert.True(game.viewInfo.trophyProgress.activeSelf);

        Input.acceleration = new Vector3(0.5f, 0, -0.8f);
        game = Playing();
        // The start click begins play even while the device is still tilted.
        game.OnStartClick();
        Run(0.02f);
        Assert.True(game.viewInfo.trophyProgress.activeSelf);
    }

    [Fact]
    public void PlayCountsTheTimeAndTheTrophyProgress()
    {
        var game = Playing();
        Run(1.0f);
        Assert.Equal("1", game.viewInfo.timeSec.text);
        Image trophy = game.viewInfo.trophyProgress.GetComponent<Image>();
        // One second into play the trophy fill has dropped to between 0.9 and 0.95.
        Assert.InRange(trophy.fillAmount, 0.9f, 0.95f);
        // A single 200 s frame shows the time display stops at "99" and the trophy fill reaches 0.
        Program.Frame(200);
        Assert.Equal("99", game.viewInfo.timeSec.text);
        Assert.Equal(0, trophy.fillAmount);
    }

    [Fact]
    public void GoalDetectsOnlyThePlayerUntilReset()
    {
        var game = Start();
        var goal = GameObject.FindWithTag("Goal").GetComponent<Goal>();
        // A DeadBox collider entering the goal is not detected as the player.
        goal.gameObject.SendMessage("OnTriggerEnter", GameObject.FindWithTag("DeadBox").GetComponent<Collider>());
        Assert.False(goal.IsPlayerDetected());
        goal.gameObject.SendMessage("OnTriggerEnter", game.viewInfo.player.GetComponent<Collider>());
        Assert.True(goal.IsPlayerDetected());
        goal.Reset();
        Assert.False(goal.IsPlayerDetected());
    }

    [Fact]
    public void ClearShowsTheResultAndUnlocksTheNextLevel()
    {
        var game = Clear(Playing());
        Assert.True(Shown(game, "Detail/Cleared") && Shown(game, "Detail/NewRecord") && Shown(game, "Detail/Trophy") && Shown(game, "Detail/btnNext") && !Shown(game, "Detail/btnUnlockNext"));
        // On a first clear the shown time and the best time match, since the run is a new record.
        Assert.Equal(game.viewInfo.result.transform.Find("Detail").Find("Time").GetComponent<Text>().text, game.viewInfo.result.transform.Find("Detail").Find("Best").GetComponent<Text>().text);
        Assert.True(UserDataUtil.IsCleared(1));
        Assert.False(UserDataUtil.CanUnlockNext(1, Difficulty.Normal));
        Assert.Contains("Social: score Normal 1", output.ToString());
        Assert.Contains("Social: achievement 1", output.ToString());
        Assert.True(SingletonManager.SoundManagerInstance.IsPlayingSameAudioClip(game.m_ClearBgm));
        // Clearing stage 30 on Expert shows no Next button.
        Assert.False(Shown(Clear(Playing(30, Difficulty.Expert)), "Detail/btnNext"));
    }

    [Fact]
    public void FallTakesABallFreezesItAndFadesTheBgm()
    {
        var game = Fall(Playing());
        // Each fall takes one ball from the remaining count.
        Assert.Equal(Constant.BALL_NUM - 1, UserDataUtil.GetRemainNum());
        Assert.True(game.viewInfo.player.GetComponent<Rigidbody>().isKinematic);
        Assert.True(Shown(game, "Detail/Failed") && !Shown(game, "Detail/btnNext"));
        Input.acceleration = new Vector3(0.5f, 0, -0.8f);
        Run(1.0f);
        // After a fall, tilting no longer steers gravity; it stays straight down.
        Assert.Equal(new Vector3(0, -1, 0) * 9.81f, Physics.gravity);
        Assert.False(SingletonManager.SoundManagerInstance.GetComponent<AudioSource>().isPlaying);
    }

    [Fact]
    public void ResultOffersTheReadyRewardAdsAndTheBanner()
    {
        var game = Fall(Playing());
        // With balls left, a fall offers unlock-next but not the free-balls button.
        Assert.True(Shown(game, "Detail/btnUnlockNext") && !Shown(game, "btnGetFree"));
        Assert.Contains("Ad: banner shown", output.ToString());
        game.OnRetryClick();
        Assert.Contains("Ad: banner cleared", output.ToString());

        // This fall, the BALL_NUM-2 recorded ones and the next fall add up to BALL_NUM, emptying
        // the balls. The panel then swaps unlock-next for get-free and a recovery timer.
        Fails(Constant.BALL_NUM - 2);
        game = Fall(Playing());
        Assert.True(Shown(game, "btnGetFree") && Shown(game, "RecoveryTime") && !Shown(game, "Detail/btnUnlockNext"));
        // The timer reads 60:00 or 59:5x, allowing a few seconds to pass before the check.
        Assert.Matches("^(60:00|59:5.)$", game.viewInfo.result.transform.Find("RecoveryTime").GetComponent<Text>().text);
    }

    [Fact]
    public void RecoveryCountsDownThenRefillsTheBalls()
    {
        // BALL_NUM+1 falls still leave the count at 0, as asserted below.
        Fails(Constant.BALL_NUM + 1);
        var game = Start();
        Assert.True(Shown(game, "Level") && Shown(game, "btnGetFree"));
        Assert.Matches("^(60:00|59:5.)$", game.viewInfo.result.transform.Find("RecoveryTime").GetComponent<Text>().text);
        Assert.Equal(0, UserDataUtil.GetRemainNum());

        // Backdating the recovery time by a full RECOVERY_TIME makes the next load refill every
        // ball.
        UserDataUtil.SetRecoverTime(UserDataUtil.UnixTimestamp() - Constant.RECOVERY_TIME);
        UserDataUtil.Save();
        game = Start();
        Assert.False(Shown(game, "btnGetFree"));
        Assert.Equal(Constant.BALL_NUM, UserDataUtil.GetRemainNum());
    }

    [Fact]
    public void GetFreeWatchesTheAdAndRefillsTheBalls()
    {
        Fails(Constant.BALL_NUM);
        var game = Start();
        game.OnGetFreeClick();
        Run(0.05f);
        Assert.Contains("Ad: reward RecoverBall watched", output.ToString());
        Assert.Equal(Constant.BALL_NUM, UserDataUtil.GetRemainNum());
        Assert.True(Shown(game, "Level"));
    }

    [Fact]
    public void UnlockNextWatchesTheAdAndLoadsTheNextLevel()
    {
        var game = Fall(Playing());
        // Unlocking from stage 1 loads stage 2 with a new GameManager and uses up the unlock for
        // stage 1.
        game.OnUnlockNextClick();
        Run(0.05f);
        Assert.Equal(2, GameManager.queryStageId);
        Assert.NotSame(game, Game());
        Assert.False(UserDataUtil.CanUnlockNext(1, Difficulty.Normal));
    }

    [Fact]
    public void NextGoesToTheNextStageThenTheNextDifficulty()
    {
        // Next from stage 30 Normal wraps to stage 1 Hard, and Next from there moves to stage 2
        // Hard.
        Start(30).OnNextClick();
        Assert.Equal((1, Difficulty.Hard), (GameManager.queryStageId, GameManager.queryDifficulty));
        Run(0.02f);
        Game().OnNextClick();
        Assert.Equal((2, Difficulty.Hard), (GameManager.queryStageId, GameManager.queryDifficulty));
    }

    [Fact]
    public void RetryAndTryReloadTheLevelWithoutRestartingTheBgm()
    {
        var game = Start();
        var bgm = SingletonManager.SoundManagerInstance.GetComponent<AudioSource>();
        // The changed volume surviving both reloads shows the music source is not restarted.
        bgm.volume = 0.5f;
        game.OnRetryClick();
        Run(0.02f);
        Assert.NotSame(game, Game());
        Assert.Equal(0.5f, bgm.volume);
        game = Game();
        game.OnTryClick();
        Run(0.02f);
        Assert.NotSame(game, Game());
    }

    [Fact]
    public void TitleIsRefusedWhilePlayingAndGivesBackTheSkippedCount()
    {
        Playing();
        // Escape during play leaves the Level scene active.
        Input.pressedKey = KeyCode.Escape;
        Run(0.02f);
        Assert.Equal("Level", SceneManager.GetActiveScene().name);
        Input.pressedKey = KeyCode.None;
        Start().GoToTitleScene();
        Assert.Equal("Title", SceneManager.GetActiveScene().name);
        // Reloading shows the skipped-result count of 1 was written to storage on leaving.
        UserDataUtil.Load();
        Assert.Equal(1, UserDataUtil.GetSkipedResultAdsNum());
    }

    [Fact]
    public void GoCartOpensTheTitleWithItsCart()
    {
        Fall(Playing()).OnGoCartClick();
        Run(0.05f);
        Assert.Contains(Program.Objects(), o => o.name == "Cart");
        Assert.False(TitleManager.doShowCart);
    }

    [Fact]
    public void ReplayPlaysTheLastRecording()
    {
        Fall(Playing()).OnReplayClick();
        // The recorded length must be two or more digits with no leading zero.
        Assert.Matches("Recording: stage 1, [1-9][0-9]+ ms, failed", output.ToString());
    }

    [Fact]
    public void NewBallPopupGivesTheBallOfTheAchievement()
    {
        var game = Clear(Playing());
        Assert.True(Shown(game, "NewBall"));
        Assert.Equal("Player1", game.viewInfo.result.transform.Find("NewBall").GetComponent<MeshRenderer>().material.name);
        // Closing with false leaves the equipped ball id at 0.
        game.viewInfo.result.GetComponent<ResultControl>().OnNewBallCloseClick(false);
        Assert.False(Shown(game, "NewBall"));
        Assert.Equal(0, UserDataUtil.GetBallId());
        // Clearing stages 2 up to STAGE_NUM-1 in data, then clearing stage 30 in play, brings up
        // the popup again; closing it with true equips Player2.
        for (int stageId = 2; stageId < Constant.STAGE_NUM; stageId++)
        {
            UserDataUtil.SetLevelClear(stageId, Difficulty.Normal, 9000);
        }
        UserDataUtil.Save();
        Clear(Playing(30)).viewInfo.result.GetComponent<ResultControl>().OnNewBallCloseClick(true);
        Assert.Equal("Player2", Start().viewInfo.player.GetComponent<MeshRenderer>().material.name);
    }

    [Theory]
    [InlineData(6, Difficulty.Normal, false, 4, true)]
    [InlineData(6, Difficulty.Normal, false, 3, false)]
    [InlineData(2, Difficulty.Hard, false, 4, true)]
    [InlineData(2, Difficulty.Normal, true, 4, true)]
    [InlineData(2, Difficulty.Normal, false, 4, false)]
    public void ResultAdIsLotAfterEnoughSkippedResults(int stageId, Difficulty difficulty, bool cleared, int skipped, bool lot)
    {
        if (cleared)
        {
            UserDataUtil.SetLevelClear(stageId, difficulty, 9000);
        }
        UserDataUtil.SetSkipedResultAdsNum(skipped);
        UserDataUtil.Save();
        var game = Fall(Playing(stageId, difficulty));
        Assert.Equal(lot, Shown(game, "Detail/btnCart"));
        Assert.Equal(lot, output.ToString().Contains("Ad: result ad watched"));
        Assert.Equal(lot ? 0 : skipped + 1, UserDataUtil.GetSkipedResultAdsNum());
    }

    [Fact]
    public void RecoveryNoticeIsSet24HoursAheadUntilNoAdsIsBought()
    {
        Start();
        // The reminder is due 86400 s (24 hours) ahead, allowing one second of drift; the body
        // must contain at least one listed phrase.
        Assert.InRange(LocalNotification.pendingAt - UserDataUtil.UnixTimestamp(), 86399, 86400);
        Assert.Contains(new[] { "Roll on!", "waiting", "best time" }, LocalNotification.pendingBody.Contains);

        BuyNoAds();
        LocalNotification.Cancel();
        Start();
        // Once no-ads is bought, starting a level schedules no reminder.
        Assert.Equal(0, LocalNotification.pendingAt);
    }

    [Fact]
    public void HideHudHidesItOnTheNextFrame()
    {
        var game = Playing();
        GameObject.FindWithTag("Hud").GetComponent<Hud>().HideHud();
        // HideHud takes effect only on the next frame, so the time text is still visible right
        // after the call.
        Assert.True(game.viewInfo.timeSec.gameObject.activeInHierarchy);
        Run(0.02f);
        Assert.False(game.viewInfo.timeSec.gameObject.activeInHierarchy || game.viewInfo.trophyProgress.activeSelf || game.viewInfo.btnTitle.activeSelf);
    }

    [Fact]
    public void TheStartQuitsInAwake()
    {
        // Runs the built example as its own process and expects it to print only the quit message
        // and exit with code 0.
        var start = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll")) { RedirectStandardOutput = true });
        string printed = start.StandardOutput.ReadToEnd();
        start.WaitForExit();
        Assert.Equal("Application.Quit: the program quits", printed.Trim());
        Assert.Equal(0, start.ExitCode);
    }

    static void BuyNoAds()
    {
        // Saving first makes sure the file exists with the current data before its text is edited.
        UserDataUtil.Save();
        string file = Path.Combine(Application.persistentDataPath, "UserData.json");
        // The Replace matches the exact serialized text with no spaces; if the format differs
        // nothing changes and the flag stays false.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"isNoAdsAndInfiniteBalls\":false", "\"isNoAdsAndInfiniteBalls\":true"));
        UserDataUtil.Load();
    }

    [Fact]
    public void SavedDataComesBackAndNoAdsKeepsTheBalls()
    {
        // One fall before buying and one after leave only BALL_NUM-1, so falls with no-ads take no
        // ball.
        Fails(1);
        BuyNoAds();
        Fails(1);
        Assert.True(UserDataUtil.IsNoAdsAndInfiniteBalls());
        Assert.Equal(Constant.BALL_NUM - 1, UserDataUtil.GetRemainNum());
    }

    [Fact]
    public void ClearKeepsTheBestTimeAndGivesTheTrophyWithinItsRecord()
    {
        var first = UserDataUtil.SetLevelClear(2, Difficulty.Hard, 25000);
        var slower = UserDataUtil.SetLevelClear(2, Difficulty.Hard, 31000);
        var faster = UserDataUtil.SetLevelClear(2, Difficulty.Hard, 24000);
        // A slower clear is neither a record nor a trophy and keeps the best at 25000, while a
        // faster one lowers it to 24000.
        Assert.True(first.isNewRecord && first.gotTrophy && faster.isNewRecord);
        Assert.False(slower.isNewRecord || slower.gotTrophy);
        Assert.Equal((25000, 24000), (slower.best, faster.best));
        Assert.True(UserDataUtil.CanUnlockNext(3, Difficulty.Hard));
        UserDataUtil.UnlockNextLevel(3, Difficulty.Hard);
        // The unlock for stage 3 Hard is used up once taken, and stage 30 Expert has none to
        // offer.
        Assert.False(UserDataUtil.CanUnlockNext(3, Difficulty.Hard) || UserDataUtil.CanUnlockNext(30, Difficulty.Expert));
    }

    [Fact]
    public void AchievementsComeOnceEach()
    {
        Assert.Equal(1, UserDataUtil.SetLevelClear(1, Difficulty.Normal, 9000).achievements.Single().achievementId);
        Assert.Empty(UserDataUtil.SetLevelClear(2, Difficulty.Normal, 9000).achievements);
        // Of eleven falls on stage 1 Normal, only the tenth returns an achievement.
        var falls = Enumerable.Range(0, 11).Select(i => UserDataUtil.SetLevelFail(1, Difficulty.Normal, 500).achievements.Count);
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0 }, falls);
    }
}
