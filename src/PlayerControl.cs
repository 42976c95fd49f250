/*
 * Starts or freezes the player's physics by toggling its Rigidbody's isKinematic.
 */
using UnityEngine;

public class PlayerControl : MonoBehaviour
{
    public void Play()
    {
        GetComponent<Rigidbody>().isKinematic = false;
    }

    public void Stop()
    {
        GetComponent<Rigidbody>().isKinematic = true;
    }
}
