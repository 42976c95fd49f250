/*
 * Holds the player's save data in one static UserData, which is read from and written to a JSON
 * file in the persistent data folder. Load must run before the accessors, because they all read
 * that field. SetBallId saves at once; the other setters change memory only until Save is called.
 * Level maps a stage and difficulty to an index into bestTimes, and SetLevelClear and SetLevelFail
 * update the data and build the result along with any achievements newly earned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class UserDataUtil
{
    [Serializable]
    public class UserAchievement
    {
        public int achievementId;
    }

    [Serializable]
    public class UserData
    {
        public int ballId = 0;
        public int remainNum = Constant.BALL_NUM;
        /// <summary>
        /// Unix seconds when the last ball was lost; 0 means no recovery is running.
        /// </summary>
        public int recoveryTime = 0;
        public int skipedResultAdsNum = 0;
        public int lastPlayedAt = 0;
        /// <summary>
        /// Levels with an index below this are open, so a value of 1 opens only level 0.
        /// </summary>
        public int unlockedNum = 1;
        /// <summary>
        /// Best time in ms for each level index; 0 means the level is not cleared yet.
        /// </summary>
        public int[] bestTimes = new int[Constant.LEVEL_NUM];
        public int failNum = 0;
        public List<int> achievementIds = new List<int>();
        public bool isNoAdsAndInfiniteBalls = false;
    }

    static UserData data;

    static string FilePath()
    {
        return Path.Combine(Application.persistentDataPath, "UserData.json");
    }

    public static void Load()
    {
        // With no file the defaults are used; fields missing from the file also keep their
        // defaults.
        data = File.Exists(FilePath()) ? JsonUtility.FromJson<UserData>(File.ReadAllText(FilePath())) : new UserData();
    }

    public static void Save()
    {
        File.WriteAllText(FilePath(), JsonUtility.ToJson(data));
    }

    public static int GetBallId()
    {
        return data.ballId;
    }

    public static void SetBallId(int ballId)
    {
        data.ballId = ballId;
        Save();
    }

    public static int GetRemainNum()
    {
        return data.remainNum;
    }

    public static void RecoveryBall()
    {
        data.remainNum = Constant.BALL_NUM;
        data.recoveryTime = 0;
    }

    public static void SetRecoverTime(int time)
    {
        data.recoveryTime = time;
    }

    public static bool HasRecoveryTime()
    {
        return data.recoveryTime > 0;
    }

    public static int GetRecoveryTime()
    {
        return data.recoveryTime;
    }

    /// <summary>
    /// A negative now means the current time; unlike ResultControl.LeftTime, the result can go
    /// below 0.
    /// </summary>
    public static int GetRecoveryLeftTime(int now)
    {
        if (now < 0)
        {
            now = UnixTimestamp();
        }
        return data.recoveryTime + Constant.RECOVERY_TIME - now;
    }

    public static int UnixTimestamp()
    {
        return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public static int GetSkipedResultAdsNum()
    {
        return data.skipedResultAdsNum;
    }

    public static void SetSkipedResultAdsNum(int num)
    {
        data.skipedResultAdsNum = num;
    }

    public static void UpdateLastPlayedAt()
    {
        data.lastPlayedAt = UnixTimestamp();
    }

    public static bool IsNoAdsAndInfiniteBalls()
    {
        return data.isNoAdsAndInfiniteBalls;
    }

    static int Level(int stageId, GameManager.Difficulty difficulty)
    {
        // For example, stage 5 with difficulty value 2 gives (2 − 1) × 30 + 5 − 1 = 34.
        return ((int)difficulty - 1) * Constant.STAGE_NUM + stageId - 1;
    }

    public static bool CanUnlockNext(int stageId, GameManager.Difficulty difficulty)
    {
        // Stage 30 with difficulty value 1 is level 29, so its next is level 30, stage 1 of the
        // next difficulty; the last level gives 90 and returns false.
        int next = Level(stageId, difficulty) + 1;
        return next < Constant.LEVEL_NUM && next >= data.unlockedNum;
    }

    public static void UnlockNextLevel(int stageId, GameManager.Difficulty difficulty)
    {
        // Clearing level 34 opens indexes up to 35 (a count of 36); Max keeps a replay of an
        // earlier level from locking anything again.
        data.unlockedNum = Math.Max(data.unlockedNum, Level(stageId, difficulty) + 2);
    }

    public static bool IsCleared(int stageId)
    {
        // Steps 30 at a time across the difficulties: stage 3 checks indexes 2, 32 and 62.
        for (int level = stageId - 1; level < Constant.LEVEL_NUM; level += Constant.STAGE_NUM)
        {
            if (data.bestTimes[level] > 0)
            {
                return true;
            }
        }
        return false;
    }

    public static GameManager.ResultData SetLevelClear(int stageId, GameManager.Difficulty difficulty, int time)
    {
        int level = Level(stageId, difficulty);
        // A first clear or a strictly faster time is a record; an equal time is not.
        bool isNewRecord = data.bestTimes[level] == 0 || time < data.bestTimes[level];
        if (isNewRecord)
        {
            data.bestTimes[level] = time;
        }
        UnlockNextLevel(stageId, difficulty);

        var result = NewResult(stageId, difficulty, time);
        result.isCleared = true;
        result.isNewRecord = isNewRecord;
        result.gotTrophy = time <= Constant.GetTrophyRecord(stageId, difficulty);
        return result;
    }

    public static GameManager.ResultData SetLevelFail(int stageId, GameManager.Difficulty difficulty, int time)
    {
        // Infinite balls, or none left, leave the count unchanged; reaching 0 starts the recovery
        // clock, while failNum grows on every fail.
        if (!IsNoAdsAndInfiniteBalls() && data.remainNum > 0)
        {
            data.remainNum--;
            if (data.remainNum == 0)
            {
                data.recoveryTime = UnixTimestamp();
            }
        }
        data.failNum++;
        return NewResult(stageId, difficulty, time);
    }

    static GameManager.ResultData NewResult(int stageId, GameManager.Difficulty difficulty, int time)
    {
        var result = new GameManager.ResultData(stageId, difficulty);
        result.time = time;
        result.best = data.bestTimes[Level(stageId, difficulty)];
        result.achievements = new List<UserAchievement>();
        foreach (var achievement in Constant.ACHIEVEMENTS)
        {
            // For example, achievement (2, Normal, 30) counts the cleared entries in Normal's
            // 30-slot block and needs all 30.
            int count = achievement.clearedIn == 0 ? data.failNum
                : data.bestTimes.Skip(Level(1, achievement.clearedIn)).Take(Constant.STAGE_NUM).Count(best => best > 0);
            // Each id is earned once: it joins achievementIds, so later results skip it.
            if (count >= achievement.count && !data.achievementIds.Contains(achievement.id))
            {
                data.achievementIds.Add(achievement.id);
                result.achievements.Add(new UserAchievement { achievementId = achievement.id });
            }
        }
        return result;
    }
}
