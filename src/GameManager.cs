/*
 * Runs one play attempt of a tilt-ball stage as a state machine, from the camera opening and the
 * flat-device check, through timed play, to clear or death, the result screen with ads, and ball
 * recovery. Start builds the stage from the static queryStageId and queryDifficulty, caches scene
 * objects in viewInfo and scriptInfo, then enters WaitingToOpening, or Recovery when no balls
 * remain. ChangeState runs exit and entry actions once per transition, and Update polls timers,
 * flags set by UI callbacks and ad status to decide the next state. Leaving a stage reloads a
 * scene, so the only state carried across reloads is the static query fields and what UserDataUtil
 * saves.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Cloudstoy;
using System;

public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Threshold for the skipped-attempt counter: LotShouldShowAds allows a result ad only once the
    /// counter has reached 4.
    /// </summary>
    private const int MIN_SKIP_RESULT_ADS_NUM = 4;
    /// <summary>
    /// Trophy target for this stage and difficulty, read in Start and passed with the elapsed time
    /// to the trophy bar every playing frame.
    /// </summary>
    private int trophyTime = 0;
    public const int FIX_WIDTH = 1136;
    public const int FIX_HEIGHT = 640;
    /// <summary>
    /// Current state; it starts as None, so the first ChangeState from Start always runs its entry
    /// actions.
    /// </summary>
    private GameState state;
    /// <summary>
    /// Elapsed play time in milliseconds, capped at MAX_ELAPSED_TIME.
    /// </summary>
    private int elapsedTimeCounter;
    /// <summary>
    /// Seconds spent in the current state, shared by the opening delay, the clear and death delays
    /// and the flat-device debounce; each of those states resets it on entry.
    /// </summary>
    private float waitTime;
    public ViewInfo viewInfo;
    private ScriptInfo scriptInfo;
    private bool isDisplayClicked;
    private bool isStartClicked;
    private bool isGetFreeClicked;
    private bool isGoCartClicked;
    private bool isTitleClicked;
    public AudioClip m_NormalBgm;
    public AudioClip m_HardBgm;
    public AudioClip m_ExpertBgm;
    public AudioClip m_ClearBgm;
    public float m_NormalBgmVolume = 1.0f;
    public float m_HardBgmVolume = 1.0f;
    public float m_ExpertBgmVolume = 1.0f;
    private float m_ClearBgmVolume = 0.2f;
    /// <summary>
    /// Cap for elapsedTimeCounter in milliseconds, so the shown seconds never exceed 99.
    /// </summary>
    private const int MAX_ELAPSED_TIME = 99999;

    private bool isFlat;
    /// <summary>
    /// Static so they survive scene reloads; OnNextClick writes them before reloading, and Start
    /// reads them in the Level scene.
    /// </summary>
    public static int queryStageId = 0;
    public static Difficulty queryDifficulty = Difficulty.Normal;
    private int stageId = 0;
    private Difficulty m_Difficulty = Difficulty.Normal;

    /// <summary>
    /// Rewarded ad loaded for this attempt; Result uses it to decide which reward button is
    /// offered.
    /// </summary>
    private AdsController.Placement m_RequiredRewardPlacement = AdsController.Placement.None;
    private ResultData resultData;

    /// <summary>
    /// Copied from m_bLotResultAds only on death, so after a clear ResultAds moves straight to
    /// Result.
    /// </summary>
    private bool m_bShowingResultAds = false;
    /// <summary>
    /// Set on each WaitingToOpening entry by LotShouldShowAds.
    /// </summary>
    private bool m_bLotResultAds = false;

    /// <summary>
    /// Last second written to the timer text, so the text changes only when the whole second
    /// changes.
    /// </summary>
    int lastTimeSec = 0;

    static GameManager instance;
    string Str() 
    {
        return Application.identifier;
    }
    string _Str()
    {
        Byte[] base64String = Convert.FromBase64String(""); return Encoding.UTF8.GetString(base64String);
    }
    void Go()
    {
        Application.Quit();
    }
    public enum Difficulty
    {
        Normal = 1,
        Hard,
        Expert
    }

    enum RewardResult
    {
        None,
        Success,
        Failed
    }

    /// <summary>
    /// Registers this instance for GetInstance and ties rendering to vsync at 60 frames per second.
    /// Before that it compares Str with _Str and calls Go, which quits the application, when they
    /// differ.
    /// </summary>
    void Awake()
    {

        if (Str() != _Str())
        {
            Go();
        }

        instance = this;
        QualitySettings.vSyncCount = 1;
        Application.targetFrameRate = 60;
    }

    /// <summary>
    /// Outcome of one attempt handed to the result screen. Clear and Dead replace it with the
    /// object returned by UserDataUtil, and achievements is left unset by this constructor.
    /// </summary>
    public class ResultData
    {
        public int stageId;
        public Difficulty difficulty;
        public int time;
        public int best;
        public bool isCleared;
        public bool isNewRecord;
        public bool gotTrophy;
        public List<UserDataUtil.UserAchievement> achievements;

        public ResultData(int _stageId, Difficulty _difficulty)
        {
            stageId = _stageId;
            difficulty = _difficulty;
            time = 0;
            best = 0;
            isCleared = false;
            isNewRecord = false;
            gotTrophy = false;
        }
    }

    float fixedDeltaTime;
    public static GameManager GetInstance()
    {
        return instance;
    }

    /// <summary>
    /// Restores the fixed time step saved in Start, so changes made during the stage do not leak
    /// into the next scene, and removes any banner ad.
    /// </summary>
    void OnDestroy()
    {
        Time.fixedDeltaTime = fixedDeltaTime;

        SingletonManager.AdsController.ClearBanner();
    }

    /// <summary>
    /// In the Level scene this builds the stage from the query fields. Example: stageId 3 loads
    /// "Stage/Level03" and "Stage/LevelConfig03". It then reskins renderers for the difficulty and
    /// picks the matching BGM. In other scenes the stage is found by tag, stageId stays 0 and no
    /// BGM clip is chosen. Input stays paused until WaitingToStart.
    /// </summary>
    void Start()
    {
        fixedDeltaTime = Time.fixedDeltaTime;

        UserDataUtil.Load();
        // Physics stays off through the opening so the ball cannot roll before the player starts;
        // WaitingToStart turns it back on.
        SetPhysicsEnabled(false);
        viewInfo = new ViewInfo();
        viewInfo.player = GameObject.FindWithTag("Player");
        viewInfo.timeSec = GameObject.FindWithTag("TimeSec").GetComponent<Text>();
        viewInfo.mainCamera = Camera.main;
        viewInfo.tapToStart = GameObject.FindWithTag("TapToStart");
        viewInfo.flatNotify = GameObject.FindWithTag("FlatNotify");
        viewInfo.hud = GameObject.FindWithTag("Hud");
        viewInfo.result = GameObject.FindWithTag("Result");
        viewInfo.btnTitle = GameObject.FindWithTag("btnTitle");
        viewInfo.trophyProgress = GameObject.FindWithTag("TrophyProgress");

        AudioClip bgmAudioClip = null;
        float bgmVolume = 1.0f;


        if (SceneManager.GetActiveScene().name == "Level")
        {
            stageId = queryStageId;
            m_Difficulty = queryDifficulty;

            var stage = Resources.Load(string.Format("Stage/Level{0:D2}", stageId)) as GameObject;
            viewInfo.stage = GameObject.Instantiate(stage);
            viewInfo.stageContainer = viewInfo.stage.transform.Find("container").gameObject;

            var stageConfigPrefab = Resources.Load(string.Format("Stage/LevelConfig{0:D2}", stageId)) as GameObject;
            GameObject stageConfigObj = Instantiate(stageConfigPrefab);

            Material stageMaterial;
            Material floorMaterial;
            Material objectMaterial;
            Material flatMaterial;
            Material skyboxMaterial;
            // Hard and Expert both give the player the expert physic material. Expert also turns
            // the stage container and the config object by -45 degrees around the vertical axis,
            // which keeps the camera path from the config aligned with the stage.
            switch (queryDifficulty)
            {
                default:
                case Difficulty.Normal:
                    stageMaterial = Resources.Load("Material/Normal") as Material;
                    floorMaterial = Resources.Load("Material/NormalSimple") as Material;
                    objectMaterial = Resources.Load("Material/NormalObject") as Material;
                    flatMaterial = Resources.Load("Material/NormalFlat") as Material;
                    skyboxMaterial = Resources.Load("Material/SkyboxNormal") as Material;
                    bgmAudioClip = m_NormalBgm;
                    bgmVolume = m_NormalBgmVolume;
                    break;
                case Difficulty.Hard:
                    stageMaterial = Resources.Load("Material/Hard") as Material;
                    floorMaterial = Resources.Load("Material/HardSimple") as Material;
                    objectMaterial = Resources.Load("Material/HardObject") as Material;
                    flatMaterial = Resources.Load("Material/HardFlat") as Material;
                    skyboxMaterial = Resources.Load("Material/SkyboxHard") as Material;
                    viewInfo.player.GetComponent<Collider>().material = Resources.Load("Material/PhysicMaterialExpert") as PhysicMaterial;
                    bgmAudioClip = m_HardBgm;
                    bgmVolume = m_HardBgmVolume;
                    break;
                case Difficulty.Expert:
                    stageMaterial = Resources.Load("Material/Expert") as Material;
                    floorMaterial = Resources.Load("Material/ExpertSimple") as Material;
                    objectMaterial = Resources.Load("Material/ExpertObject") as Material;
                    flatMaterial = Resources.Load("Material/ExpertFlat") as Material;
                    skyboxMaterial = Resources.Load("Material/SkyboxExpert") as Material;
                    viewInfo.player.GetComponent<Collider>().material = Resources.Load("Material/PhysicMaterialExpert") as PhysicMaterial;
                    viewInfo.stageContainer.transform.rotation = Quaternion.Euler(0, -45, 0);
                    stageConfigObj.transform.rotation = Quaternion.Euler(0, -45, 0);
                    bgmAudioClip = m_ExpertBgm;
                    bgmVolume = m_ExpertBgmVolume;
                    break;
            }

            // Stage meshes are authored with the Normal materials; names containing NormalSimple,
            // NormalObject or NormalFlat map to the floor, object and flat variants of the chosen
            // difficulty, and every other renderer gets the general stage material.
            foreach (MeshRenderer renderer in viewInfo.stage.GetComponentsInChildren<MeshRenderer>())
            {
                if (renderer.material.name.Contains("NormalSimple"))
                {
                    renderer.material = floorMaterial;
                }
                else if (renderer.material.name.Contains("NormalObject"))
                {
                    renderer.material = objectMaterial;
                }
                else if (renderer.material.name.Contains("NormalFlat"))
                {
                    renderer.material = flatMaterial;
                }
                else
                {
                    renderer.material = stageMaterial;
                }
            }
            RenderSettings.skybox = skyboxMaterial;

            // The player's chosen ball id selects a material such as "Player/Player2", applied to
            // every mesh renderer under the player.
            int ballId = UserDataUtil.GetBallId();
            Material playerMaterial = Resources.Load(string.Format("Player/Player{0}", ballId)) as Material;
            MeshRenderer[] playerRenderers = viewInfo.player.GetComponentsInChildren<MeshRenderer>();
            for (int i = 0; i < playerRenderers.Length; i++)
            {
                playerRenderers[i].material = playerMaterial;
            }
        }
        else
        {
            viewInfo.stage = GameObject.FindWithTag("Stage");
        }
        viewInfo.deadBox = GameObject.FindWithTag("DeadBox").GetComponent<Collider>();

        scriptInfo.goal = GameObject.FindWithTag("Goal").GetComponent<Goal>();
        scriptInfo.cameraControl = viewInfo.mainCamera.GetComponent<CameraControl>();
        scriptInfo.inputManager = GetComponent<InputManager>();
        scriptInfo.resultControl = viewInfo.result.GetComponent<ResultControl>();
        scriptInfo.playerControl = viewInfo.player.GetComponent<PlayerControl>();
        scriptInfo.trophyControl = viewInfo.trophyProgress.GetComponent<TrophyControl>();
        scriptInfo.recordingManager = GetComponent<RecordingManager>();
        scriptInfo.inputManager.Pause();

        // The result screen reports a newly unlocked ball through this event, and OnNewBallClose
        // stores it.
        scriptInfo.resultControl.OnNewBallClose += OnNewBallClose;

        trophyTime = Constant.GetTrophyRecord(stageId, m_Difficulty);

        isTitleClicked = false;
        isDisplayClicked = false;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        lastTimeSec = 0;

        scriptInfo.stageConfig = GameObject.FindWithTag("StageConfig").GetComponent<StageConfig>();

        scriptInfo.cameraControl.lookPath = scriptInfo.stageConfig.GetLookPath();
        scriptInfo.cameraControl.lookTarget = scriptInfo.stageConfig.GetLookTarget();

        // The clip is restarted only when a different one is playing, so a retry of the same stage
        // continues the music without a restart.
        if(!SingletonManager.SoundManagerInstance.IsPlayingSameAudioClip(bgmAudioClip))
        {
            SingletonManager.SoundManagerInstance.PlayBgm(bgmAudioClip,true,bgmVolume);
        }

        var localizeText = viewInfo.flatNotify.GetComponentInChildren<Text>();
        SingletonManager.LocalizationManagerInstance.SetTextStyle(localizeText);
        localizeText.text = SingletonManager.LocalizationManagerInstance.GetLocalizedValue("game-flat_notify");
        // With no balls left the attempt is skipped and the recovery screen is shown instead.
        if (UserDataUtil.GetRemainNum() <= 0)
        {
            ChangeState(GameState.Recovery);
        }
        else
        {
            ChangeState(GameState.WaitingToOpening);
        }
    }

    /// <summary>
    /// Returns at once when nextState equals the current state, so entry actions never run twice in
    /// a row. Leaving Dead or Clear stops the recording and passes whether the stage was cleared.
    /// Some entries, GetFree and UnlockNext, may call ChangeState again at once.
    /// </summary>
    void ChangeState(GameState nextState)
    {
        if (state == nextState)
        {
            return;
        }

        switch (state)
        {
            case GameState.Dead:
                scriptInfo.recordingManager.StopRecording(stageId, elapsedTimeCounter, false);
                break;
            case GameState.Clear:
                scriptInfo.recordingManager.StopRecording(stageId, elapsedTimeCounter, true);
                break;
        }

        state = nextState;
        switch (state)
        {
            case GameState.WaitingToOpening:
                viewInfo.btnTitle.SetActive(true);
                viewInfo.tapToStart.SetActive(false);
                viewInfo.flatNotify.SetActive(false);
                viewInfo.hud.SetActive(true);
                viewInfo.result.SetActive(false);
                viewInfo.trophyProgress.SetActive(false);

                // On the last ball (remain <= 1) only the recover-ball reward is preloaded.
                // Otherwise an unlock-level reward is preloaded when the next stage can be
                // unlocked, and the result ad is chosen by lot.
                m_bLotResultAds = false;
                m_RequiredRewardPlacement = AdsController.Placement.None;
                if (UserDataUtil.GetRemainNum() <= 1)
                {
                    m_RequiredRewardPlacement = AdsController.Placement.RecoverBall;
                    SingletonManager.AdsController.Load(m_RequiredRewardPlacement);
                }
                else
                {
                    if (UserDataUtil.CanUnlockNext(stageId, m_Difficulty))
                    {
                        m_RequiredRewardPlacement = AdsController.Placement.UnlockLevel;
                        SingletonManager.AdsController.Load(m_RequiredRewardPlacement);
                    }

                    int skipedResultAdsNum = UserDataUtil.GetSkipedResultAdsNum();
                    m_bLotResultAds = LotShouldShowAds(skipedResultAdsNum);
                    if (m_bLotResultAds)
                    {
                        SingletonManager.AdsController.Load(AdsController.Placement.Result);
                    }
                }

                // Every started attempt counts as a skipped result ad; GoToTitleScene takes one
                // back if the player leaves before playing, and a watched ad resets the counter to
                // 0.
                UserDataUtil.SetSkipedResultAdsNum(UserDataUtil.GetSkipedResultAdsNum() + 1);
                UserDataUtil.UpdateLastPlayedAt();
                // Pushes the recovery reminder one day past the latest attempt.
                ScheduleRecoveryNotification();
                UserDataUtil.Save();
                waitTime = 0.0f;
                break;
            case GameState.Opening:
                isDisplayClicked = false;
                scriptInfo.cameraControl.PlayOpening(scriptInfo.stageConfig.OpeneingTime);
                break;
            case GameState.WaitingToStart:
                // If the device is already flat the start timer runs at once; otherwise the tilt
                // notice is shown until UpdateStateWaitingToStart sees it flat.
                if (scriptInfo.inputManager.IsFlat())
                {
                    isFlat = true;
                }
                else
                {
                    viewInfo.flatNotify.SetActive(true);
                    isFlat = false;
                }
                SetPhysicsEnabled(true);
                scriptInfo.inputManager.Resume();
                isStartClicked = false;
                isDisplayClicked = false;

                isTitleClicked = false;
                waitTime = 0.0f;
                break;
            case GameState.Playing:
                viewInfo.btnTitle.SetActive(false);
                viewInfo.trophyProgress.SetActive(true);
                // A fresh ResultData is made for each attempt with zero time and nothing achieved.
                resultData = new ResultData(stageId, m_Difficulty);
                scriptInfo.goal.Reset();
                viewInfo.player.GetComponent<Rigidbody>().isKinematic = false;
                scriptInfo.playerControl.Play();
                scriptInfo.recordingManager.StartRecording();
                break;
            case GameState.Clear:
                Handheld.Vibrate();
                // Hard keeps its own BGM on clear, and the other difficulties switch to the clear
                // clip at 0.2 volume.
                if(m_Difficulty != Difficulty.Hard)
                {
                    SingletonManager.SoundManagerInstance.PlayBgm(m_ClearBgm,true,m_ClearBgmVolume);
                }
                // Records the clear with the elapsed milliseconds and takes the returned result
                // for the result screen; each achievement it lists is reported to the social
                // service.
                resultData = UserDataUtil.SetLevelClear(stageId, m_Difficulty, elapsedTimeCounter);
                SingletonManager.SocialWrapperInstance.ReportScore(stageId, m_Difficulty, elapsedTimeCounter);
                foreach (var achievement in resultData.achievements)
                {
                    SingletonManager.SocialWrapperInstance.ReportProgress(achievement.achievementId);
                }
                waitTime = 0.0f;
                break;
            case GameState.Dead:
                // The interstitial is requested at the moment of death, and ResultAds waits for it
                // only when this attempt won the ad lot.
                SingletonManager.AdsController.ShowInterstitial();
                m_bShowingResultAds = m_bLotResultAds;
                viewInfo.player.GetComponent<Rigidbody>().isKinematic = true;
                scriptInfo.inputManager.Pause();
                SingletonManager.SoundManagerInstance.StopBgmWithFadeout();
                resultData = UserDataUtil.SetLevelFail(stageId, m_Difficulty, elapsedTimeCounter);
                foreach (var achievement in resultData.achievements)
                {
                    SingletonManager.SocialWrapperInstance.ReportProgress(achievement.achievementId);
                }
                waitTime = 0.0f;
                break;
            case GameState.ResultAds:
                UserDataUtil.Save();
                break;
            case GameState.Result:
                scriptInfo.playerControl.Stop();
                viewInfo.hud.SetActive(false);
                viewInfo.result.SetActive(true);
                // Reward buttons are enabled only when the preloaded placement matches and an ad
                // is ready, so recover-ball and unlock-level are never both offered.
                scriptInfo.resultControl.Show(
                  resultData,
                  UserDataUtil.GetRemainNum(),
                  UserDataUtil.GetRecoveryTime(),
                  m_RequiredRewardPlacement == AdsController.Placement.RecoverBall && SingletonManager.AdsController.IsReadyToShowReward(),
                  m_RequiredRewardPlacement == AdsController.Placement.UnlockLevel && SingletonManager.AdsController.IsReadyToShowReward(),
                  m_bLotResultAds
                );
                SingletonManager.AdsController.Load(AdsController.Placement.ResultBanner);
                break;
            case GameState.Recovery:
                // Without balls left, canTryToday turns false only when a stored recovery time
                // exists and GetRecoveryLeftTime(-1) returns zero or less. When no recovery time
                // is stored, the current timestamp is saved as the start of recovery.
                bool canTryToday = true;
                if (UserDataUtil.GetRemainNum() <= 0)
                {
                    if (UserDataUtil.HasRecoveryTime())
                    {
                        if (UserDataUtil.GetRecoveryLeftTime(-1) <= 0)
                        {
                            canTryToday = false;
                        }
                    }
                    else
                    {
                        UserDataUtil.SetRecoverTime(UserDataUtil.UnixTimestamp());
                        UserDataUtil.Save();
                    }
                }

                if (canTryToday)
                {
                    m_RequiredRewardPlacement = AdsController.Placement.RecoverBall;
                    SingletonManager.AdsController.Load(m_RequiredRewardPlacement);
                }

                viewInfo.tapToStart.SetActive(false);
                viewInfo.flatNotify.SetActive(false);
                viewInfo.hud.SetActive(false);
                viewInfo.result.SetActive(true);
                scriptInfo.resultControl.ShowRecovery(
                  UserDataUtil.GetRecoveryTime(),
                  stageId,
                  m_Difficulty,
                  canTryToday
                );
                isGetFreeClicked = false;
                isGoCartClicked = false;
                break;
            // Falls back to Recovery when no reward ad is ready, and that entry reloads the
            // recover-ball ad when allowed.
            case GameState.GetFree:
                if (SingletonManager.AdsController.IsReadyToShowReward())
                {
                    SingletonManager.AdsController.ShowReward();
                }
                else
                {
                    ChangeState(GameState.Recovery);
                }
                break;
            // Falls back to None when no reward ad is ready; None has no Update handling, so the
            // screen stays as it is.
            case GameState.UnlockNext:
                if (SingletonManager.AdsController.IsReadyToShowReward())
                {
                    SingletonManager.AdsController.ShowReward();
                }
                else
                {
                    ChangeState(GameState.None);
                }
                break;
        }
    }

    void Update()
    {
        // Escape, including the Android back button, goes through GoToTitleScene, which ignores it
        // in the states where leaving is blocked.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            GoToTitleScene();
            return;
        }

        switch (state)
        {
            case GameState.WaitingToOpening:
                // About 0.2 seconds pass before the opening camera starts.
                if (waitTime <= 0.2f)
                {
                    waitTime += Time.deltaTime;
                }
                else
                {
                    ChangeState(GameState.Opening);
                }

                break;
            case GameState.Opening:
                UpdateStateOpening();
                break;
            case GameState.WaitingToStart:
                UpdateStateWaitingToStart();
                break;
            case GameState.Playing:
                UpdateStatePlaying();
                break;
            case GameState.Clear:
                // Clear and Dead both wait a little over 0.1 seconds before ResultAds.
                if (waitTime > 0.1f)
                {
                    ChangeState(GameState.ResultAds);
                }
                waitTime += Time.deltaTime;
                break;
            case GameState.Dead:
                if (waitTime > 0.1f)
                {
                    ChangeState(GameState.ResultAds);
                }
                waitTime += Time.deltaTime;
                break;
            case GameState.ResultAds:
                // Without a lotted ad the result is shown at once; with one, the state is held
                // until the interstitial completes, and a completed ad resets the skip counter.
                if (!m_bShowingResultAds)
                {
                    ChangeState(GameState.Result);
                    return;
                }
                if (SingletonManager.AdsController.IsCompletedInterstitial())
                {
                    UserDataUtil.SetSkipedResultAdsNum(0);
                    UserDataUtil.Save();
                    ChangeState(GameState.Result);
                    return;
                }
                break;
            case GameState.Result:
            case GameState.Recovery:
                // Button flags are polled in this order: free ball, then cart, then finished
                // recovery. The cart path sets a static flag on TitleManager before loading the
                // title scene.
                if (isGetFreeClicked)
                {
                    ChangeState(GameState.GetFree);
                    break;
                }
                if (isGoCartClicked)
                {
                    TitleManager.doShowCart = true;
                    SceneManager.LoadScene("Scene/Title");
                    ChangeState(GameState.None);
                    break;
                }
                if (state == GameState.Recovery && scriptInfo.resultControl.IsRecoveryDone())
                {
                    UserDataUtil.RecoveryBall();
                    UserDataUtil.Save();
                    ChangeState(GameState.None);
                    break;
                }
                break;
            case GameState.GetFree:
                // Whether or not the ad rewarded, control returns to Recovery, which resets the
                // click flags; a rewarded ad also grants a ball.
                if (SingletonManager.AdsController.IsCompletedReward())
                {
                    if (SingletonManager.AdsController.IsRewarded())
                    {
                        UserDataUtil.RecoveryBall();
                        UserDataUtil.SetSkipedResultAdsNum(0);
                        UserDataUtil.Save();
                    }
                    ChangeState(GameState.Recovery);
                }
                break;
            case GameState.UnlockNext:
                if (SingletonManager.AdsController.IsCompletedReward())
                {
                    // On a reward the next level is unlocked and OnNextClick reloads into it; None
                    // is then set so this block does not run again while the reload is pending.
                    if (SingletonManager.AdsController.IsRewarded())
                    {
                        UserDataUtil.UnlockNextLevel(stageId, m_Difficulty);
                        UserDataUtil.SetSkipedResultAdsNum(0);
                        UserDataUtil.Save();
                        OnNextClick();
                    }
                    ChangeState(GameState.None);
                }
                break;
        }
    }

    /// <summary>
    /// Does nothing after a title click because the title scene is already loading. A tap skips the
    /// rest of the camera opening.
    /// </summary>
    void UpdateStateOpening()
    {
        if (isTitleClicked)
        {
            return;
        }

        if (scriptInfo.cameraControl.IsOpeningCompleted())
        {
            ChangeState(GameState.WaitingToStart);
            return;
        }

        if (isDisplayClicked)
        {
            scriptInfo.cameraControl.ForceCompleteOpening();
            ChangeState(GameState.WaitingToStart);
        }
    }

    /// <summary>
    /// The device must stay flat for more than 0.1 seconds before play starts. Any tilt shows the
    /// notice and restarts the timer, and regaining flatness also restarts it once more than 0.1
    /// seconds have passed since the tilt. A start click skips the wait.
    /// </summary>
    void UpdateStateWaitingToStart()
    {
        if (isTitleClicked)
        {
            return;
        }

        if (isFlat == false && scriptInfo.inputManager.IsFlat() && waitTime > 0.1f)
        {
            viewInfo.flatNotify.SetActive(false);
            waitTime = 0.0f;
            isFlat = true;

        }
        else if (isFlat == true && scriptInfo.inputManager.IsFlat() == false)
        {
            viewInfo.flatNotify.SetActive(true);
            waitTime = 0.0f;
            isFlat = false;
        }

        if (isFlat && waitTime > 0.1f)
        {
            isStartClicked = true;
        }

        if (isStartClicked)
        {
            viewInfo.flatNotify.SetActive(false);
            ChangeState(GameState.Playing);
        }

        waitTime += Time.deltaTime;
    }

    void UpdateStatePlaying()
    {
        // Each frame adds its duration floored to whole milliseconds. Example: a 16.7 ms frame
        // adds 16.
        elapsedTimeCounter += Mathf.FloorToInt(Time.deltaTime * 1000);

        if (elapsedTimeCounter >= MAX_ELAPSED_TIME)
        {
            elapsedTimeCounter = MAX_ELAPSED_TIME;
        }

        // The goal is checked before death, so a frame where both hold counts as a clear.
        if (scriptInfo.goal.IsPlayerDetected())
        {
            ChangeState(GameState.Clear);
        }
        else if (IsDead())
        {
            ChangeState(GameState.Dead);
        }

        // Example: 1534 ms gives sec 1, so "1" is written once and kept until 2000 ms.
        int sec = elapsedTimeCounter / 1000;

        if (lastTimeSec != sec)
        {
            viewInfo.timeSec.text = sec.ToString();
            lastTimeSec = sec;
        }

        scriptInfo.trophyControl.SetTime(elapsedTimeCounter, trophyTime);

    }

    /// <summary>
    /// The player counts as dead once its position leaves the axis-aligned bounds of the dead-box
    /// collider.
    /// </summary>
    public bool IsDead()
    {
        return viewInfo.deadBox.bounds.Contains(viewInfo.player.transform.position) == false;
    }

    public void OnDisplayClick()
    {
        isDisplayClicked = true;
    }

    public void OnStartClick()
    {
        isStartClicked = true;
    }

    /// <summary>
    /// Reloads the current scene; the static query fields are unchanged, so the same stage and
    /// difficulty load again.
    /// </summary>
    public void OnRetryClick()
    {
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }

    public void OnTryClick()
    {
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }

    /// <summary>
    /// Leaving is blocked while playing, while waiting on the result ad and while a reward ad runs.
    /// Before play starts, the skip count added on WaitingToOpening is taken back, clamped at 0, so
    /// an aborted attempt does not move the ad lot.
    /// </summary>
    public void GoToTitleScene()
    {
        if (state == GameState.Playing ||
            state == GameState.ResultAds ||
            state == GameState.GetFree)
        {
            return;
        }

        if (state == GameState.WaitingToOpening ||
            state == GameState.Opening ||
            state == GameState.WaitingToStart)
        {
            UserDataUtil.SetSkipedResultAdsNum(Mathf.Max(UserDataUtil.GetSkipedResultAdsNum() - 1, 0));
            UserDataUtil.Save();
        }

        isTitleClicked = true;
        SceneManager.LoadScene("Scene/Title");
    }

    public void OnGetFreeClick()
    {
        isGetFreeClicked = true;
    }

    public void OnGoCartClick()
    {
        isGoCartClicked = true;
    }

    public void OnReplayClick()
    {
        scriptInfo.recordingManager.PlayLastRecording();
    }

    void SetPhysicsEnabled(bool flg)
    {
        Physics.autoSimulation = flg;
    }

    /// <summary>
    /// Never shows ads for the no-ads purchase. Otherwise an ad needs at least
    /// MIN_SKIP_RESULT_ADS_NUM skipped attempts on a cleared stage, a stage above 5, or Hard and
    /// Expert. Uncleared Normal stages 1 to 5 never get one. Example: Normal stage 3, not cleared,
    /// with 7 skips returns false.
    /// </summary>
    bool LotShouldShowAds(int skippedAdsNum)
    {
        if (UserDataUtil.IsNoAdsAndInfiniteBalls())
        {
            return false;
        }

        if (UserDataUtil.IsCleared(stageId))
        {
            return skippedAdsNum >= MIN_SKIP_RESULT_ADS_NUM;
        }

        if (stageId > 5)
        {
            return skippedAdsNum >= MIN_SKIP_RESULT_ADS_NUM;
        }

        if (m_Difficulty != Difficulty.Normal)
        {
            return skippedAdsNum >= MIN_SKIP_RESULT_ADS_NUM;
        }

        return false;
    }

    public void OnUnlockNextClick()
    {
        ChangeState(GameState.UnlockNext);
    }

    /// <summary>
    /// Moves to the next stage and reloads. After the last stage it wraps to stage 1 of the next
    /// difficulty. Example: Normal at STAGE_NUM becomes Hard stage 1.
    /// </summary>
    public void OnNextClick()
    {
        int nextStageId = stageId;
        Difficulty nextDifficulty = m_Difficulty;

        if (nextStageId >= Constant.STAGE_NUM)
        {
            nextStageId = 1;
            nextDifficulty = nextDifficulty + 1;
        }
        else
        {
            nextStageId += 1;
        }

        queryStageId = nextStageId;
        queryDifficulty = nextDifficulty;

        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }

    /// <summary>
    /// Only positive ids are stored, so zero or negative values keep the current ball.
    /// </summary>
    public void OnNewBallClose(int ballId)
    {
        if (ballId > 0)
        {
            UserDataUtil.SetBallId(ballId);
        }
    }

    /// <summary>
    /// Replaces any pending reminder with one 86400 seconds, one day, after now. The text is a
    /// random localized message framed on both ends by the same three random ball symbols. Nothing
    /// is scheduled for the no-ads purchase.
    /// </summary>
    void ScheduleRecoveryNotification()
    {
        if (UserDataUtil.IsNoAdsAndInfiniteBalls())
        {
            return;
        }

        string[] randomized = {
            SingletonManager.LocalizationManagerInstance.GetLocalizedValue("notification-recovery-1"),
            SingletonManager.LocalizationManagerInstance.GetLocalizedValue("notification-recovery-2"),
            SingletonManager.LocalizationManagerInstance.GetLocalizedValue("notification-recovery-3"),
        };

        string[] symbols = {
            "⚽", "⚾", "⚪", "⚫", "🏀", "🏐", "🏈", "🏉", "🎾", "🎱", "🔮", "🔴", "🔵"
        };

        string headingAndTail = string.Empty;
        for (int i = 0; i < 3; i++)
        {
            headingAndTail += symbols[UnityEngine.Random.Range(0, symbols.Length)];
        }

        string body = headingAndTail + randomized[UnityEngine.Random.Range(0, randomized.Length)] + headingAndTail;

        LocalNotification.Cancel();

        int at = UserDataUtil.UnixTimestamp() + 86400;
        Debug.Log(at);
        Debug.Log(body);
        LocalNotification.Notify(at, "Play TENKYU!", body);
    }

    /// <summary>
    /// Script components cached in Start; scriptInfo is a field, not a property, so its members can
    /// be assigned in place.
    /// </summary>
    [System.Serializable]
    struct ScriptInfo
    {
        public CameraControl cameraControl;
        public InputManager inputManager;
        public Goal goal;
        public ResultControl resultControl;
        public PlayerControl playerControl;
        public TrophyControl trophyControl;
        public RecordingManager recordingManager;
        public StageConfig stageConfig;
    }

    /// <summary>
    /// Scene objects cached by tag in Start; a missing tag makes Start throw when it reads a
    /// component from the object.
    /// </summary>
    public struct ViewInfo
    {
        public Text timeSec;
        public Text timeCommna1;
        public Camera mainCamera;
        public GameObject tapToStart;
        public GameObject flatNotify;
        public GameObject player;
        public GameObject stage;
        public GameObject stageContainer;
        public GameObject hud;
        public GameObject result;
        public Collider deadBox;
        public GameObject btnTitle;
        public GameObject trophyProgress;
    }

    public enum GameState
    {
        None,
        WaitingToOpening,
        Opening,
        WaitingToStart,
        Playing,
        Clear,
        Dead,
        ResultAds,
        Result,
        Recovery,
        GetFree,
        Sreenshot,
        UnlockNext
    }
}
