/*
 * Caret position as None, Left or Right, with None as the zero default.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum CaretPosition { None, Left, Right }
}
