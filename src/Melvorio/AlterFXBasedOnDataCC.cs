/*
 * Each update, a particle effect is turned on or off by comparing one named float from the agent
 * data against a fixed value.
 */
using UnityEngine;

namespace Melvorio
{
    public class AlterFXBasedOnDataCC : UpdateMe
    {
        [SerializeField] private GameAgentData _agentData;
        [SerializeField] private GameFX _particleFX;

        [SerializeField] private string _dataName;
        [SerializeField] private Condition _condition;
        [SerializeField] private float _valueToCompare;

        private int _dataIndex = -1;



        public override void upd(float dt)
        {
            // The data id is looked up by name on the first update and cached, with -1 meaning it
            // has not been resolved yet.
            if (_dataIndex == -1)
            {
                _dataIndex = _agentData.GetFloatId(_dataName);
            }
            if (CompareValue(_agentData.GetFloat(_dataIndex)))
            {
                // Restarts the effect only on the change from off to on, so an effect that is
                // already playing keeps running.
                if (!_particleFX.on)
                {
                    _particleFX.restart();
                    _particleFX.on = true;
                }
            }
            else
            {
                _particleFX.on = false;
            }

            // An effect that is switched off still advances until it reports Done, so it can
            // finish on its own.
            if (!_particleFX.Done)
            {
                // dt is scaled by a fixed constant, so a dt of 60 advances the effect by 1.0.
                _particleFX.upd(dt * 0.016666668f);
            }
        }

        bool CompareValue(float value)
        {
            switch (_condition)
            {
                // This is an exact float comparison, so a value of 0.9999 does not match 1.
                case Condition.EQUAL: return value == _valueToCompare;
                case Condition.NOT_EQUAL: return value != _valueToCompare;
                case Condition.LARGER: return value > _valueToCompare;
                case Condition.LESS: return value < _valueToCompare;
            }
            // Any condition value outside the four listed ones counts as not met.
            return false;
        }

        public enum Condition
        {
            EQUAL = 0,
            NOT_EQUAL = 1,
            LARGER = 2,
            LESS = 3
        }
    }
}
