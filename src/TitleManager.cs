/*
 * Shows the Cart child once at start when doShowCart is set, then clears the flag.
 */
using UnityEngine;

public class TitleManager : MonoBehaviour
{
    public static bool doShowCart = false;

    void Start()
    {
        if (doShowCart)
        {
            transform.Find("Cart").gameObject.SetActive(true);
            doShowCart = false;
        }
    }
}
