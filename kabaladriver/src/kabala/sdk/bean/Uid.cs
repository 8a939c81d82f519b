namespace kabala.sdk.bean
{
    public class Uid
    {
        public string uid { get; set; }

        public string name { get; set; }

        public string loginid { get; set; }

        /// <summary>
        /// Contact details sit in a nested Props object, null unless set.
        /// </summary>
        public Props props { get; set; }
    }
}
