namespace ZenroLix.UnifyCSVExtractionTool.Properties {
    
    
    internal sealed partial class Settings {
        
        /// <summary>
        ///   The directory server, host:port, that every LDAP path names.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("localhost:10389")]
        public string DirectoryServer {
            get {
                return ((string)(this["DirectoryServer"]));
            }
        }
    }
}
