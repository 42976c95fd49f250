// Stand-ins for the outside services that the game talks to: the ad network (AdsController),
// the signed-in leaderboards and achievements (SocialWrapper), the device's local notifications
// (LocalNotification) and the device's screen recorder (RecordingManager). Each prints what it does.
using System;
using UnityEngine;

namespace Cloudstoy
{
    public class AdsController : MonoBehaviour
    {
        public enum Placement
        {
            None,
            RecoverBall,
            UnlockLevel,
            Result,
            ResultBanner
        }

        Placement loadedReward = Placement.None;
        bool loadedInterstitial;
        bool completedReward;
        bool completedInterstitial;

        public void Load(Placement placement)
        {
            if (placement == Placement.ResultBanner)
            {
                Debug.Log("Ad: banner shown");
            }
            else if (placement == Placement.Result)
            {
                loadedInterstitial = true;
            }
            else
            {
                loadedReward = placement;
            }
        }

        public bool IsReadyToShowReward()
        {
            return loadedReward != Placement.None;
        }

        public void ShowReward()
        {
            Debug.Log("Ad: reward " + loadedReward + " watched");
            loadedReward = Placement.None;
            completedReward = true;
        }

        public bool IsCompletedReward()
        {
            return completedReward;
        }

        public bool IsRewarded()
        {
            return completedReward;
        }

        public void ShowInterstitial()
        {
            if (loadedInterstitial)
            {
                Debug.Log("Ad: result ad watched");
                loadedInterstitial = false;
                completedInterstitial = true;
            }
        }

        public bool IsCompletedInterstitial()
        {
            return completedInterstitial;
        }

        public void ClearBanner()
        {
            Debug.Log("Ad: banner cleared");
        }
    }

    public class SocialWrapper : MonoBehaviour
    {
        public void ReportScore(int stageId, Enum difficulty, int score)
        {
            Debug.Log(string.Format("Social: score {0} {1} {2}", difficulty, stageId, score));
        }

        public void ReportProgress(int achievementId)
        {
            Debug.Log("Social: achievement " + achievementId);
        }
    }

    public static class LocalNotification
    {
        public static int pendingAt;
        public static string pendingBody;

        public static void Cancel()
        {
            pendingAt = 0;
            pendingBody = null;
        }

        public static void Notify(int at, string title, string body)
        {
            pendingAt = at;
            pendingBody = body;
            Debug.Log(string.Format("Notification at {0}: {1} {2}", at, title, body));
        }
    }
}

public class RecordingManager : MonoBehaviour
{
    bool recording;
    string lastRecording;

    public void StartRecording()
    {
        recording = true;
    }

    public void StopRecording(int stageId, int time, bool cleared)
    {
        if (recording)
        {
            lastRecording = string.Format("stage {0}, {1} ms, {2}", stageId, time, cleared ? "cleared" : "failed");
            recording = false;
        }
    }

    public void PlayLastRecording()
    {
        Debug.Log("Recording: " + (lastRecording ?? "none"));
    }
}
