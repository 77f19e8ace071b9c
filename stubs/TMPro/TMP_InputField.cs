// Stand-in for TextMesh Pro's input field and dropdown (Unity is not available here): they hold their values and raise
// their change events when the value changes; a focused input field takes what is typed on the keyboard; where the
// scene holds an EventSystem, a submit opens a dropdown's list, Up/Down move through it, a submit picks the option and
// a cancel closes it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        private string m_Text = "";

        public TMP_Text textComponent;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();

        public string text
        {
            get => m_Text;
            set
            {
                value = value ?? "";
                if (m_Text != value)
                {
                    m_Text = value;
                    if (textComponent != null)
                    {
                        textComponent.text = value;
                    }
                    onValueChanged.Invoke(value);
                }
            }
        }

        public UnityEvent<string> onEndEdit = new UnityEvent<string>();

        bool focused;

        // Takes the keyboard: from now on the characters typed (Input.inputString) edit the text, Backspace deletes the
        // last one, Return ends the edit.
        public void ActivateInputField()
        {
            focused = true;
        }

        void Update()
        {
            if (!focused)
            {
                return;
            }
            foreach (char c in Input.inputString)
            {
                if (c == '\n')
                {
                    focused = false;
                    onEndEdit.Invoke(text);
                    return;
                }
                text = c == '\b' ? text.Substring(0, System.Math.Max(0, text.Length - 1)) : text + c;
            }
        }
    }

    public class TMP_Dropdown : Selectable, ISubmitHandler, ICancelHandler
    {
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        private int m_Value;

        public List<OptionData> options = new List<OptionData>();
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        public int value
        {
            get => m_Value;
            set
            {
                // A value set while the list has no options is ignored.
                int v = Clamp(value);
                if (v != m_Value && options.Count > 0)
                {
                    m_Value = v;
                    onValueChanged.Invoke(v);
                }
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            m_Value = Clamp(input);
        }

        public void AddOptions(List<string> optionTexts)
        {
            foreach (string t in optionTexts)
            {
                options.Add(new OptionData(t));
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
        }

        private int Clamp(int v) => Mathf.Clamp(v, 0, Mathf.Max(0, options.Count - 1));

        // The open list and its option under the selection.
        private bool m_Expanded;
        private int m_Highlighted;

        public void Show()
        {
            if (IsInteractable() && options.Count > 0)
            {
                m_Expanded = true;
                m_Highlighted = value;
            }
        }

        public void Hide()
        {
            m_Expanded = false;
        }

        public override void OnMove(AxisEventData eventData)
        {
            if (!m_Expanded)
            {
                base.OnMove(eventData);
            }
            else if (eventData.moveDir == MoveDirection.Up || eventData.moveDir == MoveDirection.Down)
            {
                m_Highlighted = Mathf.Clamp(m_Highlighted + (eventData.moveDir == MoveDirection.Down ? 1 : -1), 0, options.Count - 1);
            }
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (!m_Expanded)
            {
                Show();
                return;
            }
            Hide();
            value = m_Highlighted;
        }

        public void OnCancel(BaseEventData eventData)
        {
            Hide();
        }

        void OnDisable()
        {
            Hide();
        }
    }
}
