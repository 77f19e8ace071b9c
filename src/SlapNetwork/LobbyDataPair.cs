namespace SlapNetwork
{
    /// <summary>
    /// One key/value entry of lobby or lobby-user data. A struct with public fields so the
    /// serializer can register it and lists of it can be changed in place.
    /// </summary>
    public struct LobbyDataPair
    {
        public string key;
        public string value;

        public LobbyDataPair(string key, string value)
        {
            this.key = key;
            this.value = value;
        }

        public static LobbyDataPair Int(string key, int value)
        {
            return new LobbyDataPair(key, value.ToString());
        }
    }
}
