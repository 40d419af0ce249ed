/*
 * Processing and Completed event types, with Processing as the zero default.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum Compute_DistanceTransform_EventTypes { Processing, Completed }
}
