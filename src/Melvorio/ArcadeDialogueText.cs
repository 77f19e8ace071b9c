/*
 * Drives the dialogue box text for two speakers, the player and the CPU, each with its own holder,
 * name tag, text field and talk blip. SwapTargetAgent picks the active speaker, and later text
 * calls check playerText.enabled or playerHolder to decide which side to write to. SetDialogue
 * builds the full character array for a line, appended to what is already shown, and returns start
 * and end counts. The caller steps through those counts with SetDialogueText to reveal the line
 * one character at a time. Initialize must run first to hide everything and reset the speed.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class ArcadeDialogueText : MonoBehaviour
    { 
        /// <summary>
        /// Indices into boxTypes: SwapTargetAgent uses sprite 1 for the player and sprite 0 for the
        /// CPU.
        /// </summary>
        public const int CPU_BOX = 0;
        public const int PLAYER_BOX = 1;

        [Header("General")]
        [SerializeField]
        Image dialogueBox;
        [SerializeField]
        Sprite[] boxTypes;

        /// <summary>
        /// Speed multiplier for the reveal; the caller waits (1/60)/TextSpeed real seconds per
        /// character, so 1 gives about 16.7 ms and 0.5 about 33.3 ms. SetDialogue and SetTextSpeed
        /// raise any value below 0.01 to 0.01, which caps the delay at about 1.67 s per character.
        /// </summary>
        float textSpeed;

        
        [Header("Player")]
        [SerializeField]
        TMP_Text playerNameTag;
        [SerializeField]
        GameObject playerHolder;
        [SerializeField]
        TMP_Text playerText;
        [SerializeField]
        GameObject talkBlipPlayer;
        [Header("CPU")]
        [SerializeField]
        TMP_Text otherNameTag;
        [SerializeField]
        GameObject otherHolder;
        [SerializeField]
        TMP_Text otherText;
        [SerializeField]
        GameObject talkBlipOther;


        public float TextSpeed
        {
            get
            {
                return textSpeed;
            }
            set
            {
                textSpeed = value;
            }
        }



        public void Initialize()
        {
            playerNameTag.SetText(string.Empty, true);
            otherNameTag.SetText(string.Empty, true);
            playerText.SetText(string.Empty, true);
            otherText.SetText(string.Empty, true);

            otherText.enabled = false;
            playerHolder.SetActive(false);
            playerNameTag.enabled = false;
            otherHolder.SetActive(false);
            otherNameTag.enabled = false;
            dialogueBox.enabled = false;
            talkBlipPlayer.gameObject.SetActive(false);
            talkBlipOther.gameObject.SetActive(false);
            TextSpeed = 1f;
        }

        public void ToggleTalkBlip(bool enable)
        {
            // The active side is read from the holder that SwapTargetAgent last enabled; if
            // neither holder is active, the CPU blip is toggled.
            if(playerHolder.activeInHierarchy)
            {
                talkBlipPlayer.SetActive(enable);
            }
            else
            {
                talkBlipOther.SetActive(enable);
            }
        }

        public void ClearDialogue()
        {
            playerText.SetText(string.Empty, true);
            otherText.SetText(string.Empty, true);
        }


        /// <summary>
        /// Returns the active side's current text followed by the new line, with textPoint set to
        /// the length already shown and endText to the full length. Example: with "Hi " shown and a
        /// new line "there", feed is "Hi there", textPoint is 3 and endText is 8, so the caller
        /// reveals from 3 characters up to 8. If text holds only the command word, it returns a
        /// single space with endText 0, so no reveal loop runs.
        /// </summary>
        public char[] SetDialogue(string[] text, out int endText, out int textPoint, bool localized = true)
        {
            char[] feed = new char[] { ' ' };
            endText = 0;

            if(playerText.enabled)
            {
                textPoint = playerText.text.Length;
                if (text.Length > 1)
                {
                    feed = (playerText.text + Localization.GetText(text[1])).ToCharArray();
                    // Raw mode joins every word from index 1 back together with single spaces,
                    // undoing the caller's split, and turns each '|' into a line break.
                    if(!localized)
                    {
                        string x = playerText.text + text[1].Replace('|', '\n');
                        for (int i = 2; i < text.Length; i++)
                        {
                            x += " " + text[i].Replace('|', '\n');
                        }
                        feed = x.ToCharArray();
                    }
                    endText = feed.Length;
                    // In localized mode an optional third word sets the speed. It is parsed with
                    // the invariant culture, so "0.5" works on any locale.
                    if (localized && text.Length > 2 && float.TryParse(text[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float dSpeed))
                    {
                        TextSpeed = dSpeed;
                    }
                    if (TextSpeed < 0.01f)
                    {
                        TextSpeed = 0.01f;
                    }
                }
            }
            else
            {
                textPoint = otherText.text.Length;
                if (text.Length > 1)
                {
                    feed = (otherText.text + Localization.GetText(text[1])).ToCharArray();
                    if (!localized)
                    {
                        string x = otherText.text + text[1].Replace('|', '\n');
                        for (int i = 2; i < text.Length; i++)
                        {
                            x += " " + text[i].Replace('|', '\n');
                        }
                        feed = x.ToCharArray();
                    }
                    endText = feed.Length;
                    if (localized && text.Length > 2 && float.TryParse(text[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float dSpeed))
                    {
                        TextSpeed = dSpeed;
                    }
                    if (TextSpeed < 0.01f)
                    {
                        TextSpeed = 0.01f;
                    }
                }
            }


            return feed;

        }

        /// <summary>
        /// Shows only length characters of text, counted from index args, which lets the caller
        /// reveal a line step by step.
        /// </summary>
        public void SetDialogueText(char[] text, int args, int length)
        {
            if (playerText.enabled)
            {
                playerText.SetText(text, args, length);
            }
            else
            {
                otherText.SetText(text, args, length);
            }
        }

        public void SetDialogueText(char[] text)
        {
            if (playerText.enabled)
                playerText.SetText(text);
            else
                otherText.SetText(text);
        }

        /// <summary>
        /// The same text goes to both name tags; only the one SwapTargetAgent enabled is visible.
        /// </summary>
        public void SetNameTag(string text, bool localized = true)
        {
            string x = text;
            if (localized)
                x = Localization.GetText(x);
            playerNameTag.SetText(x, true);
            otherNameTag.SetText(x, true);
        }

        /// <summary>
        /// Expects the command word at index 0 and the speed at index 1. A value that fails to
        /// parse keeps the current speed, which is still raised to at least 0.01.
        /// </summary>
        public void SetTextSpeed(string[] value)
        {                
            if (value.Length > 1 && float.TryParse(value[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dSpeed))
            {
                TextSpeed = dSpeed;
            }
            if (TextSpeed < 0.01f)
            {
                TextSpeed = 0.01f;
            }
        }

        /// <summary>
        /// Both sides are switched off first so that exactly one is left active. Index 0 means the
        /// player; any other value means the CPU.
        /// </summary>
        public void SwapTargetAgent(int playerIndex)
        {
            playerText.enabled = false;
            playerNameTag.enabled = false;
            playerHolder.SetActive(false);
            otherText.enabled = false;
            otherNameTag.enabled = false;
            otherHolder.SetActive(false);
            if(!dialogueBox.enabled)
            {
                dialogueBox.enabled = true;
            }

            if (playerIndex == 0)
            {
                SetDialogueBox(1);
                playerText.enabled = true;
                playerNameTag.enabled = true;
                playerHolder.SetActive(true);
            }
            else
            {
                Debug.Log("enable CPU");
                SetDialogueBox(0);
                otherText.enabled = true;
                otherNameTag.enabled = true;
                otherHolder.SetActive(true);
            }
        }

        /// <summary>
        /// Out-of-range indices leave the current sprite unchanged.
        /// </summary>
        public void SetDialogueBox(int index)
        {
            if(index > -1 && index < boxTypes.Length)
            {
                dialogueBox.sprite = boxTypes[index];
            }
        }
    }
}
