/*
 * A user known by UserId; avatar, username, full id and user data are each fetched as Jobs.
 */
using Quatevik.Async;



namespace SlapNetwork

{
    public interface IUser

    {

        string UserId

        {

            get;

        }



        Job<TextureData> GetAvatar();



        Job<string> GetUsername();



        Job<string> GetFullUserId();



        Job<UserData> GetUserData(UserDataRequest request);

    }

}
