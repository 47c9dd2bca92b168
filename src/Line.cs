/*
 * Holds one line's alignment, "center" unless set, and its runs, starting empty.
 */
using System.Collections.Generic;

namespace Signwright
{
    public sealed class Line
    {
        public string Align = "center";
        public List<Run> Runs = new List<Run>();
    }
}
