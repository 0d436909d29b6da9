namespace weldaVo.Work.Tools.Properties {
    /// <summary>
    ///   The resources of LocalizableResources.es.resx, which LocalizableStringHandler reads through
    ///   ResourceManager.
    /// </summary>
    internal class LocalizableResources_es {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("weldaVo.Work.Tools.Properties.LocalizableResources_es", typeof(LocalizableResources_es).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
