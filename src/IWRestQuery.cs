using System.Collections.Generic;

namespace weldaVo.Work.Tools {
    /// <summary>
    /// Name/value pairs added to a request query.
    /// </summary>
    public interface IWRestQuery : IEnumerable<KeyValuePair<string, string>> {
    }
}
