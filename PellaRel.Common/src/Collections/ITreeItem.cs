using System.Collections.Generic;

namespace PellaRel.Common.Collections {
    /// <summary>
    /// Tree node contract: parent link is settable, while the child list is only exposed for
    /// in-place changes.
    /// </summary>
    public interface ITreeItem<T> {
        /// <summary>
        /// Пометка ссылки на родителя
        /// </summary>
        T Parent { get; set; }
        List<T> Children { get; }
    }
}
