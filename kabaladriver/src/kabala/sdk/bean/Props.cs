namespace kabala.sdk.bean
{
    /// <summary>
    /// Contact fields of a Uid, both kept as plain strings.
    /// </summary>
    public class Props
    {
        public string phone { get; set; }

        public string email { get; set; }
    }
}
