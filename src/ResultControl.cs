/*
 * Shows the end-of-level panel. Start looks up every widget once by child name and must run before
 * Show or ShowRecovery. Show fills in the cleared or failed details and queues newly earned
 * achievement ids, while ShowRecovery hides the details and shows only the level and the recovery
 * countdown. Update rewrites the countdown each frame from the stored start time. New balls are
 * offered one at a time, and each close click reports the current one through OnNewBallClose and
 * then moves to the next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ResultControl : MonoBehaviour
{
    /// <summary>
    /// Raised with no null check, so a handler must be attached before OnNewBallCloseClick runs; it
    /// receives the ball id, or 0 when the ball is declined.
    /// </summary>
    public event Action<int> OnNewBallClose;
    ViewInfo viewInfo;
    /// <summary>
    /// Unix seconds when ball recovery began; LeftTime counts Constant.RECOVERY_TIME seconds on
    /// from it.
    /// </summary>
    int recoveryTime;
    Queue<int> newBallIds = new Queue<int>();

    void Start()
    {
        Transform detail = transform.Find("Detail");
        viewInfo.detail = detail.gameObject;
        viewInfo.cleared = detail.Find("Cleared").gameObject;
        viewInfo.failed = detail.Find("Failed").gameObject;
        viewInfo.time = detail.Find("Time").GetComponent<Text>();
        viewInfo.best = detail.Find("Best").GetComponent<Text>();
        viewInfo.newRecord = detail.Find("NewRecord").gameObject;
        viewInfo.trophy = detail.Find("Trophy").gameObject;
        viewInfo.remain = detail.Find("Remain").GetComponent<Text>();
        viewInfo.btnUnlockNext = detail.Find("btnUnlockNext").gameObject;
        viewInfo.btnNext = detail.Find("btnNext").gameObject;
        viewInfo.btnCart = detail.Find("btnCart").gameObject;
        viewInfo.level = transform.Find("Level").GetComponent<Text>();
        viewInfo.recoveryTime = transform.Find("RecoveryTime").GetComponent<Text>();
        viewInfo.btnGetFree = transform.Find("btnGetFree").gameObject;
        viewInfo.newBall = transform.Find("NewBall").gameObject;
    }

    void Update()
    {
        int leftTime = LeftTime();
        // For example, 125 s left gives 02:05, and the full 3600 s gives 60:00.
        viewInfo.recoveryTime.text = string.Format("{0:D2}:{1:D2}", leftTime / 60, leftTime % 60);
    }

    public void Show(GameManager.ResultData resultData, int remainNum, int recoveryTime, bool canRecoverByAd, bool canUnlockByAd, bool lotAds)
    {
        this.recoveryTime = recoveryTime;
        viewInfo.detail.SetActive(true);
        viewInfo.level.gameObject.SetActive(false);
        viewInfo.cleared.SetActive(resultData.isCleared);
        viewInfo.failed.SetActive(!resultData.isCleared);
        viewInfo.time.text = FormatTime(resultData.time);
        viewInfo.best.text = FormatTime(resultData.best);
        viewInfo.newRecord.SetActive(resultData.isNewRecord);
        viewInfo.trophy.SetActive(resultData.gotTrophy);
        viewInfo.remain.text = remainNum.ToString();
        viewInfo.recoveryTime.gameObject.SetActive(remainNum <= 0);
        viewInfo.btnGetFree.SetActive(canRecoverByAd);
        viewInfo.btnUnlockNext.SetActive(canUnlockByAd && !resultData.isCleared);
        // Next appears after a clear except on stage 30 in Expert; stage 30 in Hard still offers
        // it.
        viewInfo.btnNext.SetActive(resultData.isCleared && (resultData.stageId < Constant.STAGE_NUM || resultData.difficulty != GameManager.Difficulty.Expert));
        viewInfo.btnCart.SetActive(lotAds);
        // Ids are appended, so a second Show before the queue empties keeps the older ids first.
        foreach (var achievement in resultData.achievements)
        {
            newBallIds.Enqueue(achievement.achievementId);
        }
        ShowNewBall();
    }

    public void ShowRecovery(int recoveryTime, int stageId, GameManager.Difficulty difficulty, bool canTryToday)
    {
        this.recoveryTime = recoveryTime;
        viewInfo.detail.SetActive(false);
        viewInfo.level.gameObject.SetActive(true);
        viewInfo.level.text = string.Format("{0} {1}", difficulty, stageId);
        viewInfo.recoveryTime.gameObject.SetActive(true);
        viewInfo.btnGetFree.SetActive(canTryToday);
    }

    public bool IsRecoveryDone()
    {
        return LeftTime() <= 0;
    }

    public void OnNewBallCloseClick(bool useNewBall)
    {
        // Needs a queued id, since Dequeue throws on an empty queue.
        int ballId = newBallIds.Dequeue();
        OnNewBallClose(useNewBall ? ballId : 0);
        ShowNewBall();
    }

    void ShowNewBall()
    {
        viewInfo.newBall.SetActive(newBallIds.Count > 0);
        if (newBallIds.Count > 0)
        {
            // Peek leaves the id queued for the close click; id 3 loads Player/Player3.
            viewInfo.newBall.GetComponent<MeshRenderer>().material = Resources.Load(string.Format("Player/Player{0}", newBallIds.Peek())) as Material;
        }
    }

    int LeftTime()
    {
        // For example, if recovery began at 1000 and now is 2000: 1000 + 3600 − 2000 = 2600 s; a
        // start of 0 gives a negative value, which is floored to 0.
        return Mathf.Max(recoveryTime + Constant.RECOVERY_TIME - UserDataUtil.UnixTimestamp(), 0);
    }

    string FormatTime(int time)
    {
        // Converts milliseconds to seconds: 12345 gives 12.345 and 5 gives 0.005.
        return string.Format("{0}.{1:D3}", time / 1000, time % 1000);
    }

    struct ViewInfo
    {
        public GameObject detail;
        public GameObject cleared;
        public GameObject failed;
        public Text time;
        public Text best;
        public GameObject newRecord;
        public GameObject trophy;
        public Text remain;
        public GameObject btnUnlockNext;
        public GameObject btnNext;
        public GameObject btnCart;
        public Text level;
        public Text recoveryTime;
        public GameObject btnGetFree;
        public GameObject newBall;
    }
}
