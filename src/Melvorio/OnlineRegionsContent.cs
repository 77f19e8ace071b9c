/*
 * Lets the player pick an online region in a popup. Show opens the "onlineregions" popup and calls
 * Init, which stores the region list and the current choice and returns a job for the caller.
 * MenuOpen lists an empty RegionData first, shown as "any", followed by the given regions, with
 * each row labelled by OnlineRegionInfo. A click resolves the job with that region after
 * requesting back, while closing without a choice rejects it as canceled.
 */
using System;
using System.Collections.Generic;
using SlapNetwork;
using UnityEngine;

namespace Melvorio {
    public class OnlineRegionInfo : MonoBehaviour {
        [SerializeField]
        MenuTextContent _text;

        [SerializeField]
        GameObject _root;

        [SerializeField]
        GameObject _selectedRegion;

        // If the name has arguments (i.e. "canada:ca-central-1"), then we
        // return the contents before the argument split and the arguments.
        static string GetRealNameString(string name, out string arg) {
            // Only the first colon splits: "a:b:c" yields name "a" and arg "b:c".
            var argIdx = name.IndexOf(":");
            if (argIdx != -1) {
                arg = name.Substring(argIdx + 1);
                return name.Substring(0, argIdx);
            }

            arg = null;
            return name;
        }

        public void Hide() {
            // Falls back to this component's own object when no root is assigned.
            if (_root == null)
                _root = this.gameObject;

            _root.SetActive(false);
        }

        public void Apply(RegionData data) {
            var ons = OptionsSystem.Instance.Online;
            // The row counts as the preferred region when the tokens are equal or both are blank,
            // so the "any" row is marked when no preference is set.
            if (data.token == ons.PreferredRegion.token || (string.IsNullOrWhiteSpace(data.token) && string.IsNullOrWhiteSpace(ons.PreferredRegion.token))) {
                _text._tmpText.fontStyle = TMPro.FontStyles.Bold;
                if (_selectedRegion != null)
                    _selectedRegion.SetActive(true);
            }

            // A blank token is the "any" entry that OnlineRegionsContent adds first.
            if (string.IsNullOrWhiteSpace(data.token)) {
                _text.SetLocalizedString("online_region_any");
                return;
            }

            if (string.IsNullOrWhiteSpace(data.name)) {
                _text.SetString(data.token);
                return;
            }

            var realName = GetRealNameString(data.name, out var arg);
            // With an argument, the key is built from the argument and the localized base name is
            // passed as its parameter. Names whose base is "canada" use the base key, so
            // "canada:ca-central-1" gives "online_region_canada".
            if (!string.IsNullOrWhiteSpace(arg) && !realName.Equals("canada"))
                _text.SetLocalizedString("online_region_" + arg, Localization.GetText("online_region_" + realName));
            else
                _text.SetLocalizedString("online_region_" + realName);
        }
    }

    public class OnlineRegionListItem : MonoBehaviour {
        [SerializeField]
        OnlineRegionInfo _info;

        [SerializeField]
        MenuActionFunc _onClick;

        public void Apply(RegionData region, Action<RegionData> onSelect) {
            _info.Apply(region);

            if (_onClick != null) {
                // A null onSelect clears the click handler, so a reused row doesn't call an
                // earlier callback.
                if (onSelect != null)
                    _onClick.Func = _ => onSelect(region);
                else
                    _onClick.Func = null;
            }
        }
    }

    public class OnlineRegionsContent : MenuUpdatable {
        [SerializeField]
        OnlineRegionInfo _currRegion;

        [SerializeField]
        OnlineRegionListItem _listItem;

        [SerializeField]
        Transform _listRoot;

        /// <summary>
        /// MenuOpen reads both as stored by Init; a null regions array would make AddRange throw.
        /// </summary>
        RegionData current;
        RegionData[] regions;

        Quatevik.Async.JobTag<RegionData> job;
        readonly List<OnlineRegionListItem> regionList = new List<OnlineRegionListItem>();

        MenuSystem currSys;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
            currSys = sys;

            if (_currRegion != null) {
                _currRegion.Apply(current);
            }

            var list = new List<RegionData>();
            // A default RegionData has a blank token, so it becomes the "any" row.
            list.Add(new RegionData());
            list.AddRange(regions);

            ArrayUtility.MapComponentPool(_listItem, regionList, list, (item, data) =>
                item.Apply(data, ClickedItem), _listRoot);
        }

        public override void MenuClose() {
            // job is cleared before Reject, so the job settles at most once and later clicks find
            // nothing pending.
            if (job != null) {
                var tmp = job;
                job = null;
                tmp.Reject(new OperationCanceledException("User cancel"));
            }
        }

        void ClickedItem(RegionData data) {
            // Taking and clearing job first makes a second click do nothing. It also means
            // MenuClose, if the back request runs it, finds no job to reject.
            var tmp = job;
            job = null;
            if (tmp != null) {
                currSys.RequestBack();
                currSys.QueueAction(() => {
                    tmp.Resolve(data);
                });
            }
        }

        Quatevik.Async.Job<RegionData> Init(RegionData[] regions, RegionData current) {
            // Each call creates a new JobTag, so each Show call gets its own result.
            job = new Quatevik.Async.JobTag<RegionData>();
            this.regions = regions;
            this.current = current;
            return job.Job;
        }

        public static Quatevik.Async.Job<RegionData> Show(MenuSystem sys, RegionData[] regions, RegionData current) {
            return sys.PopupAndFetch<OnlineRegionsContent>("onlineregions").Then(or => or.Init(regions, current));
        }
    }
}
