/*
 * Latches when an object tagged Player enters this trigger until Reset is called; GameManager
 * resets it at play start and polls it every playing frame.
 */
using UnityEngine;

public class Goal : MonoBehaviour
{
    private bool isPlayerDetected;

    public void Reset()
    {
        isPlayerDetected = false;
    }

    public bool IsPlayerDetected()
    {
        return isPlayerDetected;
    }

    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            isPlayerDetected = true;
        }
    }
}
