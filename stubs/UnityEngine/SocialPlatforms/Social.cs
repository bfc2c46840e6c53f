// Stand-in for UnityEngine.Social and UnityEngine.SocialPlatforms: the player is not signed in unless a test signs in (Social.TestSignIn).
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms
{
    public interface IUserProfile
    {
        string userName { get; }
        string id { get; }
        Texture2D image { get; }
    }

    public interface ILocalUser : IUserProfile
    {
        void Authenticate(Action<bool> callback);
        void LoadFriends(Action<bool> callback);
        IUserProfile[] friends { get; }
        bool authenticated { get; }
    }

    internal sealed class LocalUser : ILocalUser
    {
        internal bool m_SignedIn;
        internal string m_Id = "0", m_Name = "";
        public string userName { get { return m_Name; } }
        public string id { get { return m_Id; } }
        public Texture2D image { get { return null; } }
        public IUserProfile[] friends { get; internal set; } = new IUserProfile[0];
        public bool authenticated { get { return m_SignedIn; } }

        // Answers on a later frame, as a store sign-in dialog would.
        public void Authenticate(Action<bool> callback) { EngineLoop.Post(() => callback?.Invoke(m_SignedIn)); }
        public void LoadFriends(Action<bool> callback) { EngineLoop.Post(() => callback?.Invoke(m_SignedIn)); }
    }
}

namespace UnityEngine
{
    public static class Social
    {
        static LocalUser s_User = new LocalUser();

        public static ILocalUser localUser { get { return s_User; } }

        public static void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback) { EngineLoop.Post(() => callback?.Invoke(new IUserProfile[0])); }

        // Progress reported while not signed in answers false.
        public static void ReportProgress(string achievementID, double progress, Action<bool> callback)
        {
            bool ok = s_User.m_SignedIn;
            EngineLoop.Post(() => callback?.Invoke(ok));
        }

        // Stand-in API for tests only: the player is signed in from now on as this id and name.
        public static void TestSignIn(string id, string userName)
        {
            s_User.m_SignedIn = true;
            s_User.m_Id = id;
            s_User.m_Name = userName;
        }

        internal static void Reset() { s_User = new LocalUser(); }
    }
}
