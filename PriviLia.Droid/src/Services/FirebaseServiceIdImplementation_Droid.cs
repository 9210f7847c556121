using System.Threading.Tasks;
using Firebase.Iid;
using PriviLia.Services;

namespace PriviLia.Droid.Services
{
    /// <summary>
    /// Push tokens per sender id (authEntity) and scope. Firebase blocks while it talks to its
    /// server, so the calls run off the calling thread.
    /// </summary>
    public class FirebaseServiceIdImplementation_Droid : IFirebaseServiceId
    {
        public Task<string> GetTokenAsync(string authEntity, string scope)
        {
            return Task.Run(() => FirebaseInstanceId.Instance.GetToken(authEntity, scope));
        }

        public Task DeleteToken(string authEntity, string scope)
        {
            return Task.Run(() => FirebaseInstanceId.Instance.DeleteToken(authEntity, scope));
        }
    }
}
