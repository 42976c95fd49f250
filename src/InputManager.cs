/*
 * Unless paused, sets world gravity from device tilt every frame, swapping y and z so that
 * acceleration (0, 0, −1) gives (0, −9.81, 0); IsFlat needs x and y tilt both under 0.1.
 */
using UnityEngine;

public class InputManager : MonoBehaviour
{
    const float FLAT_TOLERANCE = 0.1f;
    const float GRAVITY = 9.81f;
    bool isPaused;

    public void Pause()
    {
        isPaused = true;
    }

    public void Resume()
    {
        isPaused = false;
    }

    public bool IsFlat()
    {
        return Mathf.Abs(Input.acceleration.x) < FLAT_TOLERANCE && Mathf.Abs(Input.acceleration.y) < FLAT_TOLERANCE;
    }

    void Update()
    {
        if (!isPaused)
        {
            Physics.gravity = new Vector3(Input.acceleration.x, Input.acceleration.z, Input.acceleration.y) * GRAVITY;
        }
    }
}
