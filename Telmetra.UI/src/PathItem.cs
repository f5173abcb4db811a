using System;
using System.Collections.Generic;

namespace Telmetra.Data
{
    /// <summary>
    /// A folder of the restore tree that MainWindow builds from fs.db. A child is keyed by its
    /// full path with a trailing backslash ("C:\", "C:\Users\"); PathId is the Paths row of the
    /// folder, or -1 until one is given.
    /// </summary>
    public class PathItem
    {
        private Dictionary<string, PathItem> m_ChildIndex = new Dictionary<string, PathItem>(StringComparer.Ordinal);

        public PathItem()
        {
            Children = new List<PathItem>();
            PathId = -1;
        }

        public List<PathItem> Children { get; private set; }
        public string DisplayLabel { get; set; }
        public string FullPath { get; set; }
        public long PathId { get; set; }
        public Uri ImageName { get; set; }

        /// <summary>
        /// Looks at the direct children only.
        /// </summary>
        public bool ContainsPath(string fullPath)
        {
            return m_ChildIndex.ContainsKey(fullPath);
        }

        /// <summary>
        /// The direct child with this key, or null.
        /// </summary>
        public PathItem Find(string fullPath)
        {
            PathItem item;
            m_ChildIndex.TryGetValue(fullPath, out item);
            return item;
        }

        /// <summary>
        /// Adds a child and returns it.
        /// </summary>
        public PathItem Add(string fullPath, string label, long pathId)
        {
            var item = new PathItem { FullPath = fullPath, DisplayLabel = label, PathId = pathId };
            Children.Add(item);
            m_ChildIndex[fullPath] = item;
            return item;
        }
    }
}
