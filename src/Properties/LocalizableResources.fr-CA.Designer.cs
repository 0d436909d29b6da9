namespace weldaVo.Work.Tools.Properties {
    /// <summary>
    ///   The resources of LocalizableResources.fr-CA.resx, which LocalizableStringHandler reads through
    ///   ResourceManager.
    /// </summary>
    internal class LocalizableResources_fr_CA {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("weldaVo.Work.Tools.Properties.LocalizableResources_fr_CA", typeof(LocalizableResources_fr_CA).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
