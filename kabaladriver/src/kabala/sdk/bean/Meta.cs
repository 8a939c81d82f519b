namespace kabala.sdk.bean
{
    /// <summary>
    /// Key-value entry. Spacenode.getMetaValue matches key exactly and takes the first match.
    /// </summary>
    public class Meta
    {
        public bool showlinkable { get; set; }

        public string key { get; set; }

        public string value { get; set; }

        public string showkey { get; set; }

        public string showvalue { get; set; }
    }
}
