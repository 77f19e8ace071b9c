/*
 * Keeps an agent's runtime variables: sixteen unnamed scratch floats plus named floats, timers and
 * strings whose ids and defaults come from the data layers. PrepareData builds the tables, and
 * callers then turn a name into an int index with the Get*Id methods and read or write by that
 * index. A bad index, including the -1 from a failed lookup, reads as 0 or an empty string, and
 * writes to it are ignored. Entries are structs held in lists, so every change copies one out,
 * edits it and stores it back.
 */
using UnityEngine;

using System.Collections.Generic;
using System;
using System.Text;

namespace Melvorio
{
    public class GameAgentData : AttachedGameAgent
    {
        [SerializeField]
        AgentDataLayer[]       dataLayers;

        public struct FloatData
        {
            public float valueDefault;
            public float val;

            public FloatData(AgentDataLayer.FloatData fd)
            {
                valueDefault = fd.valueDefault;
                // val starts at the layer default, and valueDefault is kept so ResetData can
                // restore it.
                val = fd.valueDefault;
            }

            public void ResetData()
            {
                val = valueDefault;
            }
        }

        public struct TimerData
        {
            public float timerDefault;
            public float rateDefault;
            public float timer;
            public float rate;

            public TimerData(AgentDataLayer.TimerData td)
            {
                timerDefault = td.timerDefault;
                rateDefault = td.rateDefault;
                timer = td.timerDefault;
                rate = td.rateDefault;
            }

            /// <summary>
            /// Advances by elapsed time scaled by rate, e.g. dt 0.5 at rate 2 adds 1; rate 0
            /// freezes the timer and a negative rate counts down.
            /// </summary>
            public void     UpdateTimer(float dt)
            {
                timer += dt * rate;
            }

            public void ResetData()
            {
                // Restores both the timer value and its rate to the layer defaults.
                timer = timerDefault;
                rate = rateDefault;
            }
        }

        public struct StringData
        {
            public string stringDefault;
            public string str;

            public StringData(AgentDataLayer.StringData sd)
            {
                stringDefault = sd.stringDefault;
                str = sd.stringDefault;
            }

            public void ResetData()
            {
                str = stringDefault;
            }
        }

        public const int ScratchSize = 16;
        private float[] scratchData = new float[ScratchSize];

        private Dictionary<string, int> floatIdDict = new Dictionary<string, int>();
        private List<FloatData>  floatList = new List<FloatData>();
        private int                             floatCount;

        private Dictionary<string, int> timerIdDict = new Dictionary<string, int>();
        private List<TimerData> timerList = new List<TimerData>();
        private int timerCount;

        private Dictionary<string, int> stringIdDict = new Dictionary<string, int>();
        private List<StringData> stringList = new List<StringData>();
        private int stringCount;

        /// <summary>
        /// Copies only as many entries as this instance holds and reads other's lists at the same
        /// positions. Other must have been prepared from layers giving at least the same entries in
        /// the same order. Ids and dictionaries are not copied.
        /// </summary>
        public void     CopyState(GameAgentData other)
        {
            Array.Copy(other.scratchData, scratchData, ScratchSize);

            for(int i=0; i<floatCount; i++)
            {
                floatList[i] = other.floatList[i];
            }

            for(int i=0; i<timerCount; i++)
            {
                timerList[i] = other.timerList[i];
            }

            for(int i=0; i<stringCount; i++)
            {
                stringList[i] = other.stringList[i];
            }
        }

        /// <summary>
        /// Rebuilds all tables, applying layers in array order: an id keeps the index of its first
        /// appearance while a later layer replaces its defaults. E.g. layer 0 with hp 100 and speed
        /// 5, then layer 1 with hp 150, gives hp index 0 with default 150 and speed index 1.
        /// </summary>
        public void     PrepareData()
        {
            // -- reset

            for (int i = 0; i < ScratchSize; ++i) scratchData[i] = 0;

            floatCount = 0;
            timerCount = 0;
            stringCount = 0;

            // -- float data

            floatIdDict.Clear();
            floatList.Clear();

            for (int i = 0; i < dataLayers.Length; ++i)
            {
                for (int j = 0; j < dataLayers[i].floatData.Length; ++j)
                {
                    var fd = dataLayers[i].floatData[j];

                    if (floatIdDict.TryGetValue(fd.id, out int idx))
                    {
                        floatList[idx] = new FloatData(fd);
                    }
                    else
                    {
                        // The count doubles as the next index, so indices stay dense from 0 and
                        // match positions in floatList.
                        floatIdDict[fd.id] = floatCount++;
                        floatList.Add(new FloatData(fd));
                    }
                }
            }

            // -- timer data

            timerIdDict.Clear();
            timerList.Clear();

            for (int i = 0; i < dataLayers.Length; ++i)
            {
                for (int j = 0; j < dataLayers[i].timerData.Length; ++j)
                {
                    var td = dataLayers[i].timerData[j];

                    if (timerIdDict.TryGetValue(td.id, out int idx))
                    {
                        timerList[idx] = new TimerData(td);
                    }
                    else
                    {
                        timerIdDict[td.id] = timerCount++;
                        timerList.Add(new TimerData(td));
                    }
                }
            }

            // -- string data

            stringIdDict.Clear();
            stringList.Clear();

            for (int i = 0; i < dataLayers.Length; ++i)
            {
                for (int j = 0; j < dataLayers[i].stringData.Length; ++j)
                {
                    var sd = dataLayers[i].stringData[j];

                    if (stringIdDict.TryGetValue(sd.id, out int idx))
                    {
                        stringList[idx] = new StringData(sd);
                    }
                    else
                    {
                        stringIdDict[sd.id] = stringCount++;
                        stringList.Add(new StringData(sd));
                    }
                }
            }
        }

