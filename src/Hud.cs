/*
 * Hides the Time, TrophyProgress and btnTitle children found by name in Start. HideHud only sets a
 * flag, and the next Update deactivates the three children and clears the flag, so a call before
 * Start has run still takes effect once Start has found them.
 */
using UnityEngine;

public class Hud : MonoBehaviour
{
    ViewInfo viewInfo;
    bool requiredHide = false;
    // Use this for initialization
    void Start()
    {
        viewInfo.Time = transform.Find("Time").gameObject;
        viewInfo.TrophyProgress = transform.Find("TrophyProgress").gameObject;
        viewInfo.btnTitle = transform.Find("btnTitle").gameObject;
    }

    // Update is called once per frame
    void Update()
    {

        if (requiredHide == true)
        {
            viewInfo.btnTitle.SetActive(false);
            viewInfo.Time.SetActive(false);
            viewInfo.TrophyProgress.SetActive(false);
            requiredHide = false;
        }
    }

    public void HideHud()
    {
        requiredHide = true;
    }

    struct ViewInfo
    {
        public GameObject Time;
        public GameObject TrophyProgress;
        public GameObject btnTitle;
    }
}
