namespace commons
{
    /// <summary>
    /// Keys of the language files (KLanguage) that the driver's dialogs name by constant.
    /// </summary>
    public class Message
    {
        public const string e_1022 = "e.1022";
        public const string e_1038 = "e.1038";
        public const string e_downloaderr = "e.downloaderr";
        public const string e_serverfilenotexit = "e.serverfilenotexit";
        public const string k_1019 = "k.1019";
        public const string k_1020 = "k.1020";
        public const string k_conflict_text4 = "k.conflict.text4";
        public const string k_errorinfo = "k.errorinfo";
        public const string k_msgremind = "k.msgremind";
        public const string k_ok = "k.ok";
        public const string k_title_delete = "k.title.delete";
    }
}
