namespace weldaVo.Work.Tools {
    /// <summary>
    /// Runs the side-by-side cleanup tool for a product.
    /// </summary>
    public interface IAutoUpdateSxsCleanup {
        /// <returns>the exit code of the cleanup tool</returns>
        int InvokeCleanupTool(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd);

    }
}
