/*
 * Gives a stage's camera path, which is the positions of the LookPath child's children in order,
 * and its target, the LookTarget child.
 */
using System.Collections.Generic;
using UnityEngine;

public class StageConfig : MonoBehaviour
{
    public float OpeneingTime = 2.0f;

    public List<Vector3> GetLookPath()
    {
        var lookPath = new List<Vector3>();
        foreach (Transform point in transform.Find("LookPath"))
        {
            lookPath.Add(point.position);
        }
        return lookPath;
    }

    public Transform GetLookTarget()
    {
        return transform.Find("LookTarget");
    }
}
