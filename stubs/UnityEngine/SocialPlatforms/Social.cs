// Stand-in for UnityEngine.Social and UnityEngine.SocialPlatforms: the player is not signed in unless a test signs in (Social.TestSignIn).
using System;
using System.Collections.Generic;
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

    internal sealed class UserProfile : IUserProfile
    {
        public UserProfile(string id, Texture2D image) { this.id = userName = id; this.image = image; }
        public string userName { get; }
        public string id { get; }
        public Texture2D image { get; }
    }

    public interface IAchievement
    {
        string id { get; }
        bool completed { get; }
    }

    internal sealed class Achievement : IAchievement
    {
        public string id { get; set; }
        public double percentCompleted { get; set; }
        public bool completed { get { return percentCompleted >= 100.0; } }
    }

    internal sealed class LocalUser : ILocalUser
    {
        internal bool m_SignedIn;
        internal readonly Dictionary<string, IAchievement> m_Achievements = new Dictionary<string, IAchievement>();
        internal string m_Id = "0", m_Name = "";
        public string userName { get { return m_Name; } }
        public string id { get { return m_Id; } }
        public Texture2D image { get { return null; } }
        public IUserProfile[] friends { get; } = new IUserProfile[0];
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

        // Signed in, each id is a player whose picture is a blank placeholder; not signed in, no players.
        public static void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback)
        {
            var users = s_User.m_SignedIn ? Array.ConvertAll(userIDs, id => (IUserProfile)new UserProfile(id, new Texture2D(96, 96))) : new IUserProfile[0];
            EngineLoop.Post(() => callback?.Invoke(users));
        }

        // Progress reported while not signed in answers false; signed in, it is kept for LoadAchievements.
        public static void ReportProgress(string achievementID, double progress, Action<bool> callback)
        {
            bool ok = s_User.m_SignedIn;
            if (ok) s_User.m_Achievements[achievementID] = new Achievement { id = achievementID, percentCompleted = progress };
            EngineLoop.Post(() => callback?.Invoke(ok));
        }

        public static void LoadAchievements(Action<IAchievement[]> callback)
        {
            var list = new List<IAchievement>(s_User.m_Achievements.Values);
            EngineLoop.Post(() => callback?.Invoke(list.ToArray()));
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
