/*
 * Keeps the scroll content as tall as the player rows and sweeps the view up and down along a sine
 * wave, sweeping more slowly as more players are listed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class LobbyPlayersAutoScroll : MonoBehaviour
    {
        public float scrollSpeed = 0.2f;
        public float cellSizeHorizontal = 720;
        public float cellSizeVertical = 75;

        public ScrollRect scrollRect;
        public RectTransform scrollContentTransform;
        public RectTransform playerContainerTransform;

        private int maxPlayers = 12;
        private float minScrollSpeed = 0.4f;

        private float curScrollValue;

        void Update()
        {
            // Height and speed are recomputed only when the child count changes the required
            // height.
            if (scrollContentTransform.sizeDelta.y != playerContainerTransform.childCount * cellSizeVertical)
            {
                scrollContentTransform.sizeDelta = new Vector2(scrollContentTransform.sizeDelta.x, playerContainerTransform.childCount * cellSizeVertical);

                // Speed goes from 1.4 with no players to 0.4 at maxPlayers; 6 players gives 1 -
                // 0.5 + 0.4 = 0.9.
                scrollSpeed = ((1 - ((float)playerContainerTransform.childCount / maxPlayers)) + minScrollSpeed);
            }

            scrollRect.verticalNormalizedPosition = (Mathf.Sin(curScrollValue) / 2) + 0.5f;

            curScrollValue += Time.deltaTime * scrollSpeed;

            // Wrapping after one full period keeps the phase small, and the sine has the same
            // value at 0 and 2π, so the view does not jump.
            if (curScrollValue >= 2 * Mathf.PI)
            {
                curScrollValue = 0;
            }
        }
    }

}
