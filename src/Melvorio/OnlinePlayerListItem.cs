/*
 * Shows one lobby user as a list row: a name, an optional competitive score, a status field and an
 * optional click action. Apply fills the fields once and decides whether the component stays
 * enabled. While it is enabled, Update re-runs UpdateStatus about once per second, so a remote
 * user's ping or connecting animation stays current.
 */
using System;
using UnityEngine;

namespace Melvorio {
    public class OnlinePlayerListItem : MonoBehaviour {
        [SerializeField]
        bool _displayPing = true;

        [SerializeField]
        MenuTextContent _playerName;

        [SerializeField]
        MenuPlatformTextDecorator _playerNameAdv;

        [SerializeField]
        MenuTextContent _playerStatus;

        [SerializeField]
        MenuTextContent _playerScore;

        [SerializeField]
        MenuActionFunc _onClick;

        /// <summary>
        /// Phase within a one-second cycle, kept in [0, 1) by Mathf.Repeat in Update.
        /// </summary>
        private float timer;

        public OnlineLobby.User User {
            get;
            private set;
        }

        public void Apply(OnlineLobby.User player, Action<OnlineLobby.User> onClick = null) {
            User = player;
            if (_playerNameAdv != null) {
                _playerNameAdv.SetUserName(player);
            } else {
                _playerName.SetString(player.Melvorio);
            }

            if (_playerScore != null) {
                if (player.IsCompetitive) {
                    if (player.GetCompetitiveScore(out long score)) {
                        _playerScore.gameObject.SetActive(true);
                        _playerScore.SetInt(score, null, null);
                    } else {
                        _playerScore.gameObject.SetActive(false);
                    }
                } else {
                    _playerScore.gameObject.SetActive(false);
                }
            }

            // Turning the component off stops Update, so a local user, or a row that doesn't show
            // ping, never polls connection state.
            if (_displayPing) {
                if (player.IsLocal) {
                    if (_playerStatus) {
                        _playerStatus.SetString("- - -");
                    }
                    enabled = false;
                } else {
                    UpdateStatus(player);
                    enabled = true;
                }
            } else {
                enabled = false;
                if (_playerStatus) {
                    _playerStatus.SetString(player.LocalStatus.ToString());
                }
            }

            // With a null onClick, the handler already on _onClick is kept as it is.
            if (onClick != null) {
                if (onClick != null)
                    _onClick.Func = _ => onClick(player);
                else
                    _onClick.Func = null;
            }
        }

        private void UpdateStatus(OnlineLobby.User player) {
            if (_playerStatus != null) {
                var conn = player.Connection;
                // Disconnection is checked before ping, so a dropped connection never shows a
                // stale average.
                if (conn != null && conn.ConnectionStatus == OnlineConnections.Status.Disconnected) {
                    _playerStatus.SetString("!!");
                    return;
                }

                // With no connection or no resolved ping yet, each call moves to the next of the
                // four ConnStrs frames, so the dot appears to move once per refresh.
                if (conn == null || !conn.ResolvedPing) {
                    connIdx = (connIdx + 1) % ConnStrs.Length;
                    _playerStatus.SetString(ConnStrs[connIdx]);
                    return;
                }

                _playerStatus.SetInt(conn.AveragePing, null, " ms");
            }
        }

        void Update() {
            if (User == null) {
                enabled = false;
                return;
            }

            float prev = timer;
            // The refresh fires when the phase crosses 0.5. For example, a previous value of 0.48
            // plus a 0.03 s frame gives 0.51 and passes the test; later frames stay at or above
            // 0.5 until the value wraps back near 0.
            timer = Mathf.Repeat(timer + Time.deltaTime, 1.0f);
            if ((timer >= 0.5f) && (prev < 0.5f)) {
                UpdateStatus(User);
            }
        }


        static readonly string[] ConnStrs = new string[] {
            ".     ",
            "  .   ",
            "     .",
            "   .  "
        };

        /// <summary>
        /// Index of the last ConnStrs frame shown; it persists across calls, so the animation
        /// continues where it stopped.
        /// </summary>
        int connIdx;
    }
}
