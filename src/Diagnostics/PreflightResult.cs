/*
 * Collects named pass/fail checks and renders them as one line per check, each marked with a check
 * or cross and followed by its detail when one is set.
 */
using System.Collections.Generic;
using System.Linq;

namespace RhinoLaserGRBL.Diagnostics
{
    internal sealed class PreflightItem
    {
        public string Name { get; set; }
        public bool Passed { get; set; }
        public string Detail { get; set; }
    }

    internal sealed class PreflightResult
    {
        public List<PreflightItem> Items { get; } = new();

        /// <summary>
        /// An empty list counts as passed, since All returns true when there are no items.
        /// </summary>
        public bool Passed => Items.All(x => x.Passed);

        public string ToDisplayText()
        {
            List<string> lines = new();
            foreach (PreflightItem item in Items)
            {
                lines.Add((item.Passed ? "✓ " : "✗ ") + item.Name + (string.IsNullOrWhiteSpace(item.Detail) ? string.Empty : " — " + item.Detail));
            }
            return string.Join("\n", lines);
        }
    }
}
