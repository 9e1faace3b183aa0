// Stand-in for the game's Splatform library: platforms and the user ids they give, printed as
// "Platform_id".
namespace Splatform
{
    public readonly struct Platform
    {
        private readonly string _name;

        public Platform(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }

    public readonly struct PlatformUserID
    {
        public readonly Platform m_platform;
        public readonly string m_userID;

        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        /// <summary>
        /// Reads the "Platform_id" text form.
        /// </summary>
        public PlatformUserID(string text)
        {
            int split = text.IndexOf('_');
            m_platform = new Platform(split < 0 ? "" : text.Substring(0, split));
            m_userID = text.Substring(split + 1);
        }

        public override string ToString()
        {
            return m_platform + "_" + m_userID;
        }
    }
}
