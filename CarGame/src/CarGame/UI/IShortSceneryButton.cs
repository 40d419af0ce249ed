/*
 * Contract for a selectable level button that takes a LevelDescription and a ToggleGroup, can be
 * selected, and raises OnSelected with a LevelDescription.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CarGame.Model;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
    public interface IShortSceneryButton
    {
        event Action<LevelDescription> OnSelected;

        /// <summary>
        /// Lowercase so that the gameObject a Component subclass inherits satisfies this member.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Field must be named as in the Component class")]
        GameObject gameObject { get; }

        void SetLevelDescription(LevelDescription level);
        void SetToggleGroup(ToggleGroup toggleGroup);
        void Select();
    }
}
