/*
 * Draws a scrolling IMGUI debug panel with one column for each GenericController whose
 * joysticknumber is nonzero. Each column shows the controller's names and the raw and mapped
 * buttons and axes of its state. OnGUI rebuilds the whole layout each call; only the scroll
 * position persists between calls.
 */
using UnityEngine;

namespace Melvorio
{
    public class LiveControllerSpy : MonoBehaviour
    {
        Vector2 scroll = Vector2.zero;
        private void OnGUI()
        {
                GameInput[] inputsCopy = Controllers.Inputs;
                GameInputState observedState = new GameInputState();
                observedState.reset();
            GUILayout.Label("Detailed DirectInput controller metrics ---- Press F1 to return");
            GUILayout.Space(25);

            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.BeginHorizontal();
            int stuffhappened = 0;
            for (int i = 0; i < inputsCopy.Length; i++)
            {
                GameInput inp = inputsCopy[i];
                if (inp.controller is GenericController)
                {
                    GenericController gc = inp.controller as GenericController;
                    // Controllers with joysticknumber 0 get no column; the counter drives the
                    // fallback message when none qualify.
                    if(gc.joysticknumber != 0)
                    {
                        stuffhappened++;
                        GUILayout.BeginVertical();

                        // Reset before each controller's PollIntoState so no values carry over
                        // from the previous controller.
                        observedState.reset();
                        inp.controller.PollIntoState(ref observedState);

                        GUILayout.Label(gc.Name());
                            GUILayout.Label("\"" + gc.truename + "\"");
                            GUILayout.Label(gc.FancyName());

                        DrawGenericControllerState(gc);

                            GUILayout.EndVertical();
                    }
                }
            }

                // Begin and End calls must stay paired: each column closes its vertical group,
                // then the horizontal and scroll groups close here.
                if(stuffhappened == 0)
                GUILayout.Label("No DirectInput controllers connected and allowed");
                GUILayout.EndHorizontal();
                GUILayout.EndScrollView();
        }

        private void DrawGenericControllerState(GenericController gc)
        {
            GenericController.GenericState sta = gc.state;

            string baseButtonSummary = "";
            GUILayout.Label("Base Buttons");
            for (int i = 0; i < sta.basebuttons.Length; i++)
            {
                // A pressed button shows as ">2<" and a released one as "_2_", joined without
                // spaces in index order.
                baseButtonSummary += sta.basebuttons[i] ? ">" + i.ToString() + "<" : "_" + i.ToString() + "_";
            }
            GUILayout.Label(baseButtonSummary);

            string mappedButtonSummary = "";
            GUILayout.Label("Buttons");
            for (int i = 0; i < sta.buttons.Length; i++)
            {
                mappedButtonSummary += sta.buttons[i] ? ">" + i.ToString() + "<" : "_" + i.ToString() + "_";
            }
            GUILayout.Label(mappedButtonSummary);

            GUILayout.Label("Axes; Base --- Translated");

            // Loops over baseaxes, so axes needs at least as many entries. Labels are 1-based with
            // two decimals. For indices 1 and 3 (labels 2 and 4) the translated value is negated,
            // e.g. axes[1] = 0.5 shows as -0.50.
            for (int i = 0; i < sta.baseaxes.Length; i++)
            {
                if(i == 1 || i == 3)
                    GUILayout.Label((i + 1).ToString() + " - " + sta.baseaxes[i].ToString("N2") + " --- " + (sta.axes[i] * -1).ToString("N2"));
                else
                    GUILayout.Label((i + 1).ToString() + " - " + sta.baseaxes[i].ToString("N2") + " --- " + sta.axes[i].ToString("N2"));

            }
        }
    }
}
