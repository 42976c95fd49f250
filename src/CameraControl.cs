/*
 * Moves the camera along lookPath over openingTime seconds while aiming it at lookTarget:
 * PlayOpening restarts the clock, Update advances it and moves the camera, and
 * ForceCompleteOpening jumps to the end.
 */
using System.Collections.Generic;
using UnityEngine;

public class CameraControl : MonoBehaviour
{
    public List<Vector3> lookPath;
    public Transform lookTarget;
    float openingTime;
    float elapsedTime;

    public void PlayOpening(float time)
    {
        openingTime = time;
        elapsedTime = 0.0f;
    }

    public bool IsOpeningCompleted()
    {
        return elapsedTime >= openingTime;
    }

    public void ForceCompleteOpening()
    {
        elapsedTime = openingTime;
        Move();
    }

    void Update()
    {
        if (!IsOpeningCompleted())
        {
            elapsedTime = Mathf.Min(elapsedTime + Time.deltaTime, openingTime);
            Move();
        }
    }

    void Move()
    {
        // For example, with 3 points at the end point is 2, index is held at 1 and the fraction is
        // 1, giving the last point; lookPath needs two or more points.
        float point = elapsedTime / openingTime * (lookPath.Count - 1);
        int index = Mathf.Min((int)point, lookPath.Count - 2);
        transform.position = Vector3.Lerp(lookPath[index], lookPath[index + 1], point - index);
        transform.LookAt(lookTarget);
    }
}