        /// <summary>
        /// Restores every value to its default and zeroes the scratch slots without touching the
        /// dictionaries, so ids fetched earlier stay valid.
        /// </summary>
        public void     ResetAllData()
        {
            for (int i = 0; i < ScratchSize; ++i) scratchData[i] = 0;

            for (int i = 0, cc = floatList.Count; i < cc; ++i)
            {
                var data = floatList[i];
                data.ResetData();
                floatList[i] = data;
            }

            for(int i = 0, cc = timerList.Count; i<cc; ++i)
            {
                var data = timerList[i];
                data.ResetData();
                timerList[i] = data;
            }

            for(int i = 0, cc = stringList.Count; i<cc; ++i)
            {
                var data = stringList[i];
                data.ResetData();
                stringList[i] = data;
            }
        }

        // -- scratch data

        public float    GetScratch(int index)
        {
            // Out-of-range scratch reads return 0, and out-of-range writes below are dropped.
            if (index < 0 || index >= ScratchSize)
                return 0f;

            return scratchData[index];
        }

        public void     SetScratch(int index, float v)
        {
            if (index < 0 || index >= ScratchSize)
                return;

            scratchData[index] = v;
        }

        // -- float data

        public int      GetFloatId(string id)
        {
            if (floatIdDict.TryGetValue(id, out int idx))
                return idx;

            return -1;
        }

        /// <summary>
        /// Bounds are checked against floatCount, so the -1 from GetFloatId reads as 0.
        /// </summary>
        public float    GetFloat(int id)
        {
            if (id < 0 || id >= floatCount)
                return 0f;

            return floatList[id].val;
        }

        public void     SetFloat(int id, float val)
        {
            if (id < 0 || id >= floatCount)
                return;

            // FloatData is a struct, so the list element is copied, changed and written back;
            // assigning floatList[id].val directly would not compile.
            var fd = floatList[id];
            fd.val = val;
            floatList[id] = fd;
        }

        public void     ResetFloat(int id)
        {
            if (id < 0 || id >= floatCount)
                return;

            var fd = floatList[id];
            fd.ResetData();
            floatList[id] = fd;
        }

        // -- timer data

        public int      GetTimerId(string id)
        {
            if (timerIdDict.TryGetValue(id, out int idx))
                return idx;

            return -1;
        }

        public float    GetTimer(int id)
        {
            if (id < 0 || id >= timerCount)
                return 0f;

            return timerList[id].timer;
        }

        public void     SetTimer(int id, float timer)
        {
            if (id < 0 || id >= timerCount)
                return;

            var td = timerList[id];
            td.timer = timer;
            timerList[id] = td;
        }

        public void     ResetTimer(int id)
        {
            if (id < 0 || id >= timerCount)
                return;

            var td = timerList[id];
            td.ResetData();
            timerList[id] = td;
        }

        // -- string data

        public int GetStringId(string id)
        {
            if (stringIdDict.TryGetValue(id, out int idx))
                return idx;

            return -1;
        }

        public string GetString(int id)
        {
            if (id < 0 || id >= stringCount)
                return string.Empty;

            return stringList[id].str;
        }

        /// <summary>
        /// This overload takes a string and writes the string slot at id, checked against
        /// stringCount.
        /// </summary>
        public void SetTimer(int id, string str)
        {
            if (id < 0 || id >= stringCount)
                return;

            var sd = stringList[id];
            sd.str = str;
            stringList[id] = sd;
        }

        public void ResetString(int id)
        {
            if (id < 0 || id >= stringCount)
                return;

            var sd = stringList[id];
            sd.ResetData();
            stringList[id] = sd;
        }

        /// <summary>
        /// Each call adds agent.state_dt times its rate to every timer, so calling it twice in one
        /// step doubles the advance.
        /// </summary>
        public void UpdateTimers()
        {
            int timers = timerList.Count;

            for(int i=0; i<timers; i++)
            {
                var data = timerList[i];
                data.UpdateTimer(agent.state_dt);
                timerList[i] = data;
            }
        }

        /// <summary>
        /// Prints one value per line for slots 0 to 15, after a heading and a blank line.
        /// </summary>
        public string InspectDataScratch()
        {
            var sb = new StringBuilder();
            sb.AppendLine("SCRATCH DATA");
            sb.AppendLine();

            for(int i=0; i<ScratchSize; i++)
            {
                sb.AppendLine(scratchData[i].ToString());
            }

            return sb.ToString();
        }

        public string InspectDataFloats()
        {
            var sb = new StringBuilder();
            sb.AppendLine("FLOAT DATA");
            sb.AppendLine();

            // Walks the id dictionary, so lines come in dictionary enumeration order, which need
            // not match index order; each line reads like hp: 150.
            foreach(var kp in floatIdDict)
            {
                sb.Append(kp.Key);
                sb.Append(": ");
                sb.AppendLine(floatList[kp.Value].val.ToString());
            }

            return sb.ToString();
        }

        public string InspectDataTimers()
        {
            var sb = new StringBuilder();
            sb.AppendLine("TIMERS");
            sb.AppendLine();

            foreach (var kp in timerIdDict)
            {
                sb.Append(kp.Key);
                sb.Append(": ");
                sb.AppendLine(timerList[kp.Value].timer.ToString());
            }

            return sb.ToString();
        }
    }
}
