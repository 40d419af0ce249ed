/*
 * Exercises UI code under a fake engine. It covers ModalDialog placed under a canvas tagged
 * "RootCanvas", the dialogs ClientVersionChecker shows from the versions in Settings, the busy
 * state of InputFormViewController while its save coroutine runs, and Invoke, InvokeRepeating and
 * CancelInvoke timed by FrameLoop.Step.
 */
using System.Collections;
using System.Linq;
using CarGame.Extensions;
using CarGame.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CarGame.Tests
{
    public class UiTests : EngineTest
    {
        private static GameObject RootCanvas()
        {
            var canvas = new GameObject("RootCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
            // The tag is how the dialog code finds where to place itself. The tests then search
            // only under this object.
            canvas.tag = "RootCanvas";
            return canvas;
        }

        private static Button[] DialogButtons(GameObject canvas)
        {
            // The canvas holds nothing but what the dialogs add, so every Button under it counts
            // as a dialog button.
            return canvas.GetComponentsInChildren<Button>();
        }

        [Fact]
        public void DialogButtonClosesTheDialogThenRunsItsAction()
        {
            var canvas = RootCanvas();
            bool closedBeforeAction = false;
            ModalDialog.ShowModalDialog("Leave the race?",
                new ModalDialog.ButtonTextAndEvent("Stay"),
                new ModalDialog.ButtonTextAndEvent("Leave", () => closedBeforeAction = DialogButtons(canvas).Length == 0));

            Assert.Equal("Leave the race?", canvas.GetComponentsInChildren<Text>().First().text);
            var leave = DialogButtons(canvas).Single(b => b.GetComponentInChildren<Text>().text == "Leave");
            leave.onClick.Invoke();

            Assert.True(closedBeforeAction);
            FrameLoop.Step(0.02f);
            // The buttons vanished before the action ran, but the ModalDialog object itself is
            // expected to be gone only after a frame step. The search includes inactive objects so
            // that a hidden dialog would still be found.
            Assert.Empty(canvas.GetComponentsInChildren<ModalDialog>(true));
        }

        [Fact]
        public void RequiredClientVersionBlocksWithADialogAndANewerOneIsAnnouncedOnce()
        {
            var canvas = RootCanvas();
            var settings = new Settings.Settings();
            // Only a newer optional version is set, so the first check shows a dialog with exactly
            // one button, which dismisses it.
            settings.NewestClientVersion = AppVersion.GetBuildNumber() + 1;
            var checker = new ClientVersionChecker(settings);

            checker.CheckClientVersion();
            DialogButtons(canvas).Single().onClick.Invoke();
            FrameLoop.Step(0.02f);
            // A second check after dismissal shows nothing, so the newer version is announced only
            // once.
            checker.CheckClientVersion();
            Assert.Empty(canvas.GetComponentsInChildren<ModalDialog>());

            // A required version above this build gives a dialog with no buttons, so it cannot be
            // dismissed.
            settings.RequiredClientVersion = AppVersion.GetBuildNumber() + 1;
            checker.CheckClientVersion();
            Assert.Single(canvas.GetComponentsInChildren<ModalDialog>());
            Assert.Empty(DialogButtons(canvas));
        }

        [Fact]
        public void InputFormIsBusyUntilItsSaveEnds()
        {
            var form = new GameObject("InputFormPanel");
            // As in TestCar, the panel stays inactive until every reference the controller needs
            // is assigned.
            form.SetActive(false);
            var controller = form.AddComponent<ViewControllers.InputFormViewController>();
            controller.HeadingText = new GameObject("Heading").AddComponent<Text>();
            controller.InputField = new GameObject("InputField").AddComponent<InputField>();
            controller.InputField.placeholder = new GameObject("Placeholder").AddComponent<Text>();
            controller.BusyIndicator = new GameObject("BusyIndicator");
            controller.BackButton = new GameObject("Back").AddComponent<Button>();
            controller.SaveButton = new GameObject("Save").AddComponent<Button>();
            form.SetActive(true);
            bool answered = false;
            // This stands in for a save that waits on a server: it finishes only once answered is
            // set.
            IEnumerator Saving(string username)
            {
                yield return new WaitUntil(() => answered);
            }
            controller.SetInputFormParameters("Username", "racer", "", InputField.ContentType.Standard, 20, Saving);

            controller.Save();
            FrameLoop.Step(0.02f);
            // After Save and one frame, the form is expected to show the busy indicator and to
            // refuse Back.
            Assert.True(controller.BusyIndicator.activeSelf);
            Assert.False(controller.BackButton.interactable);

            answered = true;
            FrameLoop.Step(0.02f);
            // Two frame steps are given after the answer before the busy state is expected to
            // clear.
            FrameLoop.Step(0.02f);
            Assert.False(controller.BusyIndicator.activeSelf);
            Assert.True(controller.BackButton.interactable);
        }

        [Fact]
        public void InvokeRunsThroughTheFrameLoopAndCancelStopsIt()
        {
            // ModalDialog is used here only as a MonoBehaviour to host the timers.
            var behaviour = new GameObject("timer").AddComponent<ModalDialog>();
            int once = 0, repeated = 0;
            System.Action repeat = () => repeated++;
            behaviour.Invoke(() => once++, 0.3f);
            behaviour.InvokeRepeating(repeat, 0, 0.1f);

            // Ten steps of 0.02 s make 0.2 s, which is short of the 0.3 s delay. Twenty steps make
            // 0.4 s, so the call has run exactly once by then.
            for (int i = 0; i < 10; i++) FrameLoop.Step(0.02f);
            Assert.Equal(0, once);
            for (int i = 0; i < 10; i++) FrameLoop.Step(0.02f);
            Assert.Equal(1, once);
            // Starting at 0 every 0.1 s, calls fall at 0, 0.1, 0.2, 0.3 and possibly 0.4 within
            // 0.4 s. Float step sums leave either 4 or 5.
            Assert.InRange(repeated, 4, 5);

            // CancelInvoke is passed the same delegate instance that InvokeRepeating received,
            // which is why repeat is kept in a variable.
            behaviour.CancelInvoke(repeat);
            int stopped = repeated;
            for (int i = 0; i < 20; i++) FrameLoop.Step(0.02f);
            Assert.Equal(stopped, repeated);

            behaviour.Invoke(() => once++, 0.1f);
            // Once the object is deactivated, the pending 0.1 s call is expected never to run,
            // even across 0.4 s of frames.
            behaviour.gameObject.SetActive(false);
            for (int i = 0; i < 20; i++) FrameLoop.Step(0.02f);
            Assert.Equal(1, once);
        }
    }
}
