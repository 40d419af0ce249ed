/*
 * Lets the input button named "Cancel" act as a click on this object's Button, checked every
 * frame, but only while the button is interactable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
    [RequireComponent(typeof(Button))]
    public class AndroidBackButtonTrigger : MonoBehaviour
    {
        public const string BackButtonNameInInputSystem = "Cancel";

        private Button button;

        public void Start()
        {
            button = GetComponent<Button>();
        }

        public void Update()
        {
            if (Input.GetButtonDown(BackButtonNameInInputSystem) && button.IsInteractable())
            {
                button.onClick.Invoke();
            }
        }
    }
}
