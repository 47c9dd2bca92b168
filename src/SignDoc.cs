/*
 * Holds a sign as a list of lines made of runs; Blank builds the empty document, one line with one
 * empty run.
 */
using System.Collections.Generic;

namespace Signwright
{
    public sealed class SignDoc
    {
        public List<Line> Lines = new List<Line>();

        public static SignDoc Blank()
        {
            var doc = new SignDoc();
            var line = new Line();
            line.Runs.Add(new Run());
            doc.Lines.Add(line);
            return doc;
        }
    }
}
