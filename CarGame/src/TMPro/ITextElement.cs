using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public interface ITextElement
    {
        /// <summary>
        /// Function to return the Instance ID of the indexable element like Renderer or Canvas Renderer
        /// </summary>
        int GetInstanceID();

        Material sharedMaterial { get; }

        /// <summary>
        /// Called with the canvas update stage that is being rebuilt.
        /// </summary>
        void Rebuild(CanvasUpdate update);
    }

}
