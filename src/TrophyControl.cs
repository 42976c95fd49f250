/*
 * Shows the fraction of trophy time left: 15000 of 20000 ms gives 0.25, clamped to the range 0 to
 * 1.
 */
using UnityEngine;
using UnityEngine.UI;

public class TrophyControl : MonoBehaviour
{
    public void SetTime(int elapsedTime, int trophyTime)
    {
        GetComponent<Image>().fillAmount = Mathf.Clamp01(1.0f - (float)elapsedTime / trophyTime);
    }
}
