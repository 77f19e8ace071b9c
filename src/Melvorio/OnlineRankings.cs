/*
 * Shows a ranked leaderboard from an IRankingInfo source. Apply stores the source, subscribes
 * Updated to its OnScoreUpdate event and runs Updated once. Each run refills a reusable score
 * buffer and maps its filled part onto pooled row components, each given a 1-based rank. OnDestroy
 * removes the subscription.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Melvorio.OnlineRankingSystem;

namespace Melvorio {
    public class OnlineRankingList : MonoBehaviour {
        [SerializeField]
        OnlineRankingListItem _listItem;

        [SerializeField]
        Transform _listRoot;

        [SerializeField]
        int _maxEntries = 6;

        List<OnlineRankingListItem> itemPool = new List<OnlineRankingListItem>();
        ScoreData[] scores;

        IRankingInfo currInfo;

        private void Updated() {
            // The buffer is reused across updates and is only reallocated when _maxEntries no
            // longer matches its length.
            if (scores == null || scores.Length != _maxEntries) {
                scores = new ScoreData[_maxEntries];
            }

            IEnumerable<ScoreData> segm = scores;
            int res = currInfo.GetBestScores(scores);
            // GetBestScores returns how many entries it filled; with 4 of 6 filled, only the first
            // 4 become rows.
            if (res != scores.Length) {
                segm = new ArraySegment<ScoreData>(scores, 0, res);
            }

            // Captured by the lambda and incremented per mapped row, so rows get ranks 1, 2, 3 in
            // mapping order.
            int idx = 1;

            try {
                ArrayUtility.MapComponentPool(_listItem, itemPool, segm, (item, d) => item.Apply(idx++, d), _listRoot);
            } catch {
                Debug.LogWarning("MissingReferenceException: The object of type 'OnlineRankingListItem' has been destroyed but you are still trying to access it.");
            }
        }

        public void Apply(IRankingInfo info) {
            currInfo = info;
            currInfo.OnScoreUpdate += Updated;
            Updated();
        }

        void OnDestroy() {
            if (currInfo != null) {
                currInfo.OnScoreUpdate -= Updated;
                currInfo = null;
            }
        }
    }

    public class OnlineRankingListItem : MonoBehaviour {
        [SerializeField]
        MenuPlatformTextDecorator _name;

        [SerializeField]
        MenuTextContent _rank;

        [SerializeField]
        MenuTextContent _score;

        public void Apply(int rank, ScoreData data) {
            // The decorator also receives the local platform's name alongside the entry's own
            // platform.
            _name.SetString(data.username, data.platform, SlapNetwork.SlapNet.GetPlatform().PlatformName);
            _rank.SetInt(rank, null, null);
            _score.SetInt(data.score, null, null);
        }
    }
}
