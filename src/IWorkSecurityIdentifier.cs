namespace weldaVo.Work.Tools {
    /// <summary>
    /// A security identifier, wrapped by WorkSecurityIdentifier.
    /// </summary>
    public interface IWorkSecurityIdentifier {
    }
}
