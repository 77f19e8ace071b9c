/*
 * Per-key int and float stats, each type with its own getter and setter.
 */
namespace SlapNetwork.Impl.Photon

{

    public interface IUserStats

    {

        int GetIntStat(string key);



        float GetFloatStat(string key);



        void SetIntStat(string key, int value);



        void SetFloatStat(string key, float value);

    }

}
