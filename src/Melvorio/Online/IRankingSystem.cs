 

/*
 * Fetches ranking info for a local SlapNetwork user, returned as a Quatevik Job.
 */
namespace Melvorio.Online

{
    public interface IRankingSystem

    {

        Quatevik.Async.Job<OnlineRankingSystem.IRankingInfo> Request(SlapNetwork.IUser localUser);

    }

}
