public static class Constant
{
    public const int BALL_NUM = 5;
    public const int RECOVERY_TIME = 3600;
    public const int STAGE_NUM = 30;
    public const int LEVEL_NUM = STAGE_NUM * 3;

    // placeholder trophy times in ms, one for each difficulty
    static readonly int[] TROPHY_RECORDS = { 20000, 30000, 40000 };

    // the id is also the ball it gives; clearedIn 0 counts the falls
    public static readonly (int id, GameManager.Difficulty clearedIn, int count)[] ACHIEVEMENTS =
    {
        (1, GameManager.Difficulty.Normal, 1),
        (2, GameManager.Difficulty.Normal, STAGE_NUM),
        (3, GameManager.Difficulty.Hard, STAGE_NUM),
        (4, GameManager.Difficulty.Expert, STAGE_NUM),
        (5, 0, 10)
    };

    public static int GetTrophyRecord(int stageId, GameManager.Difficulty difficulty)
    {
        return TROPHY_RECORDS[(int)difficulty - 1];
    }
}
